/*
 * Holds the state behind a kinetics chart and builds the deuteration result lists it shows: the
 * chosen result, peptide, target and control protein states, labeling times, measurement types and
 * display settings. Events from the event aggregator drive it. A viewed result goes through
 * SetResult, peptide selection and deletion change Peptide, and protein-state selections made
 * elsewhere are matched here by name. The Peptide, state and measurement-type setters call
 * UpdateResults. Once a result, peptide and target state are set, it rebuilds the target and
 * control lists from the result's per-peptide map. Choosing a state here publishes the
 * target/control pair so other subscribers can follow.
 */
namespace HXApp.Modules.Results.Views
{
    using Core.Domain;
    using Core.Events;
    using SelvaTor.Core;
    using Microsoft.Practices.Prism.PubSubEvents;
    using ObriRia.Core.Domain;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows.Media;

    /// <summary>
    /// Exported through MEF; the importing constructor is the one MEF calls, while the
    /// parameterless one leaves the event aggregator null, so the null-conditional calls skip every
    /// publish and subscribe.
    /// </summary>
    [Export]
    public class KineticsViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts in modelled XIC mode with only MeasuredDeuteration selected; the string form is
        /// that enum's name, so both selection properties agree, and the lists start empty rather
        /// than null so Labelings.Any in the TimeScale setter works before any result arrives.
        /// </summary>
        public KineticsViewModel()
        {
            _xicMode = XICMode.Modelled;
            _resultMeasurementTypes = new List<ResultDeuterationMeasurementType>() { ResultDeuterationMeasurementType.MeasuredDeuteration };
            _resultMeasurementTypeValues = _resultMeasurementTypes.First().ToString();
            _proteinStates = new List<ProteinState>();
            _labelings = new List<Labeling>();
        }

        [ImportingConstructor]
        public KineticsViewModel(IEventAggregator eventAggregator) : this()
        {
            _eventAggregator = eventAggregator;
            // The filter drops a result equal to the one already shown, and SetResult repeats that
            // check for direct calls.
            _eventAggregator?.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false,
                result => result != Result);
            // Peptides are compared by Id, so re-selecting the same peptide, even as another
            // instance, is ignored; a null payload gives a null Id and passes while a peptide is
            // shown, which clears it.
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread,
                false,
                payload => payload?.Peptide?.Id != Peptide?.Id);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted, ThreadOption.UIThread);
            // This class also publishes this event; its own payload carries the states it already
            // holds, so the name comparisons in OnStateLabelingChanged find nothing to change.
            _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Subscribe(OnStateLabelingChanged, ThreadOption.UIThread);
        }

        private readonly IEventAggregator _eventAggregator;
        private bool _showErrorBars = true;
        private double _errorSdtevMultiplier = 2;
        private double _maxBubbleSize = 10;
        private double _lineThickness = 2;
        private KineticsTimeScale _timeScale = KineticsTimeScale.Log10;
        private XICMode _xicMode;
        /// <summary>
        /// Six colours, a target/control pair for each of the plain, Rescued and Final colour
        /// properties.
        /// </summary>
        private Color _targetColor = Colors.RoyalBlue;
        private Color _controlColor = Colors.DarkRed;
        private Color _rescuedTargetColor = Colors.Green;
        private Color _rescuedControlColor = Colors.DarkOrange;
        private Color _finalTargetColor = Colors.Purple;
        private Color _finalControlColor = Colors.DarkCyan;

        /// <summary>
        /// SetResult and OnStateLabelingChanged also write these two fields directly, bypassing the
        /// setters, so nothing is published back and UpdateResults is not run per field.
        /// </summary>
        ProteinState _targetProteinState;
        ProteinState _controlProteinState;
        IList<ProteinState> _proteinStates;

        private KineticsTimeUnit _timeUnit;
        private double _selectedLabelingTime;
        private IList<Labeling> _labelings;
        private Peptide _selectedPeptide;
        private IList<DeuterationResult> _targetDeuterationResults;
        private IList<DeuterationResult> _controlDeuterationResults;
        private IList<ResultDeuterationMeasurementType> _resultMeasurementTypes;
        private string _resultMeasurementTypeValues;
        private bool _isBatchUpdating;

        /// <summary>
        /// Shared placeholder state, listed first in ControlProteinStates and recognised by
        /// reference in the ControlProteinState setter; SetResult and OnStateLabelingChanged can
        /// also store it in _controlProteinState.
        /// </summary>
        private static readonly ProteinState _nullState = new ProteinState(string.Empty);

        public Result Result { get; private set; }

        /// <summary>
        /// No equality check, so every assignment recomputes; assigning null makes UpdateResults
        /// return early, leaving the result lists untouched.
        /// </summary>
        public Peptide Peptide
        {
            get { return _selectedPeptide; }
            set
            {
                _selectedPeptide = value;

                NotifyPropertyChanged(() => Peptide);

                UpdateResults();
            }
        }

        public IList<DeuterationResult> TargetDeuterationResults
        {
            get { return _targetDeuterationResults; }
            set
            {
                _targetDeuterationResults = value;
                NotifyPropertyChanged(() => TargetDeuterationResults);
            }
        }

        public IList<DeuterationResult> ControlDeuterationResults
        {
            get { return _controlDeuterationResults; }
            set
            {
                _controlDeuterationResults = value;
                NotifyPropertyChanged(() => ControlDeuterationResults);
            }
        }

        public ProteinState TargetProteinState
        {
            get { return _targetProteinState; }
            set
            {
                // Assigning the state already held returns here, before anything is published or
                // recomputed.
                if (value == _targetProteinState)
                {
                    return;
                }

                _targetProteinState = value;
                NotifyPropertyChanged(() => TargetProteinState);
                // The payload carries both states so subscribers receive the full pair; it is
                // published before the lists are rebuilt.
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState,
                    ControlProteinState = _controlProteinState
                });

                UpdateResults();
            }
        }

        public ProteinState ControlProteinState
        {
            get { return _controlProteinState; }
            set
            {
                // This check runs before the placeholder is mapped to null, so picking the
                // placeholder while the field is already null passes it and republishes a null
                // control.
                if (value == _controlProteinState)
                {
                    return;
                }

                // don't override nullState for null or unselected ControlProteinState
                if (ReferenceEquals(value, _nullState) || value == null)
                {
                    _controlProteinState = null;
                }
                else
                {
                    _controlProteinState = value;
                }

                NotifyPropertyChanged(() => ControlProteinState);
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState,
                    ControlProteinState = _controlProteinState
                });

                UpdateResults();
            }
        }

        public IList<ProteinState> ProteinStates
        {
            get { return _proteinStates; }
            set
            {
                _proteinStates = value;
                NotifyPropertyChanged(() => ProteinStates);
                // ControlProteinStates is derived from this list, so its binding must be told as
                // well.
                NotifyPropertyChanged(() => ControlProteinStates);
            }
        }

        /// <summary>
        /// Union puts the placeholder first and drops duplicates, e.g. states [A, B] give
        /// [placeholder, A, B]; a new list is built on each read.
        /// </summary>
        public IList<ProteinState> ControlProteinStates => (new[] { _nullState })
            .Union(ProteinStates).ToList();

        public bool ShowErrorBars
        {
            get { return _showErrorBars; }
            set
            {
                _showErrorBars = value;
                NotifyPropertyChanged(() => ShowErrorBars);
            }
        }

        public double ErrorSdtevMultiplier
        {
            get { return _errorSdtevMultiplier; }
            set
            {
                _errorSdtevMultiplier = value;
                NotifyPropertyChanged(() => ErrorSdtevMultiplier);
            }
        }

        public double MaxBubbleSize
        {
            get { return _maxBubbleSize; }
            set
            {
                _maxBubbleSize = value;
                NotifyPropertyChanged(() => MaxBubbleSize);
            }
        }

        public double LineThickness
        {
            get { return _lineThickness; }
            set
            {
                _lineThickness = value;
                NotifyPropertyChanged(() => LineThickness);
            }
        }

        public Array TimeScales => Enum.GetValues(typeof(KineticsTimeScale));

        public KineticsTimeScale TimeScale
        {
            get { return _timeScale; }
            set
            {
                _timeScale = value;
                // On any scale other than Log10, a labeling time below 1 forces seconds, e.g.
                // times 0.5 and 10 switch TimeUnit to Seconds, while times 1 and 10 leave it
                // unchanged.
                if (_timeScale != KineticsTimeScale.Log10)
                {
                    if (Labelings.Any(item => item.LabelingTime < 1))
                    {
                        TimeUnit = KineticsTimeUnit.Seconds;
                    }
                }
                NotifyPropertyChanged(() => TimeScale);
            }
        }

        public Array TimeUnits => Enum.GetValues(typeof(KineticsTimeUnit));

        public KineticsTimeUnit TimeUnit
        {
            get { return _timeUnit; }
            set
            {
                _timeUnit = value;
                NotifyPropertyChanged(() => TimeUnit);
            }
        }

        public double SelectedLabelingTime
        {
            get { return _selectedLabelingTime; }
            set
            {
                _selectedLabelingTime = value;
                NotifyPropertyChanged(() => SelectedLabelingTime);
            }
        }

        public IList<Labeling> Labelings
        {
            get { return _labelings; }
            set
            {
                _labelings = value;
                NotifyPropertyChanged(() => Labelings);
                NotifyPropertyChanged(() => LabelingTimesString);
                NotifyPropertyChanged(() => MinLabelingTime);
                NotifyPropertyChanged(() => MaxLabelingTime);

                // Resets the selection to the earliest time, which needs a non-empty list because
                // MinLabelingTime calls Enumerable.Min; SetResult may then move it to the first
                // non-zero time.
                SelectedLabelingTime = MinLabelingTime;
            }
        }

        public Array ResultMeasurementTypes => Enum.GetValues(typeof(ResultDeuterationMeasurementType));

        public IList<ResultDeuterationMeasurementType> SelectedResultMeasurementTypes
        {
            get { return _resultMeasurementTypes; }
            set
            {
                _resultMeasurementTypes = value;
                NotifyPropertyChanged(() => SelectedResultMeasurementTypes);
                UpdateResults();
            }
        }

        public string SelectedResultMeasurementTypeValues
        {
            get { return _resultMeasurementTypeValues; }
            set
            {
                _resultMeasurementTypeValues = value;
                // Rebuilds the list from scratch and writes the field directly instead of going
                // through SelectedResultMeasurementTypes, so both notifications below are raised
                // and UpdateResults runs once; a null or empty string leaves an empty list.
                _resultMeasurementTypes = new List<ResultDeuterationMeasurementType>();

                if (!string.IsNullOrEmpty(_resultMeasurementTypeValues))
                {
                    var values = _resultMeasurementTypeValues.Split(',');
                    foreach (string measurementType in values)
                    {
                        // Enum.TryParse is case-sensitive here and does not trim whitespace. For
                        // example, "MeasuredDeuteration, FinalDeuteration" yields only MeasuredDeuteration, because " FinalDeuteration"
                        // has a leading space.
                        if (Enum.TryParse(measurementType, out ResultDeuterationMeasurementType type))
                        {
                            _resultMeasurementTypes.Add(type);
                        }
                    }
                }
                NotifyPropertyChanged(() => SelectedResultMeasurementTypeValues);
                NotifyPropertyChanged(() => SelectedResultMeasurementTypes);

                UpdateResults();
            }
        }

        public Color TargetColor
        {
            get { return _targetColor; }
            set
            {
                _targetColor = value;
                NotifyPropertyChanged(() => TargetColor);
            }
        }

        public Color ControlColor
        {
            get { return _controlColor; }
            set
            {
                _controlColor = value;
                NotifyPropertyChanged(() => ControlColor);
            }
        }

        public Color RescuedControlColor
        {
            get { return _rescuedControlColor; }
            set
            {
                _rescuedControlColor = value;
                NotifyPropertyChanged(() => RescuedControlColor);
            }
        }

        public Color RescuedTargetColor
        {
            get { return _rescuedTargetColor; }
            set
            {
                _rescuedTargetColor = value;
                NotifyPropertyChanged(() => RescuedTargetColor);
            }
        }

        public Color FinalControlColor
        {
            get { return _finalControlColor; }
            set
            {
                _finalControlColor = value;
                NotifyPropertyChanged(() => FinalControlColor);
            }
        }

        public Color FinalTargetColor
        {
            get { return _finalTargetColor; }
            set
            {
                _finalTargetColor = value;
                NotifyPropertyChanged(() => FinalTargetColor);
            }
        }

        /// <summary>
        /// True only when the current result has at least one fragment run result; false with no
        /// result.
        /// </summary>
        public bool IsMS2 => Result?.FragmentRunResults != null && Result.FragmentRunResults.Any();

        /// <summary>
        /// Times are sorted before joining, e.g. labelings at 10 and 0.5 give "0.5, 10".
        /// </summary>
        public string LabelingTimesString => string.Join(", ", Labelings.Select(item => item.LabelingTime).OrderBy(item => item));

        /// <summary>
        /// Needs at least one labeling; on an empty list Enumerable.Min and Max throw.
        /// </summary>
        public double MinLabelingTime => Labelings.Min(item => item.LabelingTime);

        public double MaxLabelingTime => Labelings.Max(item => item.LabelingTime);

        public XICMode XICMode
        {
            get { return _xicMode; }
            set
            {
                _xicMode = value;
                NotifyPropertyChanged(() => XICMode);
            }
        }

        public IEnumerable XICModes => Enum.GetValues(typeof(XICMode));

        public void Unsubscribe()
        {
            // Detaches the result, peptide-selected and peptide-deleted handlers added by the
            // importing constructor.
            _eventAggregator?.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Unsubscribe(OnPeptideSelected);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Unsubscribe(OnPeptideDeleted);
        }

        public void SetResult(Result result)
        {
            // Re-viewing the same result returns here and keeps the current peptide and state
            // selection.
            if (Result == result)
            {
                return;
            }

            Result = result;
            // Clearing the peptide first makes the UpdateResults inside its setter return early;
            // the lists stay null until a peptide is selected for the new result.
            Peptide = null;
            TargetDeuterationResults = null;
            ControlDeuterationResults = null;

            // With no result, the states are cleared directly, without notifications or a publish.
            if (Result == null)
            {
                _targetProteinState = null;
                _controlProteinState = null;
                return;
            }

            _isBatchUpdating = false;

            // Going through the setter also refreshes ControlProteinStates.
            ProteinStates = Result.Experiment.ProteinStates.ToList();

            // if protein state corresponding to existing _targetProteinState name is not found in dataset,
            //   default to first protein state; repeat for _controlProteinState
            _targetProteinState = ProteinStates.FirstOrDefault(s => s?.Name == _targetProteinState?.Name) ?? ProteinStates.FirstOrDefault() ?? _nullState;
            // States are matched by name because the new result holds different instances, e.g. a
            // previous target "A" found in the new result is kept by name; a previous control name
            // that is missing falls back to the first state, which can equal the target, and an
            // empty state list gives the placeholder.
            _controlProteinState = ProteinStates.FirstOrDefault(s => s?.Name == _controlProteinState?.Name) ?? ProteinStates.FirstOrDefault() ?? _nullState;

            // Ordered by time then percent; the setter resets SelectedLabelingTime to the smallest
            // time.
            Labelings = Result.Experiment.Labeling
                .OrderBy(item => item.LabelingTime)
                .ThenBy(item => item.LabelingPercent)
                .ToList();

            // Prefers the first non-zero time, e.g. times 0, 0.5 and 10 select 0.5; if all are
            // zero the selection stays at 0.
            if (Labelings.Any(item => item.LabelingTime != 0))
            {
                SelectedLabelingTime = Labelings.First(item => item.LabelingTime != 0).LabelingTime;
            }

            // The state fields were written directly above, so bindings are told here instead of
            // through the setters.
            NotifyPropertyChanged(() => IsMS2);
            NotifyPropertyChanged(() => TargetProteinState);
            NotifyPropertyChanged(() => ControlProteinState);

            _isBatchUpdating = false;

            // Peptide was cleared above, so this returns early; the lists are filled when a
            // peptide is next selected.
            UpdateResults();
        }


        private void OnViewResult(Result result)
        {
            SetResult(result);
        }

        private void OnPeptideSelected(PeptidePayload payload)
        {
            // A null payload or peptide clears the selection.
            Peptide = payload?.Peptide;
        }

        private void OnPeptideDeleted(PeptidePayload payload)
        {
            if (payload == null)
            {
                return;
            }

            // Ids are compared, so two null Ids also count as a match and clear the selection.
            if (payload.Peptide?.Id == Peptide?.Id)
            {
                Peptide = null;
            }
            // Recomputes for the peptide still selected; if it was just cleared, this returns
            // early.
            UpdateResults();
        }

        private void OnStateLabelingChanged(ProteinStatePayload payload)
        {
            // Payloads are ignored until SetResult has picked a target state.
            if (payload == null || _targetProteinState == null)
            {
                return;
            }

            bool update = false;

            // The target is taken from this view's own list by name, so it belongs to the current
            // result; a name it doesn't have is ignored.
            if (payload.TargetProteinState != null && payload.TargetProteinState.Name != _targetProteinState.Name)
            {
                var state = ProteinStates.FirstOrDefault(p => p.Name == payload.TargetProteinState.Name);
                if (state != null)
                {
                    _targetProteinState = state;
                    NotifyPropertyChanged(() => TargetProteinState);
                    update = true;
                }
            }

            // Changes the control when the payload has none while one is held, or when the names
            // differ; a name not in ProteinStates leaves the control null, and a payload without a
            // control stores the placeholder.
            if (payload.ControlProteinState == null && _controlProteinState != null ||
                (payload.ControlProteinState != null && payload.ControlProteinState.Name != _controlProteinState?.Name))
            {
                _controlProteinState = payload.ControlProteinState != null ?
                    ProteinStates.FirstOrDefault(p => p.Name == payload.ControlProteinState.Name) : _nullState;
                NotifyPropertyChanged(() => ControlProteinState);
                update = true;
            }

            // Recomputes only once, even when both target and control changed.
            if (update)
            {
                UpdateResults();
            }
        }

        private void UpdateResults()
        {
            // Returns without touching the lists until a result, a peptide and a target state are
            // all present.
            if (_isBatchUpdating || Result == null || Peptide == null || TargetProteinState == null)
            {
                return;
            }

            TargetDeuterationResults = GetResults(TargetProteinState).ToList();
            // A null control gives an empty list through GetResults, so the control series is
            // empty rather than null.
            ControlDeuterationResults = GetResults(ControlProteinState).ToList();
        }

        private IEnumerable<DeuterationResult> GetResults(ProteinState state)
        {
            // Returns an empty list, not null, for a missing state or a peptide Id absent from the
            // map.
            if (state == null || !Result.DeuterationResultsMap.ContainsKey(Peptide.Id))
            {
                return new List<DeuterationResult>();
            }

            // Matches states by name, not by instance, and sorts by labeling time, then by
            // labeling percent for equal times.
            var list = from item in Result.DeuterationResultsMap[Peptide.Id]
                       where item.ProteinState.Name == state.Name
                       orderby item.Labeling.LabelingTime, item.Labeling.LabelingPercent
                       select item;

            return list.ToList();
        }
    }
}
