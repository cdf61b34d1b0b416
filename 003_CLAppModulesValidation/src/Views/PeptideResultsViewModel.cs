/*
 * Lists the peptide labelling results of one Result for a chosen protein state and reagent pair,
 * and wraps each result with the current q-value cutoff. The peptide the user picks is published
 * to other views through the event aggregator. The cutoff starts from the processing routine's
 * configuration and then follows cutoff-change events. Result events refresh the matching
 * wrappers. The subscriptions made in the constructor stay active until Unsubscribe is called.
 */
using CLApp.Core;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.ObjectModel;
using System.Linq;

namespace CLApp.Modules.Validation.Views
{
    /// <summary>
    /// Vie wmodel for the peptide results view.
    /// </summary>
    public class PeptideResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private ProteinStateReagentPair _stateReagentPair;
        private PeptideValidationWrapper _peptide;
        /// <summary>
        /// This default stays in use until the constructor finds a configured value or a
        /// cutoff-change event arrives.
        /// </summary>
        private double _qCutoff = Constants.DefaultQValueCutoff;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideResultsViewModel"/> class.
        /// </summary>
        /// <param name="result"></param>
        /// <param name="eventAggregator"></param>
        public PeptideResultsViewModel(Result result, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            // If the "MS-GF+ Configuration" step or its "CutoffQValue" parameter is absent, the
            // default cutoff stays.
            var step = result.ProcessingRoutine.ProcessingSteps.Where(item => item.Key == "MS-GF+ Configuration").Select(item => item.Value).FirstOrDefault();

            if (step != null)
            {
                var parameter = step.Parameters.Where(item => item.Key == "CutoffQValue").FirstOrDefault();

                if (parameter != null)
                {
                    // TryParse uses the current culture and sets _qCutoff to 0 when the text does
                    // not parse.
                    double.TryParse(parameter.Value, out _qCutoff);
                }
            }

            // The cutoff must be settled before this point, because the setter below builds the
            // wrappers with it. First throws if the experiment has no state-reagent pairs.
            Result = result;
            SelectedStateReagentPair = Result.Experiment.AllStateReagentPairs.First();

            // All three handlers run on the UI thread, where the wrappers bound to the view are
            // changed.
            eventAggregator.GetEvent<PSMQValueCutoffChanged>().Subscribe(OnQValueCutoffChanged, ThreadOption.UIThread);
            eventAggregator.GetEvent<ResultUpdatedEvent>().Subscribe(OnResultUpdated, ThreadOption.UIThread);
            eventAggregator.GetEvent<RunResultUpdatedEvent>().Subscribe(OnRunResultUpdated, ThreadOption.UIThread);
        }

        /// <summary>
        /// The result.
        /// </summary>
        public Result Result { get; }

        /// <summary>
        /// Peptides associated with the selected state-reagent combination.
        /// </summary>
        public ObservableCollection<PeptideValidationWrapper> Peptides { get; } = new ObservableCollection<PeptideValidationWrapper>();

        /// <summary>
        /// Selected state reagent pair.
        /// </summary>
        public ProteinStateReagentPair SelectedStateReagentPair
        {
            get { return _stateReagentPair; }
            set
            {
                _stateReagentPair = value;

                // When no peptide is selected, prevId is int.MaxValue and the reselection below is
                // skipped.
                var prevId = _peptide?.Id ?? int.MaxValue;

                Peptides.Clear();

                // Keeps only results whose state name and reagent name both match the pair. The
                // value must not be null.
                foreach (var item in Result.LabellingResults.Where(item => item.ProteinState == value.ProteinState.Name && item.ReagentName == value.Reagent.Name))
                {
                    Peptides.Add(new PeptideValidationWrapper(item, _qCutoff));
                }

                if (prevId != int.MaxValue)
                {
                    // Reselects the peptide with the same Id in the new list. If none matches, the
                    // selection becomes null and that null is published.
                    SelectedPeptide = Peptides.FirstOrDefault(item => item.Id == prevId);
                }

                NotifyPropertyChanged(() => SelectedStateReagentPair);
            }
        }

        /// <summary>
        /// Selected peptide.
        /// </summary>
        public PeptideValidationWrapper SelectedPeptide
        {
            get { return _peptide; }
            set
            {
                _peptide = value;
                NotifyPropertyChanged(() => SelectedPeptide);

                // Publishes on every set, null included, so listeners can clear their display.
                _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(_peptide?.Peptide);
            }
        }

        /// <summary>
        /// Unsubscribes from events.
        /// </summary>
        public void Unsubscribe()
        {
            _eventAggregator.GetEvent<PSMQValueCutoffChanged>().Unsubscribe(OnQValueCutoffChanged);
            _eventAggregator.GetEvent<ResultUpdatedEvent>().Unsubscribe(OnResultUpdated);
            _eventAggregator.GetEvent<RunResultUpdatedEvent>().Unsubscribe(OnRunResultUpdated);
        }

        private void OnQValueCutoffChanged(double newValue)
        {
            _qCutoff = newValue;

            foreach (var item in Peptides)
            {
                // Pushes the new cutoff into each existing wrapper. Wrappers built later take it
                // from _qCutoff.
                item.QCutoff = _qCutoff;
            }
        }

        private void OnResultUpdated(Result result)
        {
            // The event argument is not used; every listed peptide refreshes itself.
            foreach (var item in Peptides)
            {
                item.Update();
            }
        }

        private void OnRunResultUpdated(RunResult runResult)
        {
            foreach (var item in Peptides)
            {
                // Only wrappers whose peptide has the same unique hash as the run result's peptide
                // are refreshed.
                if (runResult.Peptide.GetUniqueHash() == item.Peptide.GetUniqueHash())
                {
                    item.Update();
                }
            }
        }
    }
}
