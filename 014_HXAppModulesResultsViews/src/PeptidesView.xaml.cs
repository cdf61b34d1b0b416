/*
 * Code-behind for the processed-peptides list, a MEF export built with the event aggregator and
 * its view model. It hides the intensity, p-value and density columns when no peptide has a usable
 * value. When the view model announces that selected peptides are about to be deleted, it moves
 * the selection to a neighbouring row. It follows PeptideSelectedEvent messages by scrolling to
 * and selecting the matching row, and a short-lived list of recently selected IDs keeps one
 * peptide from being handled again within half a second. The remaining handlers keep an inline
 * editing popup open on click, focus its text box when it opens and close it on Enter.
 */
using HXApp.Core.Events;
using HXApp.Modules.Results.Events;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.ComponentModel.Composition;
using System.Collections.Specialized;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for PeptidesView.xaml
    /// </summary>
    [Export]
    public partial class PeptidesView : UserControl
    {
        /// <summary>
        /// Pairs of selection time and peptide ID, added only when this view changes the selection
        /// in response to an event; entries older than 0.5 s are pruned on each event.
        /// </summary>
        readonly List<(DateTime LastSelected, int PeptideID)> _lastSelectedPeptideIDs;

        [ImportingConstructor]
        public PeptidesView(IEventAggregator eventAggregator, PeptidesViewModel viewModel)
        {
            this.InitializeComponent();
            // Subscribed before DataContext is assigned so that the initial view model also gets
            // the deletion handler.
            this.DataContextChanged += OnDataContextChanged;
            this.DataContext = viewModel;

            // Recomputed on every change to the collection. A peptide counts as empty when its
            // value is NaN or exactly 0. An empty collection makes All true, so all three columns
            // collapse to width 0, while a null collection yields null rather than true and the
            // columns get their visible widths.
            viewModel.Peptides.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs args) =>
            {
                // Hide columns if there is no information in them.

                if (viewModel.Peptides?.All(item =>
                    Double.IsNaN(item.MS1TotalIntensity)
                    || item.MS1TotalIntensity == 0) is true)
                {
                    ms1TotalIntensityColumn.Width = 0;
                }
                else
                {
                    ms1TotalIntensityColumn.Width = 60;
                }

                if (viewModel.Peptides?.All(item =>
                    Double.IsNaN(item.MS1FitPValue)
                    || item.MS1FitPValue == 0) is true)
                {
                    ms1PValueColumn.Width = 0;
                }
                else
                {
                    ms1PValueColumn.Width = 60;
                }

                if (viewModel.Peptides?.All(item =>
                    Double.IsNaN(item.MS1Density)
                    || item.MS1Density == 0) is true)
                {
                    ms1DensityColumn.Width = 0;
                }
                else
                {
                    ms1DensityColumn.Width = 100;
                }
            };

            _lastSelectedPeptideIDs = new List<(DateTime LastSelected, int PeptideID)>();

            eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
        }

        /// <summary>
        /// Text shown wherever the view is turned into a string.
        /// </summary>
        public override string ToString() => "Processed Peptides";

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is PeptidesViewModel oldViewModel)
            {
                // Unhooking the old view model keeps a replaced one from changing the selection in
                // this list.
                oldViewModel.SelectedPeptidesAboutToBeDeleted -= OnSelectNextPeptide;
            }
            if (e.NewValue is PeptidesViewModel newViewModel)
            {
                newViewModel.SelectedPeptidesAboutToBeDeleted += OnSelectNextPeptide;
            }
        }

        private void OnSelectNextPeptide(object sender, PeptidesDeletedEventArgs e)
        {
            // IndexOf returns -1 for a peptide not in the list, so if none of them is found
            // maxIndex stays -1 and row 0 becomes the candidate.
            var maxIndex = -1;
            foreach (var peptide in e.Peptides)
            {
                var index = listView.Items.IndexOf(peptide);
                if (index > maxIndex)
                {
                    maxIndex = index;
                }
            }

            // Picks the row just after the deleted block; if that is past the end, steps back to
            // the last row that is not being deleted. For example, with 5 rows and rows 3 to 4
            // deleted, index 5 becomes 2.
            var maxDeletedIndex = maxIndex + 1;
            if (maxDeletedIndex >= listView.Items.Count)
            {
                maxDeletedIndex = listView.Items.Count - 1;
                while (maxDeletedIndex >= 0 && e.Peptides.Cast<object>().Contains(listView.Items[maxDeletedIndex]))
                {
                    maxDeletedIndex--; // Select one that actually remains.
                }
            }

            if (sender is PeptidesViewModel viewModel)
            {
                // Negative only when every row is being deleted or the list is empty, and then the
                // selection is cleared.
                if (maxDeletedIndex < 0 || maxDeletedIndex >= listView.Items.Count)
                {
                    viewModel.SelectedPeptide = null;
                }
                else
                {
                    // The as cast yields null for a row that is not a PeptideViewModel, which also
                    // clears the selection.
                    viewModel.SelectedPeptide = listView.Items[maxDeletedIndex] as PeptideViewModel;
                }
            }
        }

        void OnPeptideSelected(PeptidePayload payload)
        {
            if (payload == null)
            {
                return;
            }

            // Remove timed-out entries
            foreach (var last in _lastSelectedPeptideIDs.Where(tup => DateTime.Now - tup.LastSelected > TimeSpan.FromSeconds(0.5)).ToList())
            {
                // Iterates a ToList copy, so removing from the original list here does not break
                // the enumeration.
                _lastSelectedPeptideIDs.Remove(last);
            }

            // A peptide this view selected less than 0.5 s ago is ignored, so a repeat of the same
            // selection event does not act again.
            if (_lastSelectedPeptideIDs.Any(tup => tup.PeptideID == payload.Peptide.Id))
            {
                return;
            }

            // Matched by peptide ID against the bound items; a null ItemsSource or no match means
            // nothing happens.
            var pep = listView.ItemsSource?.Cast<PeptideViewModel>().FirstOrDefault(item => item.Peptide.Id == payload.Peptide.Id);

            if (pep != null)
            {
                // Scrolled into view even when already selected; only an actual change of
                // selection is recorded and applied.
                listView.ScrollIntoView(pep);
                if (listView.SelectedItem != pep)
                {
                    _lastSelectedPeptideIDs.Add((DateTime.Now, payload.Peptide.Id));
                    listView.SelectedItem = pep;
                }
            }
        }

        private void PopupTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                // Close popup.
                var parent = ((TextBox)sender).Parent;
                // Assumes the text box sits directly inside the Popup; any other parent makes this
                // cast throw.
                var popup = (Popup)parent;
                popup.IsOpen = false;
            }
        }

        private void PopupOpened(object sender, EventArgs e)
        {
            var popup = (Popup)sender;
            // Requires the popup's child to be the TextBox itself; selecting all lets typing
            // replace the old value.
            var textBox = (TextBox)popup.Child;
            textBox.Focus();
            textBox.SelectAll();
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Prevent popup from closing when clicked.
            e.Handled = true;
        }
    }
}
