/*
 * Shows deuteration run results for one peptide at a time, filtered to a chosen protein state and
 * labeling, together with spread statistics for that peptide and for the whole result. A result
 * arrives through SetResult, either called directly or via ViewResultEvent, which fills the state
 * and labeling lists and preselects the first of each. A PeptideSelectedEvent then supplies the
 * peptide and, by name, the matching labeling and state. Every change funnels into Update, which
 * does nothing until a result, peptide, protein state and labeling are all set, and otherwise
 * rebuilds the run lists and standard deviations.
 */
using HXApp.Core.Domain;
using HXApp.Core.Events;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public class DIAResultsViewModel : ViewModelBase
    {
        /// <summary>
        /// Chains to the parameterless constructor first so the state and labeling lists exist
        /// before any event can arrive. The result filter compares through object casts, so it
        /// tests reference identity and ignores any overloaded ==; the same instance sent again is
        /// dropped. Passing false for keepSubscriberReferenceAlive lets Prism hold the
        /// subscriptions weakly.
        /// </summary>
        [ImportingConstructor]
        public DIAResultsViewModel(
            IEventAggregator eventAggregator)
            : this()
        {
            _eventAggregator = eventAggregator;
            _eventAggregator.GetEvent<ViewResultEvent>().Subscribe(
                OnViewResult,
                ThreadOption.UIThread, false,
                result => (object)result != (object)Result);

            // Selections of a peptide with the same Id, labeling and protein state as the current
            // ones are dropped, so re-selecting it does not rerun Update.
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(
                OnPeptideSelected,
                ThreadOption.UIThread, false,
                payload => payload?.Peptide?.Id != SelectedPeptide?.Id
                           || payload?.Labeling?.Name != SelectedLabeling?.Name
                           || payload?.ProteinState?.Name != SelectedProteinState?.Name);
        }

        /// <summary>
        /// The lists start empty rather than null, so a peptide event that arrives before any
        /// result finds no matching labeling or state, leaves both selections null, and Update
        /// returns early.
        /// </summary>
        public DIAResultsViewModel()
        {
            _proteinStates = new List<ProteinState>();
            _labelings = new List<Labeling>();
        }

        public Result Result { get; private set; }

        /// <summary>
        /// SetResult and OnPeptideSelected write the backing field directly, so they can raise
        /// notifications for several properties and then run Update once instead of once per
        /// setter.
        /// </summary>
        public Peptide SelectedPeptide
        {
            get { return _selectedPeptide; }
            private set
            {
                _selectedPeptide = value;
                NotifyPropertyChanged(() => SelectedPeptide);
                Update();
            }
        }

        private readonly IEventAggregator _eventAggregator;

        #region State, Labelings

        public IList<ProteinState> ProteinStates
        {
            get { return _proteinStates; }
            set
            {
                _proteinStates = value;
                NotifyPropertyChanged(() => ProteinStates);
            }
        }

        private IList<ProteinState> _proteinStates;

        /// <summary>
        /// A null assignment is ignored and keeps the previous state; any other value is stored,
        /// announced and recomputed through Update.
        /// </summary>
        public ProteinState SelectedProteinState
        {
            get { return _selectedProteinState; }
            set
            {
                if (value == null) return;
                _selectedProteinState = value;
                NotifyPropertyChanged(() => SelectedProteinState);
                Update();
            }
        }

        private ProteinState _selectedProteinState;

        public IList<Labeling> Labelings
        {
            get { return _labelings; }
            set
            {
                _labelings = value;
                NotifyPropertyChanged(() => Labelings);
            }
        }

        private IList<Labeling> _labelings;

        /// <summary>
        /// Same rule as SelectedProteinState: null is ignored, any other labeling triggers Update.
        /// </summary>
        public Labeling SelectedLabeling
        {
            get { return _selectedLabeling; }
            set
            {
                if (value == null) return;
                _selectedLabeling = value;
                NotifyPropertyChanged(() => SelectedLabeling);
                Update();
            }
        }

        private Labeling _selectedLabeling;
        private Peptide _selectedPeptide;

        #endregion

        #region Data

        /// <summary>
        /// Holds the selected peptide's entries from PeptideRunResultMap, narrowed to runs whose
        /// protein state and labeling names match the current selections.
        /// </summary>
        public IList<RunResult> ParentRunResults
        {
            get { return _peptideRunResults; }
            set
            {
                _peptideRunResults = value;
                NotifyPropertyChanged(() => ParentRunResults);
            }
        }

        /// <summary>
        /// Filled the same way from FragmentRunResultMap; empty when the peptide has no fragment
        /// entry.
        /// </summary>
        public IList<RunResult> FragmentRunResults
        {
            get { return _fragmentRunResults; }
            set
            {
                _fragmentRunResults = value;
                NotifyPropertyChanged(() => FragmentRunResults);
            }
        }

        private IList<RunResult> _peptideRunResults;
        private IList<RunResult> _fragmentRunResults;

        #endregion

        #region Statistics

        /// <summary>
        /// The Result averages are means, over all peptides of the experiment, of each peptide's
        /// standard deviation; the Peptide values are the standard deviations of the selected
        /// peptide alone. NaN stands for no usable value.
        /// </summary>
        public double AverageResultRawError
        {
            get { return _averageResultRawError; }
            set
            {
                _averageResultRawError = value;
                NotifyPropertyChanged(() => AverageResultRawError);
            }
        }

        public double AverageResultFittedError
        {
            get { return _averageResultFittedError; }
            set
            {
                _averageResultFittedError = value;
                NotifyPropertyChanged(() => AverageResultFittedError);
            }
        }

        public double AverageResultRescuedError
        {
            get { return _averageResultRescuedError; }
            set
            {
                _averageResultRescuedError = value;
                NotifyPropertyChanged(() => AverageResultRescuedError);
            }
        }

        public double AveragePeptideRawError
        {
            get { return _averagePeptideRawError; }
            set
            {
                _averagePeptideRawError = value;
                NotifyPropertyChanged(() => AveragePeptideRawError);
            }
        }

        public double AveragePeptideFittedError
        {
            get { return _averagePeptideFittedError; }
            set
            {
                _averagePeptideFittedError = value;
                NotifyPropertyChanged(() => AveragePeptideFittedError);
            }
        }

        public double AveragePeptideRescuedError
        {
            get { return _averagePeptideRescuedError; }
            set
            {
                _averagePeptideRescuedError = value;
                NotifyPropertyChanged(() => AveragePeptideRescuedError);
            }
        }

        private double _averageResultRawError;
        private double _averageResultFittedError;
        private double _averageResultRescuedError;
        private double _averagePeptideRawError;
        private double _averagePeptideFittedError;
        private double _averagePeptideRescuedError;

        #endregion

        #region Methods

        /// <summary>
        /// Compares by reference, so only a different instance reloads. The peptide is cleared,
        /// which makes Update return early until a peptide is selected. Labelings are ordered by
        /// time, then percent: labelings at (10, 50), (1, 90) and (1, 20) sort to (1, 20), (1, 90),
        /// (10, 50), and (1, 20) is preselected. Fields are written directly, notifications follow
        /// together and Update runs once at the end.
        /// </summary>
        public void SetResult(Result result)
        {
            if ((object)Result == (object)result)
            {
                return;
            }

            Result = result;
            _selectedPeptide = null;
            _proteinStates = Result.Experiment.ProteinStates.ToList();
            if (_proteinStates.Any())
            {
                _selectedProteinState = _proteinStates.First();
            }

            _labelings = Result.Experiment.Labeling
                .OrderBy(item => item.LabelingTime)
                .ThenBy(item => item.LabelingPercent)
                .ToList();
            if (Labelings.Any())
            {
                _selectedLabeling = Labelings.First();
            }

            NotifyPropertyChanged(() => SelectedPeptide);
            NotifyPropertyChanged(() => SelectedProteinState);
            NotifyPropertyChanged(() => ProteinStates);
            NotifyPropertyChanged(() => SelectedLabeling);
            NotifyPropertyChanged(() => Labelings);
            Update();
        }

        private void OnViewResult(Result result)
        {
            SetResult(result);
        }

        /// <summary>
        /// The labeling and state are looked up by name in the current lists and only replaced when
        /// the name differs, so an unchanged selection keeps its existing instance. A name with no
        /// match yields null, and Update then returns early.
        /// </summary>
        private void OnPeptideSelected(PeptidePayload payload)
        {
            if (payload == null)
            {
                return;
            }

            _selectedPeptide = payload.Peptide;

            if (_selectedLabeling?.Name != payload.Labeling?.Name)
            {
                _selectedLabeling = _labelings.FirstOrDefault(
                    item => item.Name == payload.Labeling?.Name);
            }

            if (_selectedProteinState?.Name != payload.ProteinState?.Name)
            {
                _selectedProteinState = _proteinStates.FirstOrDefault(
                    item => item.Name == payload.ProteinState?.Name);
            }

            NotifyPropertyChanged(() => SelectedPeptide);
            NotifyPropertyChanged(() => SelectedProteinState);
            NotifyPropertyChanged(() => SelectedLabeling);
            Update();
        }

        /// <summary>
        /// Depends on the four selections being set. TryGetValue leaves the out list null when the
        /// peptide Id has no entry, and the branches below treat null as no data.
        /// </summary>
        private void Update()
        {
            if (Result == null
                || SelectedPeptide == null
                || SelectedProteinState == null
                || SelectedLabeling == null)
            {
                return;
            }

            IList<RunResult> parentResults;
            Result.PeptideRunResultMap.TryGetValue(SelectedPeptide.Id, out parentResults);

            IList<RunResult> fragmentResults;
            Result.FragmentRunResultMap.TryGetValue(SelectedPeptide.Id, out fragmentResults);

            // Only the peptide spreads and the run result lists are cleared here. The result
            // averages keep their earlier values.
            if (parentResults == null)
            {
                ParentRunResults = new List<RunResult>();
                FragmentRunResults = new List<RunResult>();
                AveragePeptideRawError = double.NaN;
                AveragePeptideFittedError = double.NaN;
                AveragePeptideRescuedError = double.NaN;
                return;
            }

            // Both run lists apply the same filter, so they always describe the same protein state
            // and labeling.
            ParentRunResults = parentResults
                .Where(rr => rr.Run.ProteinState.Name == SelectedProteinState.Name
                             && rr.Run.Labeling.Name == SelectedLabeling.Name)
                .ToList();

            if (fragmentResults == null)
            {
                FragmentRunResults = new List<RunResult>();
            }
            else
            {
                FragmentRunResults = fragmentResults
                    .Where(rr => rr.Run.ProteinState.Name == SelectedProteinState.Name
                                 && rr.Run.Labeling.Name == SelectedLabeling.Name)
                    .ToList();
            }

            // Raw and fitted spreads use only runs flagged IsUsedInCalculation, while the rescued
            // spread below takes every run in the filtered list.
            AveragePeptideRawError = ParentRunResults
                .Where(item => item.IsUsedInCalculation)
                .Select(item => item.CorrectedPercentMeasuredDeuteration)
                .GetStandardDeviation();

            AveragePeptideFittedError = ParentRunResults
                .Where(item => item.IsUsedInCalculation)
                .Select(item => item.CorrectedPercentFittedDeuteration)
                .GetStandardDeviation();

            AveragePeptideRescuedError = ParentRunResults
                .Select(item => item.CorrectedPercentRescuedFittedDeuteration)
                .GetStandardDeviation();

            // For each experiment peptide that has run results, the spread is computed under the
            // current labeling and state, and NaN spreads are left out before averaging. For
            // example, raw spreads of 1.0, 3.0 and NaN give an AverageResultRawError of 2.0.
            var rawPeptideErrors = new List<double>();
            var fittedPeptideErrors = new List<double>();
            var rescuedPeptideErrors = new List<double>();
            foreach (var peptide in Result.Experiment.Peptides.PeptideCollection)
            {
                if (Result.PeptideRunResultMap.ContainsKey(peptide.Id))
                {
                    // runResults is a lazy query, so each of the three calculations below
                    // enumerates the map entry again.
                    var runResults = Result.PeptideRunResultMap[peptide.Id]
                        .Where(
                            item => item.Run.Labeling.Name == SelectedLabeling.Name
                                    && item.Run.ProteinState.Name == SelectedProteinState.Name);

                    var rawValue = runResults
                        .Where(item => item.IsUsedInCalculation)
                        .Select(item => item.CorrectedPercentMeasuredDeuteration)
                        .GetStandardDeviation();

                    var fittedValue = runResults
                        .Where(item => item.IsUsedInCalculation)
                        .Select(item => item.CorrectedPercentFittedDeuteration)
                        .GetStandardDeviation();

                    var rescuedValue = runResults
                        .Select(item => item.CorrectedPercentRescuedFittedDeuteration)
                        .GetStandardDeviation();

                    if (!double.IsNaN(rawValue))
                    {
                        rawPeptideErrors.Add(rawValue);
                    }

                    if (!double.IsNaN(fittedValue))
                    {
                        fittedPeptideErrors.Add(fittedValue);
                    }

                    if (!double.IsNaN(rescuedValue))
                    {
                        rescuedPeptideErrors.Add(rescuedValue);
                    }
                }
            }

            // Average throws on an empty sequence, so the Any check turns the case of no peptide
            // spreads into NaN.
            AverageResultRawError = rawPeptideErrors.Any()
                ? rawPeptideErrors.Where(val => !double.IsNaN(val)).Average()
                : double.NaN;

            AverageResultFittedError = fittedPeptideErrors.Any()
                ? fittedPeptideErrors.Where(val => !double.IsNaN(val)).Average()
                : double.NaN;

            AverageResultRescuedError = rescuedPeptideErrors.Any()
                ? rescuedPeptideErrors.Where(val => !double.IsNaN(val)).Average()
                : double.NaN;
        }
        #endregion
    }
}
