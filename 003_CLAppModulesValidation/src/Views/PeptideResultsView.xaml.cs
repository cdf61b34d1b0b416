/*
 * Shows the peptide list and follows peptide selections published on the event aggregator,
 * selecting and scrolling to the matching list item; its view model is whatever object sits in
 * DataContext.
 */
using CLApp.Core.Domain;
using CLApp.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Controls;

namespace CLApp.Modules.Validation.Views
{
    [Export]
    [PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public partial class PeptideResultsView : UserControl
    {
        /// <summary>
        /// With shared creation the container hands out one instance, so this constructor and its
        /// subscription run once per container.
        /// </summary>
        [ImportingConstructor]
        public PeptideResultsView(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
        }

        public PeptideResultsViewModel ViewModel
        {
            get { return DataContext as PeptideResultsViewModel; }
            set { DataContext = value; }
        }

        public override string ToString()
        {
            return "Peptides Viewer";
        }

        private void OnPeptideSelected(CLPeptide peptide)
        {
            if (peptide == null)
            {
                return;
            }

            // Find the object in the list and select it then scroll to it.
            var wrapper = peptideListView.ItemsSource.Cast<PeptideValidationWrapper>().FirstOrDefault(item => item.Peptide == peptide);
            // Items are compared with == on the peptide, so a published peptide with no match in
            // the list changes nothing.
            if (wrapper != null)
            {
                peptideListView.ScrollIntoView(wrapper);
                // Assigning only when different avoids raising a selection change for an item that
                // is already selected.
                if (peptideListView.SelectedItem != wrapper)
                {
                    peptideListView.SelectedItem = wrapper;
                }
            }
        }
    }
}
