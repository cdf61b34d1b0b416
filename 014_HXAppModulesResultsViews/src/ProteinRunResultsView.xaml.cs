/*
 * Code-behind for the protein results list that lets the user sort rows by clicking a column
 * header. A click maps the header caption to a property name and flips the direction if the same
 * header was clicked last. It then makes that property the first sort key of the default
 * collection view and shows an up or down arrow template on the header. The last header, property
 * and direction are kept in fields so the same sort can be applied again when the items source
 * changes. Before any click, that sort is PeptideCount, descending.
 */
namespace HXApp.Modules.Results.Views
{
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.ComponentModel;

    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ProteinRunResultsView : UserControl
    {
        /// <summary>
        /// Header that set the current sort, or null before the first click; used to decide whether
        /// to toggle direction and which header's arrow to clear.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked = null;
        private string _lastPropertyameClicked = "PeptideCount";
        private ListSortDirection _lastDirection = ListSortDirection.Descending;

        [ImportingConstructor]
        public ProteinRunResultsView(ProteinRunResultsViewModel viewModel, IEventAggregator eventAggregator)
        {
            // The view model is assigned before InitializeComponent, so the XAML bindings find it
            // as they are built.
            this.DataContext = viewModel;
            InitializeComponent();
        }

        public ProteinRunResultsViewModel ViewModel { get { return this.DataContext as ProteinRunResultsViewModel; } }

        private void OnItemsSourceChanged(object sender, EventArgs e)
        {
            // Reapplies the remembered property and direction, so a new source comes up in the
            // same order as the one it replaced.
            this.Sort(_lastPropertyameClicked, _lastDirection);
        }

        /// <summary>
        /// Handle sort order when user clicks on a particular column in the list view
        /// </summary>
        /// <param name="sender">object source</param>
        /// <param name="e">routed event arguments</param>
        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;

            // Padding headers fill the space past the last column; clicks there, or from any other
            // source, are ignored.
            if (clickedHeader != null && clickedHeader.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;
                // A repeat click on the same header toggles direction, for example Ascending to
                // Descending; a click on any other header starts at Ascending.
                if (clickedHeader.Equals(_lastHeaderClicked))
                {
                    direction = _lastDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }

                string header = clickedHeader.Column.Header as string;
                string sortBy;
                // Only these four captions are sortable; any other caption returns here, before
                // any field or arrow is changed.
                switch (header)
                {
                    case "Peptide Count":
                        sortBy = "PeptideCount";
                        break;
                    case "Name":
                        sortBy = "ProteinName";
                        break;
                    case "Sequence Coverage":
                        sortBy = "SequenceCoverage";
                        break;
                    case "Total Intensity":
                        sortBy = "TotalIntensity";
                        break;
                    default:
                        return;
                }

                this._lastPropertyameClicked = sortBy;
                Sort(sortBy, direction);

                if (direction == ListSortDirection.Ascending)
                {
                    clickedHeader.Column.HeaderTemplate = Application.Current.FindResource("ColumnHeaderTemplateArrowUp") as DataTemplate;
                }
                else
                {
                    clickedHeader.Column.HeaderTemplate = Application.Current.FindResource("ColumnHeaderTemplateArrowDown") as DataTemplate;
                }

                // Remove arrow from previously sorted header
                if (_lastHeaderClicked != null && _lastHeaderClicked != clickedHeader)
                {
                    _lastHeaderClicked.Column.HeaderTemplate = null;
                }

                this._lastHeaderClicked = clickedHeader;
                this._lastDirection = direction;
            }
        }

        /// <summary>
        /// Actual sort method
        /// </summary>
        /// <param name="sortBy">sortBy object name</param>
        /// <param name="direction">list sorted direction</param>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            // Sorting goes through the default collection view, so the order of the underlying
            // collection is not changed.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.proteinListView.ItemsSource);

            // first, remove the existing sort description for this property
            for (int i = 0; i < dataView.SortDescriptions.Count; i++)
            {
                SortDescription sd = dataView.SortDescriptions[i];
                if (sd.PropertyName == sortBy)
                {
                    dataView.SortDescriptions.Remove(sd);
                    break;
                }
            }

            // then insert this first
            dataView.SortDescriptions.Insert(0, new SortDescription(sortBy, direction));

            // Refresh the view to reflect the sort change
            dataView.Refresh();

            // Keeps the selected row visible after the rows are reordered.
            this.proteinListView.ScrollIntoView(this.proteinListView.SelectedItem);
        }

        /// <summary>
        /// Gives the view a fixed text name in place of its type name.
        /// </summary>
        public override string ToString()
        {
            return "Protein List";
        }
    }
}
