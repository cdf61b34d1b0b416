using System;
using System.Collections.ObjectModel;
using System.Linq;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// ResultsViewModel.
    /// </summary>
    public class ResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private PeptideResultWrapper _selectedPeptideResult;

        /// <summary>
        /// Initializes a new instance of the <see cref="ResultsViewModel"/> class.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <param name="eventAggregator">The event aggregator.</param>
        public ResultsViewModel(Result result, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            Result = result;
            PeptideResults = new ObservableCollection<PeptideResultWrapper>();
            // Wrappers are built once here, so results added to LabellingResults later never
            // appear in PeptideResults.
            foreach (var item in result.LabellingResults)
            {
                PeptideResults.Add(new PeptideResultWrapper(item));
            }

            // Prism event subscriptions hold a strong reference to this handler, so the view model
            // stays alive and keeps reacting until Unsubscribe is called; UIThread marshals the
            // callback so DataChanged runs on the dispatcher.
            _eventAggregator.GetEvent<PeptideLabellingResultUpdatedEvent>()
                .Subscribe(OnPeptideLabellingResultUpdated, ThreadOption.UIThread);
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        public Result Result { get; }

        /// <summary>
        /// Gets the peptide results.
        /// </summary>
        public ObservableCollection<PeptideResultWrapper> PeptideResults { get; }

        /// <summary>
        /// Gets or sets the selected peptide result.
        /// </summary>
        public PeptideResultWrapper SelectedPeptideResult
        {
	        get => _selectedPeptideResult;
	        set
	        {
		        // No equality check: assigning the same item still raises PropertyChanged.
		        _selectedPeptideResult = value;
		        NotifyPropertyChanged(() => SelectedPeptideResult);
	        }
        }

        /// <summary>
        /// Unsubscribes to the PeptideLabellingResultUpdatedEvent. When navigating away from view results, this function needs to be called
        /// </summary>
        public void Unsubscribe()
        {
            _eventAggregator.GetEvent<PeptideLabellingResultUpdatedEvent>()
                .Unsubscribe(OnPeptideLabellingResultUpdated);
        }

        private void OnPeptideLabellingResultUpdated(PeptideLabellingResult result)
        {
            // Matching is by reference equality against the wrapped result, so an equal but
            // distinct instance finds no wrapper; results not shown in this view are ignored
            // through the null check.
            var wrapper = PeptideResults.FirstOrDefault(item => item.PeptideLabellingResult == result);
            wrapper?.DataChanged();
        }
    }
}
