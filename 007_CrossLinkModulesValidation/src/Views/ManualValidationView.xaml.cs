using CrossLink.Modules.Validation.Controls;
using Microsoft.Practices.Prism.PubSubEvents;
using System;
using System.Windows.Controls;


namespace CrossLink.Modules.Validation.Views
{
    public partial class ManualValidationView : UserControl
    {
        private ManualValidationViewModel _viewModel;
        /// <summary>
        /// Initializes a new instance of the <see cref="ManualValidationView" /> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        /// <param name="eventAggregator">The event aggregator passed to the spectrum control.</param>
        public ManualValidationView(ManualValidationViewModel viewModel, IEventAggregator eventAggregator)
        {
            // Runs before InitializeComponent, so DataContext is set before the XAML elements are
            // built; the handler reaches spectrumControl only when the event fires.
            SetViewModel(viewModel);
            InitializeComponent();

            this.spectrumControl.EventAggregator = eventAggregator;
        }

        public void SetViewModel(ManualValidationViewModel newViewModel)
        {
            // Detaches the previous view model first so it no longer redraws this view after being
            // replaced.
            UnsetViewModel();
            _viewModel = newViewModel;
            // A null view model is accepted; it attaches no handler and clears DataContext.
            if (_viewModel != null)
            {
                _viewModel.UpdateGraphs += UpdateGraphs;
            }

            DataContext = _viewModel;
        }

        public void UnsetViewModel()
        {
            if (_viewModel != null)
            {
                _viewModel.UpdateGraphs -= UpdateGraphs;
                _viewModel.Unsubscribe();
            }
        }

        public ManualValidationViewModel ViewModel
        {
            get
            {
                return _viewModel;
            }
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return "Cross-Link Validation";
        }

        private void UpdateGraphs(object sender, EventArgs e)
        {
            spectrumControl.UpdateGraphs();
        }
    }
}
