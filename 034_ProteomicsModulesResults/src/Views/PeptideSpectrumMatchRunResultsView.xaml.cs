/*
 * Sorts a WPF list of peptide-spectrum matches by its clicked column headers, keeps that sort when
 * the data changes, and publishes a match when its row is double-clicked. A header click maps the
 * header text to a property name, toggles or resets the direction, and calls Sort. Sort makes that
 * property the primary key of the list's default collection view, and older keys remain as
 * tie-breakers. The last property, direction and header are kept in fields, so
 * OnItemsSourceChanged can reapply the same sort when ItemsSource is replaced or the view model
 * raises ItemsUpdated. Double-clicks go out through the injected event aggregator.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;

namespace Proteomics.Modules.Results.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class PeptideSpectrumMatchRunResultsView
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Property reapplied whenever the items change; until a known header is clicked, new data
        /// is sorted by LogScore in descending order.
        /// </summary>
        private string _lastPropertyameClicked = "LogScore";
        /// <summary>
        /// Null until the first header click, so the first click on any header, including -LogE,
        /// sorts ascending.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private ListSortDirection _lastDirection = ListSortDirection.Descending;

        [ImportingConstructor]
        public PeptideSpectrumMatchRunResultsView(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            InitializeComponent();
            DataContextChanged += ProteinRunResultsViewDataContextChanged;
            ItemsSourceChanged = OnItemsSourceChanged;

            // ItemsSource is watched through a property descriptor, so assigning a new collection
            // to the list reapplies the last sort.
            var desc = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListView));
            desc.AddValueChanged(peptideListView, ItemsSourceChanged);
        }

        ~PeptideSpectrumMatchRunResultsView()
        {
            // Detaches the same delegate, stored in ItemsSourceChanged, that the constructor
            // attached.
            var desc = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListView));
            desc.RemoveValueChanged(peptideListView, ItemsSourceChanged);
        }

        public event EventHandler ItemsSourceChanged;

        public ProteinRunResultsViewModel ViewModel
        {
            get { return DataContext as ProteinRunResultsViewModel; }
        }


        private void ProteinRunResultsViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Each time the DataContext becomes a ProteinRunResultsViewModel, its ItemsUpdated
            // event is hooked so it also reapplies the last sort.
            if (ViewModel != null)
                ViewModel.ItemsUpdated += OnItemsSourceChanged;
        }

        private void OnItemsSourceChanged(object sender, EventArgs e)
        {
            Sort(_lastPropertyameClicked, _lastDirection);
        }
        
        private void OnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // OriginalSource is the innermost element hit; inside a row it inherits the row's
            // PeptideSpectrumMatchWrapper as DataContext, and elsewhere the cast gives null and
            // nothing is published.
            PeptideSpectrumMatchWrapper match = ((FrameworkElement)e.OriginalSource).DataContext as PeptideSpectrumMatchWrapper;
            if (match != null)
                _eventAggregator.GetEvent<PeptideSpectrumMatchSelectedEvent>().Publish(match.PSM);
        }

        private void GridViewColumnHeaderClickedHandler(object sender, System.Windows.RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            // The Padding header fills the space right of the last column and has no column to
            // sort.
            if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;

                // Clicking the same header as last time flips the direction; any other header
                // starts ascending.
                if (headerClicked.Equals(_lastHeaderClicked))
                {
                    direction = _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;

                }

                string header = headerClicked.Column.Header as string;
                string sortBy;
                switch (header)
                {
                    case "-LogE": sortBy = "LogScore"; break;
                    case "ppm": sortBy = "PPM"; break;
                    case "Fragments": sortBy = "FragmentHits"; break;
                    case "Sequence": sortBy = "Sequence"; break;
                    case "Start": sortBy = "Start"; break;
                    case "Stop": sortBy = "Stop"; break;
                    case "m/z": sortBy = "MonoIsotopicMass"; break;
                    case "z": sortBy = "Charge"; break;
                    case "RT": sortBy = "RetentionTime"; break;
                    case "Scan": sortBy = "ScanNumber"; break;
                    case "Protein Name": sortBy = "ProteinName"; break;
                    // A header missing from this table leaves the sort, the arrows and the saved
                    // state unchanged.
                    default: return;
                }

                _lastPropertyameClicked = sortBy;
                Sort(sortBy, direction);

                if (direction == ListSortDirection.Ascending)
                {
                    headerClicked.Column.HeaderTemplate =
                      System.Windows.Application.Current.FindResource("ColumnHeaderTemplateArrowUp") as System.Windows.DataTemplate;
                }
                else
                {
                    headerClicked.Column.HeaderTemplate =
                      System.Windows.Application.Current.FindResource("ColumnHeaderTemplateArrowDown") as System.Windows.DataTemplate;
                }

                // Remove arrow from previously sorted header
                if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                {
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                _lastHeaderClicked = headerClicked;
                _lastDirection = direction;
            }
        }

        private void Sort(string sortBy, ListSortDirection direction)
        {
            System.ComponentModel.ICollectionView dataView = System.Windows.Data.CollectionViewSource.GetDefaultView(peptideListView.ItemsSource);
            // GetDefaultView gives null when ItemsSource is null, so there is nothing to sort yet.
            if (dataView == null)
                return;

            // Any existing key for this property is dropped so it is not listed twice, then it is
            // inserted first while earlier keys stay as secondary ones. Example: with [LogScore
            // desc], clicking ppm gives [PPM asc, LogScore desc]; clicking ppm again gives [PPM
            // desc, LogScore desc].
            for (int i = 0; i < dataView.SortDescriptions.Count; i++)
            {
                SortDescription description = dataView.SortDescriptions[i];
                if (description.PropertyName == sortBy)
                {
                    dataView.SortDescriptions.Remove(description);
                    break;
                }
            }

            dataView.SortDescriptions.Insert(0, new SortDescription(sortBy, direction));
            dataView.Refresh();

            // Keeps the selected match visible after the rows move.
            peptideListView.ScrollIntoView(peptideListView.SelectedItem);
        }

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {            
            // Ensure the selected item stays in the view
            peptideListView.ScrollIntoView(peptideListView.SelectedItem);
        }

        /// <summary>
        /// Returns a fixed label instead of the type name.
        /// </summary>
        public override string ToString()
        {
            return "PSM List";
        }
    }
}
