/*
 * Holds the state behind a statistics view that compares deuteration between a target and a
 * control protein state. Selection properties (protein, two states, labeling, measurement type,
 * flag filter, display settings) each call UpdateResults when set. UpdateResults drops peptides
 * whose run or deuteration results carry a chosen assessment-flag impact, keeps valid comparison
 * results for the target/control pair, and computes a standard deviation of the non-significant
 * deltas. Prism events bring in a new Result, peptide selection and deletion, updated run results,
 * and state choices made elsewhere. The state setters publish the same state event so other views
 * follow the choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Media;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Results.Views {
    /// <summary>
    /// Exported through MEF; the constructor marked ImportingConstructor is the one the container
    /// uses, and it chains to the parameterless constructor so the lists exist before any event can
    /// arrive.
    /// </summary>
    [Export]
    public class StatisticsViewModel : ViewModelBase {
        private readonly IEventAggregator _eventAggregator;
        private Protein _selectedProtein;
        private IList<Protein> _proteins;

        /// <summary>
        /// Target and control are matched by Name throughout, not by reference, so selections can
        /// be carried over to the state objects of a newly loaded Result.
        /// </summary>
        private ProteinState _targetState;
        private ProteinState _controlState;
        private IList<ProteinState> _proteinStates;

        private Labeling _labeling;
        private IList<Labeling> _labelings;

        /// <summary>
        /// The selected row is re-found after every recompute by the stored peptide id below,
        /// because UpdateResults replaces the list and its items.
        /// </summary>
        private TwoStateDeuterationComparisonResult _selectedTTestResult;
        private int _selectedTTestResultPeptideId;
        private IList<TwoStateDeuterationComparisonResult> _ttestResults;

        private ResultDeuterationMeasurementType _resultMeasurementType;

        private bool _drawWoodsErrorBarsSignificant = true;
        private bool _drawWoodsErrorBarsInsignificant;

        /// <summary>
        /// Alpha 200 of 255 makes the three category colors slightly translucent, so overlapping
        /// marks stay visible.
        /// </summary>
        private Color _positiveColor = Color.FromArgb(200, Colors.IndianRed.R, Colors.IndianRed.G, Colors.IndianRed.B);
        private Color _notRelevantColor = Color.FromArgb(200, Colors.Gray.R, Colors.Gray.G, Colors.Gray.B);
        private Color _negativeColor = Color.FromArgb(200, Colors.RoyalBlue.R, Colors.RoyalBlue.G, Colors.RoyalBlue.B);
        private double _woodsLineThickness = 8;
        private double _oneMinusPPointSize = 10;
        private double _standardDeviation;
        private double _oneMinusPThreshold = 0.95;
        private double _numSDThreshold = 2;

        private IList<AssessmentFlagImpact> _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact> {AssessmentFlagImpact.Major, AssessmentFlagImpact.Critical};
        private string _selectedAssessmentFlagTypeValues = "Major,Critical";

        [ImportingConstructor]
        public StatisticsViewModel(IEventAggregator eventAggregator)
            : this() {
            _eventAggregator = eventAggregator;
            // The filter runs at publish time and skips a Result that is already shown. SetResult
            // also returns early on the same reference.
            _eventAggregator?.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, result => result != Result);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted, ThreadOption.UIThread);
            _eventAggregator?.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
            // This instance also receives the state events it publishes itself.
            // OnStateLabelingChanged compares names, so its own choice matches the current state
            // and triggers no second recompute.
            _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Subscribe(OnStateLabelingChanged, ThreadOption.UIThread);
        }

        public StatisticsViewModel() {
            _proteins = new List<Protein>();
            _proteinStates = new List<ProteinState>();
            _labelings = new List<Labeling>();
            _ttestResults = new List<TwoStateDeuterationComparisonResult>();
            _resultMeasurementType = ResultDeuterationMeasurementType.MeasuredDeuteration;
        }

        public Result Result { get; private set; }

        public Protein SelectedProtein {
            get { return _selectedProtein; }
            set {
                // A null selection is ignored while the experiment has proteins. With no proteins,
                // null is stored and UpdateResults then applies no protein filter. There is no
                // equality check, so re-setting the same protein still recomputes.
                if ((value == null) && Result.Experiment.Proteins.Any()) {
                    return;
                }
                _selectedProtein = value;
                NotifyPropertyChanged(() => SelectedProtein);
                UpdateResults();
            }
        }

        public IList<Protein> Proteins {
            get { return _proteins; }
            set {
                _proteins = value;
                NotifyPropertyChanged(() => Proteins);
            }
        }

        public ProteinState TargetProteinState {
            get { return _targetState; }
            set {
                // Null and the current value are both ignored, so a repeated set neither
                // republishes the event nor recomputes.
                if ((value == null) || (value == _targetState)) {
                    return;
                }
                _targetState = value;
                NotifyPropertyChanged(() => TargetProteinState);
                // The payload carries both states, the unchanged control included, so subscribers
                // can sync the whole pair from one event.
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload {TargetProteinState = _targetState, ControlProteinState = _controlState});
                UpdateResults();
            }
        }

        public ProteinState ControlProteinState {
            get { return _controlState; }
            set {
                if ((value == null) || (value == _controlState)) {
                    return;
                }
                _controlState = value;
                NotifyPropertyChanged(() => ControlProteinState);
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload {TargetProteinState = _targetState, ControlProteinState = _controlState});
                UpdateResults();
            }
        }

        public IList<ProteinState> ProteinStates {
            get { return _proteinStates; }
            set {
                _proteinStates = value;
                NotifyPropertyChanged(() => ProteinStates);
            }
        }

        public Labeling Labeling {
            get { return _labeling; }
            set {
                // A null labeling is ignored because UpdateResults needs a labeling and would
                // otherwise clear TTestResults.
                if (value == null) {
                    return;
                }
                _labeling = value;
                NotifyPropertyChanged(() => Labeling);
                UpdateResults();
            }
        }

        public IList<Labeling> Labelings {
            get { return _labelings; }
            set {
                _labelings = value;
                NotifyPropertyChanged(() => Labelings);
            }
        }

        public TwoStateDeuterationComparisonResult SelectedTTestResult {
            get { return _selectedTTestResult; }
            set {
                _selectedTTestResult = value;
                NotifyPropertyChanged(() => SelectedTTestResult);
            }
        }

        public int SelectedTTestResultPeptideId {
            get { return _selectedTTestResultPeptideId; }
            set {
                _selectedTTestResultPeptideId = value;
                NotifyPropertyChanged(() => SelectedTTestResultPeptideId);
            }
        }

        public IList<TwoStateDeuterationComparisonResult> TTestResults {
            get { return _ttestResults; }
            set {
                _ttestResults = value;
                NotifyPropertyChanged(() => TTestResults);
            }
        }

        public Color PositiveColor {
            get { return _positiveColor; }
            set {
                _positiveColor = value;
                NotifyPropertyChanged(() => PositiveColor);
                // The color setters recompute only so that the result list is replaced and bound
                // plots redraw with the new color.
                UpdateResults();
            }
        }

        public Color NotRelevantColor {
            get { return _notRelevantColor; }
            set {
                _notRelevantColor = value;
                NotifyPropertyChanged(() => NotRelevantColor);
                UpdateResults();
            }
        }

        public Color NegativeColor {
            get { return _negativeColor; }
            set {
                _negativeColor = value;
                NotifyPropertyChanged(() => NegativeColor);
                UpdateResults();
            }
        }

        /// <summary>
        /// Derived from the base thickness, e.g. 8 gives 4. The WoodsLineThickness setter raises
        /// change notices for both values, since this one has no setter of its own.
        /// </summary>
        public double WoodsSelectedLineThickness => WoodsLineThickness/2;

        public double WoodsLineThickness {
            get { return _woodsLineThickness; }
            set {
                _woodsLineThickness = value;
                NotifyPropertyChanged(() => WoodsLineThickness);
                NotifyPropertyChanged(() => WoodsSelectedLineThickness);
                UpdateResults();
            }
        }

        /// <summary>
        /// Half of the base size, e.g. the default 10 gives 5. It is notified together with
        /// OneMinusPPointSize.
        /// </summary>
        public double OneMinusPSelectedPointSize => OneMinusPPointSize/2;

        public double OneMinusPPointSize {
            get { return _oneMinusPPointSize; }
            set {
                _oneMinusPPointSize = value;
                NotifyPropertyChanged(() => OneMinusPPointSize);
                NotifyPropertyChanged(() => OneMinusPSelectedPointSize);
                UpdateResults();
            }
        }

        /// <summary>
        /// Results whose 1−p is below this value count as not significant and feed
        /// StandardDeviation. With 0.95, a result at 0.5 is used and one at 0.99 is left out.
        /// </summary>
        public double OneMinusPThreshold {
            get { return _oneMinusPThreshold; }
            set {
                _oneMinusPThreshold = value;
                NotifyPropertyChanged(() => OneMinusPThreshold);
                UpdateResults();
            }
        }

        public double NumSDThreshold {
            get { return _numSDThreshold; }
            set {
                _numSDThreshold = value;
                NotifyPropertyChanged(() => NumSDThreshold);
                UpdateResults();
            }
        }

        /// <summary>
        /// The setter is private because the value is only computed in UpdateResults.
        /// </summary>
        public double StandardDeviation {
            get { return _standardDeviation; }
            private set {
                _standardDeviation = value;
                NotifyPropertyChanged(() => StandardDeviation);
            }
        }

        /// <summary>
        /// Every value of the enum, for binding a picker.
        /// </summary>
        public Array ResultMeasurementTypes => Enum.GetValues(typeof (ResultDeuterationMeasurementType));

        public ResultDeuterationMeasurementType SelectedResultMeasurementType {
            get { return _resultMeasurementType; }
            set {
                _resultMeasurementType = value;
                NotifyPropertyChanged(() => SelectedResultMeasurementType);
                UpdateResults();
            }
        }

        public Array AssessmentFlagTypes => Enum.GetValues(typeof (AssessmentFlagImpact));

        public IList<AssessmentFlagImpact> SelectedAssessmentFlagTypes {
            get { return _selectedAssessmentFlagTypes; }
            set {
                _selectedAssessmentFlagTypes = value;
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);
                UpdateResults();
            }
        }

        public string SelectedAssessmentFlagTypeValues {
            get { return _selectedAssessmentFlagTypeValues; }
            set {
                _selectedAssessmentFlagTypeValues = value;
                // The list is rebuilt from the text. "Major,Critical" gives [Major, Critical], and
                // tokens that fail to parse are dropped. An empty or null string leaves the list
                // empty, which turns flag filtering off in UpdateResults.
                _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact>();
                if (!string.IsNullOrEmpty(_selectedAssessmentFlagTypeValues)) {
                    string[] types = _selectedAssessmentFlagTypeValues.Split(',');
                    foreach (string type in types) {
                        AssessmentFlagImpact impact;
                        if (Enum.TryParse(type, out impact)) {
                            _selectedAssessmentFlagTypes.Add(impact);
                        }
                    }
                }
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypeValues);
                // Both properties are notified because the list backing field was replaced
                // directly rather than through its setter.
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);
                UpdateResults();
            }
        }

        public bool DrawWoodsErrorBarsSignificant {
            get { return _drawWoodsErrorBarsSignificant; }
            set {
                _drawWoodsErrorBarsSignificant = value;
                NotifyPropertyChanged(() => DrawWoodsErrorBarsSignificant);
                UpdateResults();
            }
        }

        public bool DrawWoodsErrorBarsInsignificant {
            get { return _drawWoodsErrorBarsInsignificant; }
            set {
                _drawWoodsErrorBarsInsignificant = value;
                NotifyPropertyChanged(() => DrawWoodsErrorBarsInsignificant);
                UpdateResults();
            }
        }

        /// <summary>
        /// Detaches the view-result, peptide-selected and peptide-deleted handlers.
        /// </summary>
        public void Unsubscribe() {
            _eventAggregator?.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Unsubscribe(OnPeptideSelected);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Unsubscribe(OnPeptideDeleted);
        }

        public void SetResult(Result result) {
            // The reference comparison makes re-delivery of the displayed Result a no-op.
            if (Result == result) {
                return;
            }
            Result = result;
            if (Result == null) {
                // Backing fields are cleared directly, so no change notifications, state event or
                // recompute follow a null Result.
                _controlState = null;
                _targetState = null;
                _labeling = null;
                _ttestResults = null;
                return;
            }

            Proteins = Result.Experiment.Proteins.ToList();
            ProteinStates = Result.Experiment.ProteinStates.ToList();
            // Ordered by labeling time, then percent, so the fallbacks that take the first entry
            // pick the earliest labeling.
            Labelings = Result.Experiment.Labeling.OrderBy(item => item.LabelingTime).ThenBy(item => item.LabelingPercent).ToList();

            // Earlier selections are restored by matching Name in the new experiment's lists, so a
            // choice survives switching results. Otherwise the first entry is used, or null if the
            // list is empty.
            var newSelectedProtein = Proteins.FirstOrDefault(p => p?.Name == _selectedProtein?.Name);
            _selectedProtein = newSelectedProtein ?? Proteins.FirstOrDefault();
            var newSelectedLabeling = Labelings.FirstOrDefault(l => l?.Name == _labeling?.Name);
            _labeling = newSelectedLabeling ?? Labelings.FirstOrDefault();

            var newSelectedTargetProteinState = ProteinStates.FirstOrDefault(s => s?.Name == _targetState?.Name);
            _targetState = newSelectedTargetProteinState ?? ProteinStates.FirstOrDefault();
            var newSelectedControlProteinState = ProteinStates.FirstOrDefault(s => s?.Name == _controlState?.Name);
            _controlState = newSelectedControlProteinState ?? ProteinStates.FirstOrDefault();

            // If either state was not found by name, both are reset to the first two states so the
            // pair is never left as one state against itself. For example, with states [A, B, C]
            // and a previous target X that no longer exists, the target becomes A and the control
            // becomes B, even if the old control was still found.
            if ((newSelectedTargetProteinState == null) || (newSelectedControlProteinState == null)) {
                if (_proteinStates.Count >= 2) {
                    _targetState = _proteinStates[0];
                    _controlState = _proteinStates[1];
                }
            }
            if (newSelectedLabeling == null) {
                // The fallback takes the first entry with nonzero labeling time in the sorted
                // order, e.g. times 0, 10, 60 give 10. If every time is zero, the first labeling
                // from above is kept.
                if (_labelings.Any(item => item.LabelingTime != 0)) {
                    _labeling = Labelings.First(item => item.LabelingTime != 0);
                }
            }

            // Selections were written to backing fields so that no setter published or recomputed
            // on the way. The notices and a single recompute happen here, once everything is
            // consistent.
            NotifyPropertyChanged(() => TargetProteinState);
            NotifyPropertyChanged(() => ControlProteinState);
            NotifyPropertyChanged(() => SelectedProtein);
            NotifyPropertyChanged(() => Labeling);

            UpdateResults();
        }

        private void OnViewResult(Result result) {
            SetResult(result);
        }

        private void OnPeptideSelected(PeptidePayload payload) {
            // A null payload clears the highlighted row but keeps the stored peptide id.
            if (payload == null) {
                SelectedTTestResult = null;
                return;
            }

            // The id is stored first so that UpdateResults can pick the same peptide again after
            // it rebuilds the list.
            SelectedTTestResultPeptideId = payload.Peptide.Id;
            if (TTestResults != null) {
                SelectedTTestResult = TTestResults.FirstOrDefault(item => item.Peptide.Id == SelectedTTestResultPeptideId);
            }
        }

        private void OnPeptideDeleted(PeptidePayload payload) {
            UpdateResults();
        }

        private void OnResultsUpdated(IList<RunResult> runResults) {
            // A null or empty update is ignored, so the list is not rebuilt for nothing.
            if ((runResults == null) || (runResults.Count == 0)) {
                return;
            }
            UpdateResults();
        }

        private void OnStateLabelingChanged(ProteinStatePayload payload) {
            // States are resolved in this instance's own ProteinStates by name, so the stored
            // references belong to the current Result. A name not found there is ignored.
            if ((payload == null) || (_targetState == null)) {
                return;
            }
            bool resetNeeded = false;
            if ((payload.TargetProteinState != null) && (payload.TargetProteinState.Name != _targetState.Name)) {
                ProteinState targetProteinState = ProteinStates.FirstOrDefault(p => p.Name == payload.TargetProteinState.Name);
                if (targetProteinState != null) {
                    // Fields are set directly rather than through the setters, so this handler
                    // does not publish the event again, and one recompute covers a change to both
                    // states.
                    _targetState = targetProteinState;
                    NotifyPropertyChanged(() => TargetProteinState);
                    resetNeeded = true;
                }
            }
            if ((payload.ControlProteinState != null) && (payload.ControlProteinState.Name != _controlState.Name)) {
                ProteinState controlProteinState = ProteinStates.FirstOrDefault(p => p.Name == payload.ControlProteinState.Name);
                if (controlProteinState != null) {
                    _controlState = controlProteinState;
                    NotifyPropertyChanged(() => ControlProteinState);
                    resetNeeded = true;
                }
            }
            if (resetNeeded) {
                UpdateResults();
            }
        }

        private void UpdateResults() {
            // Without a complete selection the list becomes null, not empty, and the early return
            // leaves StandardDeviation at its previous value.
            if ((Result == null) || (ControlProteinState == null) || (TargetProteinState == null) || (Labeling == null)) {
                TTestResults = null;
                return;
            }
            var flaggedPeptideIds = new HashSet<int>();
            // An empty flag set skips the scan, so no peptide is excluded.
            if (_selectedAssessmentFlagTypes.Any()) {
                // Run results count when they belong to either compared state, the current
                // labeling and the selected protein. Protein names are compared null-safely, so
                // with no protein selected only peptides whose protein or protein name is null
                // match.
                List<RunResult> flaggedRunResults = Result.RunResults.Where(
                    item => (item.Run.ProteinState.Name == TargetProteinState.Name) || (item.Run.ProteinState.Name == ControlProteinState.Name)).Where(
                    item => item.Run.Labeling.Name == Labeling.Name).Where(
                    item => item.Peptide.Protein?.Name == SelectedProtein?.Name).ToList();

                foreach (RunResult runResult in flaggedRunResults) {
                    // A peptide is flagged if any of its flags has a selected impact. Null flag
                    // lists count as unflagged through the == true comparison.
                    if (runResult.AssessmentFlags?.Any(
                        flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true) {
                        flaggedPeptideIds.Add(runResult.Peptide.Id);
                    }
                }

                // Deuteration results are scanned with the same filters, and their flagged ids are
                // added to the same set, so a flag from either source excludes the peptide.
                List<DeuterationResult> flaggedDPs = Result.DeuterationResults.Where(
                    item => (item.ProteinState.Name == TargetProteinState.Name) || (item.ProteinState.Name == ControlProteinState.Name)).Where(
                    item => item.Labeling.Name == Labeling.Name).Where(
                    item => item.Peptide.Protein?.Name == SelectedProtein?.Name).ToList();

                foreach (DeuterationResult deuteriumPeptide in flaggedDPs) {
                    if (deuteriumPeptide.AssessmentFlags?.Any(
                        flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true) {
                        flaggedPeptideIds.Add(deuteriumPeptide.Peptide.Id);
                    }
                }
            }

            // The state order is significant: ProteinState1 must be the target and ProteinState2
            // the control, so a result stored for the reversed pair is not shown. Flagged ids are
            // excluded from every comparison result with that peptide id.
            var ttestResults = Result.ComparisonResults.Where(
                        item => !flaggedPeptideIds.Contains(item.Peptide.Id) && 
                        item.GetIsValid(SelectedResultMeasurementType) && 
                        (item.ProteinState1.Name == TargetProteinState.Name) && 
                        (item.ProteinState2.Name == ControlProteinState.Name)).ToList();

            // Computed before the labeling and protein filters, so it covers all labelings and
            // proteins of the state pair. Only non-significant results (1−p below
            // OneMinusPThreshold) with a non-NaN delta are included.
            StandardDeviation = MathUtility.GetStandardDeviation(ttestResults.Where(item => item.GetOneMinusP(SelectedResultMeasurementType) < OneMinusPThreshold).Select(item => item.GetDeltaValue(SelectedResultMeasurementType)).Where(val => !double.IsNaN(val)));
            // A null SelectedProtein disables the protein filter here, so all proteins of the
            // chosen labeling are listed.
            TTestResults = ttestResults.Where(item => item.Labeling.Name == Labeling.Name).Where(item => (SelectedProtein == null) || (item.Peptide.Protein?.Name == SelectedProtein.Name)).ToList();
            // Reselects the stored peptide in the new list, or clears the selection if that
            // peptide is no longer present.
            SelectedTTestResult = TTestResults.FirstOrDefault(item => item.Peptide.Id == SelectedTTestResultPeptideId);
        }
    }
}
