using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Modules.Results.Events;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Proteomics.Modules.Results.Views
{
    /// <summary>
    /// Interaction logic for PeptideRunResultsView.xaml
    /// </summary>
    [Export]
    public partial class PeptideRunResultsView : UserControl
    {
        private readonly IEventAggregator _eventAggregator;

        public PeptideRunResultsViewModel ViewModel
        {
            get
            {
                return DataContext as PeptideRunResultsViewModel;
            }
        }

        [ImportingConstructor]
        public PeptideRunResultsView(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            DataContextChanged += OnDataContextChanged;
            InitializeComponent();

            // subscribe from peptides selected in other parts of the GUI (eg. in the spectrum table)
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected);
            _eventAggregator.GetEvent<PeptideSpectrumMatchSelectedEvent>().Subscribe(OnPSMSelected);
        }

        public override string ToString()
        {
            return "Peptide List";
        }

        /// <summary>
        /// Moves the delete handler from the old view model to the new one, so a replaced view
        /// model no longer drives this list's selection.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is PeptideRunResultsViewModel oldViewModel)
                oldViewModel.SelectedPeptidesAboutToBeDeleted -= OnSelectNextPeptide;

            if (e.NewValue is PeptideRunResultsViewModel newViewModel)
                newViewModel.SelectedPeptidesAboutToBeDeleted += OnSelectNextPeptide;
        }

        /// <summary>
        /// Before the view model deletes the selected peptides, selects the entry right after the
        /// last one being deleted, so the selection survives the delete. Only the highest index
        /// counts; items not in the list give -1 and are ignored.
        /// </summary>
        private void OnSelectNextPeptide(object sender, PeptideIdentificationsDeletedEventArgs e)
        {
            var maximumDeleteIndex = -1;
            foreach (var wrapper in e.Peptides)
            {
                var index = listView.Items.IndexOf(wrapper);
                if (index > maximumDeleteIndex)
                    maximumDeleteIndex = index;
            }

            var nextIndex = maximumDeleteIndex + 1;
            // If nothing follows the deleted block, steps back to the nearest earlier entry that
            // is not being deleted. With items [A,B,C] and B and C deleted, index 0 (A) is chosen.
            if (nextIndex >= listView.Items.Count)
            {
                nextIndex = maximumDeleteIndex - 1;
                while (nextIndex >= 0 && e.Peptides.Cast<object>().Contains(listView.Items[nextIndex]))
                    nextIndex--;
            }

            if (sender is PeptideRunResultsViewModel viewModel)
            {
                // Covers an empty list (-1 + 1 = 0 is past the end, then -1 - 1 = -2), or a list
                // whose entries are all being deleted (the step back ends at -1). The selection is
                // cleared rather than indexing out of range.
                if (nextIndex < 0 || nextIndex >= listView.Items.Count)
                    viewModel.SelectedPeptideResult = null;
                else
                    viewModel.SelectedPeptideResult = listView.Items[nextIndex] as PeptideIdentificationWrapper;
            }
        }

        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource is the element actually clicked inside the row. Its DataContext is
            // only a wrapper when the click lands on an item, so clicks on empty space or headers
            // publish nothing.
            if (e.OriginalSource is FrameworkElement element && element.DataContext is PeptideIdentificationWrapper wrapper)
                _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(wrapper.Identification);
        }

        private void OnPeptideSelected(PeptideIdentification identification)
        {
            // Matches by reference, not by value. ItemsSource may be unset before binding, and
            // then nothing scrolls.
            var found = listView.ItemsSource?.Cast<PeptideIdentificationWrapper>().FirstOrDefault(item => item.Identification == identification);
            if (found != null)
                listView.ScrollIntoView(found);
        }

        private void OnPSMSelected(PeptideSpectrumMatch psm)
        {
            // Scrolls to the first peptide whose matches contain this spectrum match. The event
            // comes from other views, such as the spectrum table.
            PeptideIdentificationWrapper found = listView.ItemsSource?.Cast<PeptideIdentificationWrapper>().FirstOrDefault(item => item.Identification.PeptideSpectrumMatches.Contains(psm));
            if (found != null)
                listView.ScrollIntoView(found);
        }
    }
}
