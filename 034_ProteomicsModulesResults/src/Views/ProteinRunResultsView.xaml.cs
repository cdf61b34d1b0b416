/*
 * Shows protein run results in a WPF ListView and keeps the list sorted. A column header click
 * chooses a wrapper property and a direction, and Sort makes that the first key on the default
 * collection view. The property and direction are remembered and applied again when ItemsSource
 * changes or the view model raises ItemsUpdated. Double-clicking a row publishes that protein
 * through the event aggregator.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Data;
using Proteomics.Core.Events;
using Proteomics.Core.Domain;

using Microsoft.Win32;
using System.Windows.Threading;
using Proteomics.Modules.Results.Events;


namespace Proteomics.Modules.Results.Views
{
	/// <summary>
	/// User control used to show a visualization of protein run results
	/// </summary>
	[Export]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public partial class ProteinRunResultsView : UserControl
	{
        #region instance fields

		private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Property name Sort uses when the items change; it starts as LogScore, so new data is
        /// ordered by score before any header is clicked.
        /// </summary>
        private string _lastPropertyameClicked = "LogScore";
        /// <summary>
        /// Reused when the sort is applied again, and flipped when the same header is clicked
        /// twice; it starts descending, so the highest scores come first.
        /// </summary>
        private ListSortDirection _lastDirection = ListSortDirection.Descending;
        /// <summary>
        /// Header that shows the arrow; it is null until the first accepted click, so the first
        /// click on any column sorts ascending.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked = null;

        #endregion instance fields

		/// <summary>
		/// Constructor for ProteinRunResultsView
		/// </summary>
		/// <param name="eventAggregator">Event aggregator which is leveraged for telling the rest of the results module that new results are available.</param>
		[ImportingConstructor]
		public ProteinRunResultsView(IEventAggregator eventAggregator)
		{
			_eventAggregator = eventAggregator;

			InitializeComponent();

			DataContextChanged += ProteinRunResultsViewDataContextChanged;

            // The handler is kept in this field so the finalizer can pass the same delegate to
            // RemoveValueChanged.
            ItemsSourceChanged = OnItemsSourceChanged;
            // ListView offers no event for ItemsSource changes, so the property descriptor watches
            // it and each new list is sorted with the remembered key.
            DependencyPropertyDescriptor.FromProperty(ListView.ItemsSourceProperty, typeof(ListView)).AddValueChanged(proteinListView, ItemsSourceChanged);

		}

        ~ProteinRunResultsView()
        {
            DependencyPropertyDescriptor.FromProperty(ListView.ItemsSourceProperty, typeof(ListView)).RemoveValueChanged(proteinListView, ItemsSourceChanged);
        }

       
        public event EventHandler ItemsSourceChanged;
		
		/// <summary>
		/// Gets the DataContext as a ProteinRunResultsViewModel.
		/// </summary>
		public ProteinRunResultsViewModel ViewModel
		{
			get { return DataContext as ProteinRunResultsViewModel; }
		}

		#region event handlers
		private void ProteinRunResultsViewDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (ViewModel != null)
            {
                // Updates made in place get the same sort again as a new ItemsSource does.
                ViewModel.ItemsUpdated += OnItemsSourceChanged;
            }
		}

        private void OnItemsSourceChanged(object sender, EventArgs e)
        {
            Sort(_lastPropertyameClicked, _lastDirection);
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
           
            // The row's wrapper comes from the DataContext of the element under the pointer; if
            // that is not a ProteinResultWrapper, nothing is published.
            var proteinResultWrapper = ((FrameworkElement)e.OriginalSource).DataContext as ProteinResultWrapper;
            if (proteinResultWrapper == null)
            {
                return;
            }


			_eventAggregator.GetEvent<ProteinResultSelectedEvent>().Publish(proteinResultWrapper.ProteinResult);
			// The peptide table receives a list that holds only this one wrapper.
			_eventAggregator.GetEvent<UpdatePeptidesTableEvent>().Publish(new List<ProteinResultWrapper> { proteinResultWrapper });
        }

        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;
            // Padding headers fill the space to the right of the last column, so they are ignored.
            if (headerClicked == null || headerClicked.Role == GridViewColumnHeaderRole.Padding)
            {
                return;
            }
            ListSortDirection direction;
            // Clicking the same header twice toggles the direction, e.g. Score ascending, then
            // Score descending; a different header always starts ascending.
            if(headerClicked.Equals(_lastHeaderClicked))
            {
                if(_lastDirection == ListSortDirection.Ascending)
                {
                    direction = ListSortDirection.Descending;
                }
                else
                {
                    direction = ListSortDirection.Ascending;
                }
            }

            else
            {
                direction = ListSortDirection.Ascending;
            }

            string sortBy;
            // Maps the header text shown on screen to the wrapper property to sort by; the blank
            // header belongs to the export checkbox column.
            switch (headerClicked.Column.Header as string)
            {
                case " ":
                    sortBy = nameof(ProteinResultWrapper.SelectedForExport);
                    break;

                case "q":
                    sortBy = nameof(ProteinResultWrapper.Q);
                    break;

                case "Score":
                    sortBy = nameof(ProteinResultWrapper.LogScore);
                    break;
               
                case "PSM Count":
                    sortBy = nameof(ProteinResultWrapper.SpectralCount);
                    break;

                case "Name":
                    sortBy = nameof(ProteinResultWrapper.ProteinName);
                    break;
  
                case "Sequence Coverage":
                    sortBy = nameof(ProteinResultWrapper.SequenceCoverage);
                    break;


                // Unknown headers return before any state changes, so the arrow and the remembered
                // sort stay as they were.
                default:
                    return;

            }
            _lastPropertyameClicked = sortBy;

            Sort(sortBy, direction);

            if (direction == ListSortDirection.Ascending)
            {
                headerClicked.Column.HeaderTemplate = Application.Current.FindResource("ColumnHeaderTemplateArrowUp") as DataTemplate;
            }
            else
            {
                headerClicked.Column.HeaderTemplate = Application.Current.FindResource("ColumnHeaderTemplateArrowDown") as DataTemplate;
            }

            // Remove arrow from previously sorted header
            if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
            {
                _lastHeaderClicked.Column.HeaderTemplate = null;
            }


            _lastHeaderClicked = headerClicked;
            _lastDirection = direction;

        }
        
        private void Sort(string sortBy, ListSortDirection direction)
        {
            // GetDefaultView gives null when ItemsSource is null, and the sort is then skipped.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.proteinListView.ItemsSource);
            if (dataView == null)
            {
                return;
            }

            for (int i = 0; i < dataView.SortDescriptions.Count; ++i)
            {
                SortDescription sd = dataView.SortDescriptions[i];
                // If the existing sort was on the same column, remove it, because later
                // we'll add it back again with the requested sort order
                if (sd.PropertyName == sortBy)
                {
                    dataView.SortDescriptions.Remove(sd);
                    // Stops after the first match, since Remove shifts the indexes of the rest.
                    break;
                }
            }

             // Index 0 makes the newest key primary and keeps the earlier keys as tie-breakers:
             // clicking q and then Score gives LogScore ascending, then Q ascending.
             dataView.SortDescriptions.Insert(0, new SortDescription(sortBy, direction));
             dataView.Refresh();

            // Keeps the selected row in view after the sort moves it.
            proteinListView.ScrollIntoView(proteinListView.SelectedItem);

        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            proteinListView.ScrollIntoView(proteinListView.SelectedItem);
        }




        /// <summary>Provides a textual view of the protein run results.</summary>
        /// <returns>A textual view of the protein run results.</returns>
        public override string ToString()
        {
            return "Protein List";
        }
        #endregion event handlers

        private void proteinListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

        }
    }
}
