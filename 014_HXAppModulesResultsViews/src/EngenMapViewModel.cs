/*
 * Builds the data behind a heat map of peptide deuteration values from a Result's deuteration and
 * two-state comparison results, with one dataset per protein state, and holds the map's color
 * scale, legend and filter settings. Assigning Result fills the protein and state pickers,
 * restores earlier selections by name and calls RefreshData. Most filter setters and event
 * handlers also end in RefreshData, which clears Data, rebuilds it and then rescales through
 * SetMinMax. A shared static none wrapper stands for no choice in both state pickers, and any
 * other control state switches the map to comparative deltas. State choices are kept in step with
 * other views through ProteinStateSelectedEvent.
 */
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.UI.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Media;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public class EngenMapViewModel : ViewModelBase
    {
        #region Public Constructors

        /// <summary>
        /// Shared by every instance of this view model. It wraps a null state, heads every
        /// ProteinStates list, and the code checks for it with == and Equals to mean that no state
        /// is chosen.
        /// </summary>
        private static readonly ProteinStateViewModel _nullState = new ProteinStateViewModel(null);

        /// <summary>
        /// MEF builds the view model through this constructor. It runs the parameterless
        /// constructor first for the defaults, then subscribes, and every handler is marshalled to
        /// the UI thread.
        /// </summary>
        [ImportingConstructor]
        public EngenMapViewModel(IEventAggregator eventAggregator)
            : this()
        {
            _eventAggregator = eventAggregator;
            // The filter drops a ViewResultEvent whose result equals the one already shown, so
            // republishing it does not rebuild the map. Passing false makes Prism hold only a weak
            // reference to the handler.
            _eventAggregator?.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, result => result != Result);

            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted, ThreadOption.UIThread);

            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);

            _eventAggregator?.GetEvent<RunResultsUpdated>().Subscribe(OnRunResultsUpdated, ThreadOption.UIThread);

            // This view also publishes this event from its state setters. OnStateLabelingChanged
            // ignores a payload whose control state already matches, so its own publish causes no
            // second refresh.
            _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Subscribe(OnStateLabelingChanged, ThreadOption.UIThread);
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Detaches the handlers for ViewResultEvent, PeptideDeletedEvent and RunResultsUpdated.
        /// </summary>
        public void Unsubscribe()
        {
            _eventAggregator?.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Unsubscribe(OnPeptideDeleted);
            _eventAggregator?.GetEvent<RunResultsUpdated>().Unsubscribe(OnRunResultsUpdated);
        }

        /// <summary>
        /// Goes through the Result setter, so the pickers are rebuilt and the map is refreshed.
        /// </summary>
        private void OnViewResult(Result result)
        {
            Result = result;
        }

        #endregion Public Methods

        #region Public Constructors

        /// <summary>
        /// Sets defaults only. Without an event aggregator, every subscribe and publish is skipped
        /// by the null-conditional calls. The target state stays null until Result is first
        /// assigned, and RefreshData reads Result, so a Result must be set before any setter that
        /// refreshes.
        /// </summary>
        public EngenMapViewModel()
        {
            Data = new EngenDataCollection();

            // The starting scale is -100..0..100. Because auto start/stop is on, the first
            // RefreshData replaces start and stop with values fitted to the data and leaves mid at
            // 0.
            _startValue = -100;
            _midValue = 0;
            _stopValue = 100;
            _startColor = Colors.RoyalBlue;
            _midColor = Colors.LightGray;
            _stopColor = Colors.Firebrick;
            _showLegend = true;
            _autoStartStopValues = true;
            _controlProteinState = _nullState;

            _showSaveButton = true;
            _canSelectTargetState = true;
            _canSelectControlState = true;
            _canSelectProtein = true;
            _canHideFlags = true;
            _canChangeOneMinusP = true;

            _resultMeasurementType = ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration;
            // Peptides carrying a Major or Critical flag are hidden by default. The text form
            // below names the same set, so both forms of the selection agree at start.
            _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact>
            {
                AssessmentFlagImpact.Major,
                AssessmentFlagImpact.Critical
            };
            _selectedAssessmentFlagTypeValues = "Major,Critical";
            // Only read in comparative mode, where comparisons whose 1-p falls below it are
            // dropped.
            _oneMinusPThreshold = 0;

            _proteins = new List<Protein>();
            _proteinStates = new List<ProteinStateViewModel>();
        }

        #endregion Public Constructors

        #region Public Properties

        public Result Result
        {
            get => _result;
            set
            {
                // The value must not be null, because the next lines read its Experiment.
                _result = value;

                Proteins = _result.Experiment.Proteins.ToList();

                // The none wrapper always comes first, followed by a fresh wrapper for each
                // experiment state, so both pickers offer none plus every state.
                ProteinStates = new[] { _nullState }
                        .Union(_result.Experiment.ProteinStates.Select(item => new ProteinStateViewModel(item)))
                        .ToList();

                // A selection survives a new Result when a protein or state of the same name
                // exists. Otherwise proteins fall back to the first one, and states fall back to
                // none because it heads the list. On the first Result the target is null, so its
                // name is null and matches the none wrapper, whose State is null. Both pickers
                // therefore start on none.
                var protein = Proteins.FirstOrDefault(p => p?.Name == _selectedProtein?.Name);
                _selectedProtein = protein ?? Proteins.FirstOrDefault();

                var state = ProteinStates.FirstOrDefault(s => s?.State?.Name == _targetProteinState?.State?.Name);
                _targetProteinState = state ?? ProteinStates.FirstOrDefault() ?? _nullState;

                var controlState = ProteinStates.FirstOrDefault(s => s?.State?.Name == _controlProteinState?.State?.Name);
                _controlProteinState = controlState ?? ProteinStates.FirstOrDefault() ?? _nullState;

                // The fields were written directly, so no ProteinStateSelectedEvent is published
                // and RefreshData runs once instead of once per setter. The notifications are
                // raised here by hand instead.
                NotifyPropertyChanged(() => SelectedProtein);
                NotifyPropertyChanged(() => TargetProteinState);
                NotifyPropertyChanged(() => ControlProteinState);

                RefreshData();
            }
        }

        /// <summary>
        /// With no Result, the lifted comparison with null is false. With a single state there is
        /// nothing to compare against.
        /// </summary>
        public bool ShowControlStateSelection => _result?.Experiment.ProteinStates.Count > 1;

        public EngenDataCollection Data { get; }

        public IList<Protein> Proteins
        {
            get => _proteins;
            set
            {
                _proteins = value;
                NotifyPropertyChanged(() => Proteins);
            }
        }

        public Protein SelectedProtein
        {
            get => _selectedProtein;
            set
            {
                // A null is ignored while the experiment has proteins, for example when
                // OnPeptideSelected finds no matching name. Null is accepted only when there are
                // no proteins, and the dataset filters then let every peptide through. Result must
                // already be set.
                if (value == null && _result.Experiment.Proteins.Any())
                    return;

                _selectedProtein = value;
                NotifyPropertyChanged(() => SelectedProtein);

                RefreshData();
            }
        }

        public IList<ProteinStateViewModel> ProteinStates
        {
            get => _proteinStates;
            set
            {
                _proteinStates = value;
                NotifyPropertyChanged(() => ProteinStates);
            }
        }

        public ProteinStateViewModel TargetProteinState
        {
            get => _targetProteinState;
            set
            {
                // Null and the current choice are ignored, so re-selecting the same item neither
                // publishes nor refreshes. The payload carries both raw states, with null for
                // none, so other views can mirror the selection.
                if (value == null || value == _targetProteinState)
                    return;

                _targetProteinState = value;
                NotifyPropertyChanged(() => TargetProteinState);

                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState.State,
                    ControlProteinState = _controlProteinState.State
                });

                RefreshData();
            }
        }

        public ProteinStateViewModel ControlProteinState
        {
            get => _controlProteinState;
            set
            {
                if (value == null || value == _controlProteinState)
                    return;

                _controlProteinState = value;
                NotifyPropertyChanged(() => ControlProteinState);
                // IsComparative depends only on the control choice, so it is notified together
                // with it.
                NotifyPropertyChanged(() => IsComparative);

                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState.State,
                    ControlProteinState = _controlProteinState.State
                });

                RefreshData();
            }
        }

        /// <summary>
        /// In comparative mode the map shows comparison deltas against the control instead of
        /// per-state values.
        /// </summary>
        public bool IsComparative => ControlProteinState != _nullState;

        public double OneMinusPThreshold
        {
            get => _oneMinusPThreshold;
            set
            {
                // Only affects comparative mode. The refresh drops comparisons whose 1-p is below
                // this value.
                _oneMinusPThreshold = value;
                NotifyPropertyChanged(() => OneMinusPThreshold);

                RefreshData();
            }
        }

        /// <summary>
        /// Colors only affect display, so unlike the filters they do not rebuild Data.
        /// </summary>
        public Color StartColor
        {
            get => _startColor;
            set
            {
                _startColor = value;
                NotifyPropertyChanged(() => StartColor);
            }
        }

        public Color MidColor
        {
            get => _midColor;
            set
            {
                _midColor = value;
                NotifyPropertyChanged(() => MidColor);
            }
        }

        public Color StopColor
        {
            get => _stopColor;
            set
            {
                _stopColor = value;
                NotifyPropertyChanged(() => StopColor);
            }
        }

        public double StartValue
        {
            get => _startValue;
            set
            {
                _startValue = value;
                NotifyPropertyChanged(() => StartValue);
                // Entering a bound by hand switches auto scaling off, so the next RefreshData
                // keeps it. MidValue does not do this.
                AutoStartStopValues = false;
            }
        }

        public double MidValue
        {
            get => _midValue;
            set
            {
                _midValue = value;
                NotifyPropertyChanged(() => MidValue);
            }
        }

        public double StopValue
        {
            get => _stopValue;
            set
            {
                _stopValue = value;
                NotifyPropertyChanged(() => StopValue);
                AutoStartStopValues = false;
            }
        }

        public bool ShowLegend
        {
            get => _showLegend;
            set
            {
                _showLegend = value;
                NotifyPropertyChanged(() => ShowLegend);
            }
        }

        public string LegendTitle
        {
            get => _legendTitle;
            set
            {
                _legendTitle = value;
                NotifyPropertyChanged(() => LegendTitle);
            }
        }

        public bool ShowSaveButton
        {
            get => _showSaveButton;
            set
            {
                _showSaveButton = value;
                NotifyPropertyChanged(() => ShowSaveButton);
            }
        }

        public bool CanSelectTargetState
        {
            get => _canSelectTargetState;
            set
            {
                _canSelectTargetState = value;
                NotifyPropertyChanged(() => CanSelectTargetState);
            }
        }

        public bool CanSelectControlState
        {
            get => _canSelectControlState;
            set
            {
                _canSelectControlState = value;
                NotifyPropertyChanged(() => CanSelectControlState);
            }
        }

        public bool CanSelectProtein
        {
            get => _canSelectProtein;
            set
            {
                _canSelectProtein = value;
                NotifyPropertyChanged(() => CanSelectProtein);
            }
        }

        public bool CanHideFlags
        {
            get => _canHideFlags;
            set
            {
                _canHideFlags = value;
                NotifyPropertyChanged(() => CanHideFlags);
            }
        }

        public bool CanChangeOneMinusP
        {
            get => _canChangeOneMinusP;
            set
            {
                _canChangeOneMinusP = value;
                NotifyPropertyChanged(() => CanChangeOneMinusP);
            }
        }

        /// <summary>
        /// All enum values, for the measurement picker.
        /// </summary>
        public Array ResultMeasurementTypes => Enum.GetValues(typeof(ResultDeuterationMeasurementType));

        public ResultDeuterationMeasurementType SelectedResultMeasurementType
        {
            get => _resultMeasurementType;
            set
            {
                _resultMeasurementType = value;
                NotifyPropertyChanged(() => SelectedResultMeasurementType);

                // The measurement type decides which value each peptide carries, which comparisons
                // count as valid and the legend text, so Data is rebuilt.
                RefreshData();
            }
        }

        public bool AutoStartStopValues
        {
            get => _autoStartStopValues;
            set
            {
                _autoStartStopValues = value;
                NotifyPropertyChanged(() => AutoStartStopValues);

                // Switching auto back on rescales to the current Data at once. Switching it off
                // leaves the bounds where they are.
                if (value)
                    SetMinMax();
            }
        }

        public Array AssessmentFlagTypes => Enum.GetValues(typeof(AssessmentFlagImpact));

        public IList<AssessmentFlagImpact> SelectedAssessmentFlagTypes
        {
            get => _selectedAssessmentFlagTypes;
            set
            {
                _selectedAssessmentFlagTypes = value;
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);
                RefreshData();
            }
        }

        public string SelectedAssessmentFlagTypeValues
        {
            get => _selectedAssessmentFlagTypeValues;
            set
            {
                // Parses comma separated enum names; for example, "Major,Critical" gives both
                // values. A part that does not parse is dropped. Null or empty text gives an empty
                // list, which turns flag hiding off in RefreshData.
                _selectedAssessmentFlagTypeValues = value;
                _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact>();

                if (!string.IsNullOrEmpty(_selectedAssessmentFlagTypeValues))
                {
                    var txtValues = _selectedAssessmentFlagTypeValues.Split(',');
                    foreach (var txtValue in txtValues)
                    {
                        if (Enum.TryParse(txtValue, out AssessmentFlagImpact flagType))
                            _selectedAssessmentFlagTypes.Add(flagType);
                    }
                }

                NotifyPropertyChanged(() => SelectedAssessmentFlagTypeValues);
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);

                RefreshData();
            }
        }

        #endregion Public Properties

        #region Private Methods

        /// <summary>
        /// Rebuilds Data from Result in four steps: collect flagged peptide ids, emit one dataset
        /// per shown state, set the legend title, then rescale. Result must be set and the target
        /// state non-null.
        /// </summary>
        private void RefreshData()
        {
            Data.Clear();
            // A deferred query over the experiment's labeling times, handed to every dataset built
            // below.
            var times = Result.Experiment.Labeling.Select(item => item.LabelingTime);

            var selectedValues = new HashSet<int>();

            // These two filters only choose which results are checked for flags. By default they
            // match the selected protein by name in every state.
            Func<RunResult, bool> runResultFilter =
                item => item.Peptide.Protein?.Name == SelectedProtein?.Name;
            Func<DeuterationResult, bool> deutResultFilter =
                item => item.Peptide.Protein?.Name == SelectedProtein?.Name;

            // When both a target and a control are chosen, flags are gathered only from those two
            // states.
            if (!_targetProteinState.Equals(_nullState) && !_controlProteinState.Equals(_nullState))
            {
                runResultFilter =
                    item => (item.Run.ProteinState.Name == TargetProteinState?.State?.Name || item.Run.ProteinState.Name == ControlProteinState?.State?.Name)
                        && item.Peptide.Protein?.Name == SelectedProtein?.Name;

                deutResultFilter =
                    item => (item.ProteinState.Name == TargetProteinState?.State?.Name || item.ProteinState.Name == ControlProteinState?.State?.Name)
                        && item.Peptide.Protein?.Name == SelectedProtein?.Name;
            }

            // A peptide id enters the set when any of its run or deuteration results carries a
            // flag of a selected impact. For example, a Critical flag on peptide 12 at one time
            // point hides peptide 12 at every time point and in every dataset.
            if (_selectedAssessmentFlagTypes.Any())
            {
                foreach (var item in Result.RunResults.Where(runResultFilter))
                {
                    if (item.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true)
                        selectedValues.Add(item.Peptide.Id);
                }

                foreach (var item in Result.DeuterationResults.Where(deutResultFilter))
                {
                    if (item.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true)
                        selectedValues.Add(item.Peptide.Id);
                }
            }

            // The control state never gets its own dataset. With no target, every other state is
            // shown; otherwise only the target is. For example, states A, B and C with control B
            // give datasets A and C, or just A when A is the target.
            foreach (var state in Result.Experiment.ProteinStates.Where(item => item.Name != ControlProteinState.State?.Name && (_targetProteinState.Equals(_nullState) || item.Name == TargetProteinState.State?.Name)))
            {
                var entityList = new List<IEngenPeptide>();

                // Without a control, each dataset holds per-state average values. The protein
                // check lets through peptides with no protein, and lets through every peptide when
                // no protein is selected.
                if (ControlProteinState.Equals(_nullState))
                {
                    foreach (var item in Result.DeuterationResults.Where(item => item.ProteinState.Name == state.Name && (item.Peptide.Protein == null || SelectedProtein == null || item.Peptide.Protein.Name == SelectedProtein.Name)))
                    {
                        // skipped if flagged
                        if (selectedValues.Contains(item.Peptide.Id))
                            continue;

                        entityList.Add(new EngenPeptide(item, SelectedResultMeasurementType));
                    }
                }
                else
                {
                    // With a control, each comparison of this state against the control is kept
                    // only if it is valid for the chosen measurement and its 1-p reaches the
                    // threshold. For example, a threshold of 0.95 keeps 0.97 and drops 0.9.
                    foreach (var item in Result.ComparisonResults
                            .Where(item => item.ProteinState1.Name == state.Name && item.ProteinState2.Name == ControlProteinState.State.Name && (item.Peptide.Protein == null || SelectedProtein == null || item.Peptide.Protein.Name == SelectedProtein.Name))
                            .Where(item => item.GetIsValid(SelectedResultMeasurementType) && item.GetOneMinusP(SelectedResultMeasurementType) >= OneMinusPThreshold))
                    {
                        // skipped if flagged
                        if (selectedValues.Contains(item.Peptide.Id))
                            continue;

                        entityList.Add(new EngenPeptide(item, SelectedResultMeasurementType));
                    }
                }

                // One dataset per shown state, named after that state.
                Data.Add(new EngenDataSet(state.Name, times, entityList));
            }

            // The delta sign marks comparative values in the legend.
            if (!_controlProteinState.Equals(_nullState))
                LegendTitle = "Δ " + GetValueTypeTitle();
            else
                LegendTitle = GetValueTypeTitle();

            SetMinMax();
        }

        private void SetMinMax()
        {
            // When no dataset has peptides the maximum is 0, so an automatic scale collapses to
            // 0..0.
            var maxValue = Data.Any() && Data.Any(item => item.Peptides.Any())
                ? Data.SelectMany(item => item.Peptides).Max(item => !_controlProteinState.Equals(_nullState) ? Math.Abs(item.Value) : item.Value)
                : 0;

            if (AutoStartStopValues)
            {
                // In comparative mode the scale is symmetric around zero using the largest delta.
                // For example, a maximum of 35 gives -35..35. Otherwise it runs from 0 to the
                // maximum. The largest absolute delta is used, so negative deltas also fit
                // the scale.
                _startValue = !_controlProteinState.Equals(_nullState) ? -maxValue : 0;
                _stopValue = maxValue;

                // The fields are written instead of calling the StartValue and StopValue setters,
                // because those setters would switch auto scaling off.
                NotifyPropertyChanged(() => StartValue);
                NotifyPropertyChanged(() => StopValue);
            }
        }

        /// <summary>
        /// Maps the measurement type to the legend text. Any value not listed falls back to the %
        /// Corrected Deuteration text.
        /// </summary>
        private string GetValueTypeTitle()
        {
            switch (SelectedResultMeasurementType)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return "% Corrected Deuteration";

                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return "Measured Deuteration";

                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return "% Corrected Rescued Deuteration";

                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return "Rescued Deuteration";

                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return "% Corrected Final Deuteration";

                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return "Rescued Final Deuteration";

                default:
                    return "% Corrected Deuteration";
            }
        }

        /// <summary>
        /// The payload is not read; the whole map is rebuilt from Result.
        /// </summary>
        private void OnPeptideDeleted(PeptidePayload obj)
        {
            RefreshData();
        }

        private void OnPeptideSelected(PeptidePayload obj)
        {
            // Does nothing for a null payload or when the peptide's protein is already selected.
            // Otherwise it switches proteins through the setter, which refreshes. A name with no
            // match yields null, which the setter ignores while proteins exist.
            if (obj == null || (obj?.Peptide?.Protein?.Name == _selectedProtein?.Name))
                return;

            SelectedProtein = Proteins.FirstOrDefault(p => p.Name == obj.Peptide?.Protein?.Name);
        }

        /// <summary>
        /// Run results feed the flag filter, so the whole map is rebuilt. The list passed in is not
        /// used.
        /// </summary>
        private void OnRunResultsUpdated(IList<RunResult> obj)
        {
            RefreshData();
        }

        /// <summary>
        /// Mirrors a control state chosen in another view. The payload's target state is not
        /// applied here.
        /// </summary>
        private void OnStateLabelingChanged(ProteinStatePayload payload)
        {
            // Before the first Result the target is null, so payloads are ignored.
            if (payload == null || _targetProteinState == null)
                return;

            // A change means either the payload has a null control while one is set, or it names a
            // control different from the current one.
            bool shouldRefreshData = false;
            if ((payload.ControlProteinState == null && _controlProteinState != _nullState) ||
                (payload.ControlProteinState != null && payload.ControlProteinState.Name != _controlProteinState?.State?.Name))
            {
                // If no wrapper has that control name, this falls back to the null state.
                _controlProteinState = payload.ControlProteinState != null
                    ? ProteinStates.FirstOrDefault(p => p.State?.Name == payload.ControlProteinState.Name) ?? _nullState
                    : _nullState;

                // The field was set directly rather than through ControlProteinState, so nothing
                // is republished and views do not bounce the event back and forth.
                NotifyPropertyChanged(() => ControlProteinState);
                NotifyPropertyChanged(() => IsComparative);

                shouldRefreshData = true;
            }

            if (shouldRefreshData)
                RefreshData();
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// Wraps a protein state for the pickers. A null State marks the none entry, which is shown
        /// as empty text.
        /// </summary>
        public class ProteinStateViewModel : ViewModelBase
        {
            public ProteinStateViewModel(ProteinState state)
            {
                State = state;
            }

            public ProteinState State { get; }

            public bool IsNone => State == null;

            public override string ToString()
            {
                return IsNone ? string.Empty : State.ToString();
            }
        }

        /// <summary>
        /// Null when the parameterless constructor is used, so every use goes through a
        /// null-conditional call.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        private Result _result;

        private Protein _selectedProtein;
        private IList<Protein> _proteins;

        /// <summary>
        /// The control starts as the none wrapper. The target stays null until Result is first set.
        /// </summary>
        private ProteinStateViewModel _targetProteinState;
        private ProteinStateViewModel _controlProteinState;
        private IList<ProteinStateViewModel> _proteinStates;

        private Color _startColor;
        private Color _midColor;
        private Color _stopColor;

        private double _startValue;
        private double _midValue;
        private double _stopValue;
        private bool _autoStartStopValues;

        private bool _showLegend;
        private string _legendTitle;

        private bool _showSaveButton;
        private bool _canSelectTargetState;
        private bool _canSelectControlState;
        private bool _canSelectProtein;
        private bool _canHideFlags;
        private bool _canChangeOneMinusP;

        /// <summary>
        /// The list and text forms of the flag filter. RefreshData reads only the list.
        /// </summary>
        private IList<AssessmentFlagImpact> _selectedAssessmentFlagTypes;
        private string _selectedAssessmentFlagTypeValues;

        private double _oneMinusPThreshold;

        private ResultDeuterationMeasurementType _resultMeasurementType;
        #endregion Private Fields

        /// <summary>
        /// One peptide cell of the map, holding its residue range, labeling time and value.
        /// </summary>
        internal class EngenPeptide : IEngenPeptide
        {
            /// <summary>
            /// Per-state value: the result's average for the chosen measurement.
            /// </summary>
            public EngenPeptide(DeuterationResult result, ResultDeuterationMeasurementType type)
            {
                AminoAcidStart = result.Peptide.AminoAcidStart;
                AminoAcidStop = result.Peptide.AminoAcidStop;
                Time = result.Labeling.LabelingTime;
                Value = result.GetAverageValue(type);
            }

            /// <summary>
            /// Comparative value: the comparison's delta for the chosen measurement.
            /// </summary>
            public EngenPeptide(TwoStateDeuterationComparisonResult result, ResultDeuterationMeasurementType type)
            {
                AminoAcidStart = result.Peptide.AminoAcidStart;
                AminoAcidStop = result.Peptide.AminoAcidStop;
                Time = result.Labeling.LabelingTime;
                Value = result.GetDeltaValue(type);
            }

            public int AminoAcidStart { get; }

            public int AminoAcidStop { get; }

            public double Time { get; }

            public double Value { get; }
        }
    }
}
