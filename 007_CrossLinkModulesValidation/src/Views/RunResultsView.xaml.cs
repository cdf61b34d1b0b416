/*
 * Code-behind for a results list that takes a RunResultsViewModel, removes the protein-pair
 * columns from the grid when the experiment has fewer than two proteins, and then makes the view
 * model its DataContext. SetViewModel and UnsetViewModel make sure a replaced view model stops
 * receiving aggregator events. The remaining handlers keep the selected row scrolled into view and
 * run popup text boxes: opening a popup focuses its text box and selects the text, and pressing
 * Enter closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CrossLink.Core;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;

using SelvaTor.Core.Domain;

namespace CrossLink.Modules.Validation.Views
{
    /// <summary>
    /// Interaction logic for RunResultsView.xaml
    /// </summary>
    public partial class RunResultsView : UserControl
    {
        public RunResultsView(RunResultsViewModel viewModel)
        {
            InitializeComponent();

            // With fewer than two proteins the α/β protein and inter-protein columns are dropped,
            // matched by their header text; a header whose text differs is not found, and that
            // column stays.
            if (viewModel.Result.Experiment.Proteins.Count < 2)
            {
                var dataColumn1 =
                    gridView.Columns.Where(item => (item.Header.ToString() == "α Protein")).FirstOrDefault();
                if (dataColumn1 != null)
                {
                    gridView.Columns.Remove(dataColumn1);
                }

                var dataColumn2 =
                    gridView.Columns.Where(item => (item.Header.ToString() == "β Protein")).FirstOrDefault();
                if (dataColumn2 != null)
                {
                    gridView.Columns.Remove(dataColumn2);
                }

                var dataColumn3 =
                    gridView.Columns.Where(item => (item.Header.ToString() == "Inter-Protein")).FirstOrDefault();
                if (dataColumn3 != null)
                {
                    gridView.Columns.Remove(dataColumn3);
                }
            }
            // Binding happens after the column removal, so the grid is only shown to the view
            // model in its final shape.
            SetViewModel(viewModel);
        }

     

        public void SetViewModel(RunResultsViewModel newViewModel)
        {
            // The previous view model is unsubscribed first; without this it would keep reacting
            // to run and selection events after being replaced.
            UnsetViewModel();
            DataContext = newViewModel;
        }

        public void UnsetViewModel()
        {
            (DataContext as RunResultsViewModel)?.Unsubscribe();
        }

        public override string ToString() => "Cross-Linked Peptides";

        
       

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
            // Keeps the newly selected row visible, including selections that arrive from events
            // rather than clicks.
            peptideListView.ScrollIntoView(peptideListView.SelectedItem);
        }

        private void PopupTextKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter) || (e.Key == Key.Return))
            {
                ((Popup) ((TextBox) sender).Parent).IsOpen = false;
            }
        }

        private void PopupOpened(object sender, EventArgs e)
        {
            // Both casts assume the popup's child is a TextBox and the sender is a Popup; any
            // other control type fails here.
            var parent = ((Popup) sender).Child as TextBox;
            parent.Focus();
            parent.SelectAll();
        }
    }
}
