/*
 * Builds a coverage map of one protein's sequence from a loaded result. It turns the result's
 * deuteration results, or comparison results when a control state is chosen, into per-peptide
 * fragments with values. It also sets a colour-scale range, writes a multi-line title of coverage
 * statistics, and can write a PyMOL colouring script. SetResult, called directly or from a
 * ViewResultEvent, loads proteins, labelings and states, restores earlier selections by name, and
 * renders once; most selection setters and event handlers render again. Target and control state
 * choices are published on ProteinStateSelectedEvent and taken back from it. The static sentinels
 * _nullState and _nullLabeling stand for "no control state" and "all labelings".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using HXApp.Core;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using Ookii.Dialogs.Wpf;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.UI.Controls;
using ObriRia.UI.Controls.Helpers;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public partial class SequenceCoverageViewModel : ViewModelBase
    {
        /// <summary>
        /// Sentinel wrapping a null state and meaning "no control state". IsComparative and
        /// SetMinMax test against this exact instance, and it is the first entry of
        /// ControlProteinStates.
        /// </summary>
        private static readonly ProteinStateViewModel _nullState = new ProteinStateViewModel(null);
        /// <summary>
        /// Sentinel meaning "all labelings". Every filter in RenderSequenceCoverage skips the
        /// labeling-name test when SelectedLabeling is this instance, and its ToString gives "all"
        /// for the title.
        /// </summary>
        private static readonly LabelingViewModel _nullLabeling = new LabelingViewModel(null);

        private readonly IEventAggregator _eventAggregator;
        private string _sequence;
        private IList<ISequenceFragment> _fragments;
        private int _fragmentBarHeight;
        private Color _startColor;
        private Color _midColor;
        private Color _stopColor;
        private double _startValue;
        private double _midValue;
        private double _stopValue;
        private bool _autoStartStopValues;
        private bool _highlightEmptySequence;
        private bool _equalSpacing;
        private bool _showTitle;
        private string _title;
        private bool _showLegend;
        private bool _showSaveButton;
        private string _legendTitle;
        private Protein _selectedProtein;
        private Peptide _selectedPeptide;
        private ProteinStateViewModel _targetProteinState;
        private ProteinStateViewModel _controlProteinState;
        private LabelingViewModel _selectedLabeling;
        private IList<Protein> _proteins;
        private IList<ProteinStateViewModel> _proteinStates;
        private IList<LabelingViewModel> _labelings;
        private bool _canSelectTargetState;
        private bool _canSelectControlState;
        private bool _canSelectLabeling;
        private bool _canSelectProtein;
        private bool _canHideFlags;
        private bool _canChangeOneMinusP;
        private bool _includeMS2Redundancy;
        private ResultDeuterationMeasurementType _resultMeasurementType;
        /// <summary>
        /// The list is what RenderSequenceCoverage filters on. The string setter rebuilds it, but
        /// the list setter leaves the string as it was.
        /// </summary>
        private IList<AssessmentFlagImpact> _selectedAssessmentFlagTypes;
        private string _selectedAssessmentFlagTypeValues;
        /// <summary>
        /// Comparison results whose GetOneMinusP is not at least this value are dropped. It only
        /// affects the comparative branch of RenderSequenceCoverage.
        /// </summary>
        private double _oneMinusPThreshold;


        /// <summary>
        /// Chains to the parameterless constructor for defaults and commands, then subscribes every
        /// handler on the UI thread. Without an aggregator, no events are received or published.
        /// </summary>
        [ImportingConstructor]
        public SequenceCoverageViewModel(
            IEventAggregator eventAggregator) : this()
        {
            _eventAggregator = eventAggregator;
            // The filter drops events that carry the result already shown, so sending it again
            // does not rebuild the lists. Passing false keeps only a weak reference to this
            // subscriber.
            _eventAggregator?.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, result => result != Result);
            _eventAggregator?.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted, ThreadOption.UIThread);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected, ThreadOption.UIThread);
            _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Subscribe(OnStateLabelingChanged, ThreadOption.UIThread);

        }

        /// <summary>
        /// Defaults: a 0 to 100 scale coloured RoyalBlue, LightGray and Firebrick, with automatic
        /// scaling on, so the first render replaces start and stop through SetMinMax. Peptides with
        /// Major or Critical flags are hidden.
        /// </summary>
        public SequenceCoverageViewModel()
        {
            _showTitle = true;
            _startValue = 0.0;
            _midValue = 0.0;
            _stopValue = 100.0;
            _showTitle = true;
            _showLegend = true;
            _showSaveButton = true;
            _fragmentBarHeight = 16;
            _autoStartStopValues = true;
            _highlightEmptySequence = true;
            _startColor = Colors.RoyalBlue;
            _midColor = Colors.LightGray;
            _stopColor = Colors.Firebrick;
            _canSelectControlState = true;
            _canSelectTargetState = true;
            _canSelectProtein = true;
            _canSelectLabeling = true;
            _canHideFlags = true;
            _canChangeOneMinusP = true;
            _includeMS2Redundancy = false;
            _resultMeasurementType = ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration;
            _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact> { AssessmentFlagImpact.Major, AssessmentFlagImpact.Critical};
            // Must list the same impacts as _selectedAssessmentFlagTypes, because the constructor
            // sets both fields directly and neither is derived from the other here.
            _selectedAssessmentFlagTypeValues = "Major,Critical";
            _oneMinusPThreshold = 0.0;

            _proteins = new List<Protein>();
            _proteinStates = new List<ProteinStateViewModel>();
            _labelings = new List<LabelingViewModel>();
            ExportPymol = new Microsoft.Practices.Prism.Commands.DelegateCommand(OnExportPymol);
            ExportChimera = new Microsoft.Practices.Prism.Commands.DelegateCommand(OnExportChimera);
        }

        public Microsoft.Practices.Prism.Commands.DelegateCommand ExportPymol { get; set; }
        public Microsoft.Practices.Prism.Commands.DelegateCommand ExportChimera { get; set; }

        public Result Result { get; private set; }

        public IList<Protein> Proteins
        {
            get { return _proteins; }
            set
            {
                _proteins = value;
                NotifyPropertyChanged(() => Proteins);
            }
        }

        public IList<ProteinStateViewModel> ProteinStates
        {
            get { return _proteinStates; }
            set
            {
                _proteinStates = value;
                NotifyPropertyChanged(() => ProteinStates);
                NotifyPropertyChanged(() => ControlProteinStates);
            }
        }

        public IList<ProteinStateViewModel> ControlProteinStates
        {
            // Builds a new list on each read, with _nullState first. That puts the "no control"
            // choice at the top and makes it the FirstOrDefault fallback in SetResult.
            get { return new [] { _nullState }.Union(ProteinStates).ToList(); }
        }

        public IList<LabelingViewModel> Labelings
        {
            get { return _labelings; }
            set
            {
                _labelings = value;
                NotifyPropertyChanged(() => Labelings);
            }
        }

        public Protein SelectedProtein
        {
            get { return _selectedProtein; }
            set
            {
                // A null from the binding is ignored, so the previous protein stays selected and
                // no render starts without a protein.
                if (value == null) return;
                _selectedProtein = value;
                NotifyPropertyChanged(() => SelectedProtein);
                RenderSequenceCoverage();
            }
        }

        public Peptide SelectedPeptide
        {
            get { return _selectedPeptide; }
            set
            {
                // Null is accepted here and simply means no fragment is rendered as selected.
                _selectedPeptide = value;
                NotifyPropertyChanged(() => SelectedPeptide);
                RenderSequenceCoverage();
            }
        }

        public ProteinStateViewModel TargetProteinState
        {
            get { return _targetProteinState; }
            set
            {
                // The identity guard stops a re-publish when the same item is chosen again. When
                // this instance gets its own event back, OnStateLabelingChanged finds matching
                // names and does not render again.
                if (value == null || value == _targetProteinState) return;
                _targetProteinState = value;
                NotifyPropertyChanged(() => TargetProteinState);
                // The control entry carries a null State when _nullState is chosen, which
                // receivers read as "no control".
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState.State,
                    ControlProteinState = _controlProteinState.State
                });
                RenderSequenceCoverage();
            }
        }

        public ProteinStateViewModel ControlProteinState
        {
            get { return _controlProteinState; }
            set
            {
                if (value == null || value == _controlProteinState) return;
                _controlProteinState = value;
                NotifyPropertyChanged(() => ControlProteinState);
                // IsComparative depends only on this field, so the binding is told that it has
                // changed too.
                NotifyPropertyChanged(() => IsComparative);
                _eventAggregator?.GetEvent<ProteinStateSelectedEvent>().Publish(new ProteinStatePayload
                {
                    TargetProteinState = _targetProteinState.State,
                    ControlProteinState = _controlProteinState.State
                });
                RenderSequenceCoverage();
            }
        }

        public bool IsComparative
        {
            // Reference comparison with the sentinel: any real state chosen as control switches
            // rendering to comparison results.
            get { return _controlProteinState != _nullState; }
        }

        public double OneMinusPThreshold
        {
            get { return _oneMinusPThreshold; }
            set
            {
                _oneMinusPThreshold = value;
                NotifyPropertyChanged(() => OneMinusPThreshold);
                RenderSequenceCoverage();
            }
        }

        public LabelingViewModel SelectedLabeling
        {
            get { return _selectedLabeling; }
            set
            {
                // A null selection is ignored for the same reason as in SelectedProtein.
                if (value == null) return;
                _selectedLabeling = value;
                NotifyPropertyChanged(() => SelectedLabeling);
                RenderSequenceCoverage();
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                NotifyPropertyChanged(() => Title);
            }
        }

        public string LegendTitle
        {
            get { return _legendTitle; }
            set
            {
                _legendTitle = value;
                NotifyPropertyChanged(() => LegendTitle);
            }
        }

        public string Sequence
        {
            get { return _sequence; }
            set
            {
                _sequence = value;
                NotifyPropertyChanged(() => Sequence);
            }
        }

        public IList<ISequenceFragment> Fragments
        {
            get { return _fragments; }
            set
            {
                _fragments = value;
                NotifyPropertyChanged(() => Fragments);
            }
        }

        public Color StartColor
        {
            get { return _startColor; }
            set
            {
                _startColor = value;
                NotifyPropertyChanged(() => StartColor);
            }
        }

        public Color MidColor
        {
            get { return _midColor; }
            set
            {
                _midColor = value;
                NotifyPropertyChanged(() => MidColor);
            }
        }

        public Color StopColor
        {
            get { return _stopColor; }
            set
            {
                _stopColor = value;
                NotifyPropertyChanged(() => StopColor);
            }
        }

        public double StartValue
        {
            get { return _startValue; }
            set
            {
                _startValue = value;
                NotifyPropertyChanged(() => StartValue);
                // Setting a bound by hand turns automatic scaling off, so the next render keeps
                // this value. SetMinMax writes the fields directly, so automatic scaling does not
                // switch itself off.
                AutoStartStopValues = false;
            }
        }

        public double MidValue
        {
            get { return _midValue; }
            set
            {
                // Unlike the start and stop values, the midpoint leaves automatic scaling on, and
                // SetMinMax never changes it.
                _midValue = value;
                NotifyPropertyChanged(() => MidValue);
            }
        }

        public double StopValue
        {
            get { return _stopValue; }
            set
            {
                _stopValue = value;
                NotifyPropertyChanged(() => StopValue);
                // Same reasoning as for StartValue.
                AutoStartStopValues = false;
            }
        }

        public bool ShowTitle
        {
            get { return _showTitle; }
            set
            {
                _showTitle = value;
                NotifyPropertyChanged(() => ShowTitle);
            }
        }

        public bool ShowLegend
        {
            get { return _showLegend; }
            set
            {
                _showLegend = value;
                NotifyPropertyChanged(() => ShowLegend);
            }
        }

        public bool ShowSaveButton
        {
            get { return _showSaveButton; }
            set
            {
                _showSaveButton = value;
                NotifyPropertyChanged(() => ShowSaveButton);
            }
        }

        public bool EqualSpacing
        {
            get { return _equalSpacing; }
            set
            {
                _equalSpacing = value;
                NotifyPropertyChanged(() => EqualSpacing);
            }
        }

        public int FragmentBarHeight
        {
            get { return _fragmentBarHeight; }
            set
            {
                _fragmentBarHeight = value;
                NotifyPropertyChanged(() => FragmentBarHeight);
            }
        }

        public bool CanSelectTargetState
        {
            get { return _canSelectTargetState; }
            set
            {
                _canSelectTargetState = value;
                NotifyPropertyChanged(() => CanSelectTargetState);
            }
        }

        public bool CanSelectControlState
        {
            get { return _canSelectControlState; }
            set
            {
                _canSelectControlState = value;
                NotifyPropertyChanged(() => CanSelectControlState);
            }
        }

        public bool CanSelectLabeling
        {
            get { return _canSelectLabeling; }
            set
            {
                _canSelectLabeling = value;
                NotifyPropertyChanged(() => CanSelectLabeling);
            }
        }

        public bool CanSelectProtein
        {
            get { return _canSelectProtein; }
            set
            {
                _canSelectProtein = value;
                NotifyPropertyChanged(() => CanSelectProtein);
            }
        }

        public bool CanHideFlags
        {
            get { return _canHideFlags; }
            set
            {
                _canHideFlags = value;
                NotifyPropertyChanged(() => CanHideFlags);
            }
        }

        public bool CanChangeOneMinusP
        {
            get { return _canChangeOneMinusP; }
            set
            {
                _canChangeOneMinusP = value;
                NotifyPropertyChanged(() => CanChangeOneMinusP);
            }
        }

        /// <summary>
        /// Every value of the measurement enum, as choices for the view.
        /// </summary>
        public Array ResultMeasurementTypes => Enum.GetValues(typeof(ResultDeuterationMeasurementType));

        public ResultDeuterationMeasurementType SelectedResultMeasurementType
        {
            get { return _resultMeasurementType; }
            set
            {
                _resultMeasurementType = value;
                NotifyPropertyChanged(() => SelectedResultMeasurementType);
                RenderSequenceCoverage();
            }
        }

        public bool IncludeMS2Redundancy
        {
            get { return _includeMS2Redundancy; }
            set
            {
                _includeMS2Redundancy = value;
                NotifyPropertyChanged(() => IncludeMS2Redundancy);
                RenderSequenceCoverage();
            }
        }

        public bool AutoStartStopValues
        {
            get { return _autoStartStopValues; }
            set
            {
                _autoStartStopValues = value;
                NotifyPropertyChanged(() => AutoStartStopValues);
                // Turning scaling back on recomputes the range from the current fragments at once.
                // Turning it off keeps the values already set.
                if (value) SetMinMax();
            }
        }

        public bool HighlightEmptySequence
        {
            get { return _highlightEmptySequence; }
            set
            {
                _highlightEmptySequence = value;
                NotifyPropertyChanged(() => HighlightEmptySequence);
            }
        }

        /// <summary>
        /// Every flag impact, as choices for the view.
        /// </summary>
        public Array AssessmentFlagTypes => Enum.GetValues(typeof(AssessmentFlagImpact));

        public IList<AssessmentFlagImpact> SelectedAssessmentFlagTypes
        {
            get { return _selectedAssessmentFlagTypes; }
            set
            {
                // The caller's list is stored as is and is then used in the render's Contains
                // checks.
                _selectedAssessmentFlagTypes = value;
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);
                RenderSequenceCoverage();
            }
        }

        public string SelectedAssessmentFlagTypeValues
        {
            get { return _selectedAssessmentFlagTypeValues; }
            set
            {
                _selectedAssessmentFlagTypeValues = value;
                // Parses a comma-separated list of impact names. For example, "Major,Critical"
                // gives [Major, Critical]. Tokens that fail to parse are skipped without error. A
                // null or empty string gives an empty list, which turns off flag filtering in
                // RenderSequenceCoverage.
                _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact>();
                if (!string.IsNullOrEmpty(_selectedAssessmentFlagTypeValues))
                {
                    var tokens = _selectedAssessmentFlagTypeValues.Split(new[] { ',' });
                    foreach (var token in tokens)
                    {
                        AssessmentFlagImpact type;
                        if (Enum.TryParse(token, out type))
                        {
                            _selectedAssessmentFlagTypes.Add(type);
                        }
                    }
                }
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypeValues);
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);
                RenderSequenceCoverage();
            }
        }

        /// <summary>
        /// Removes event handlers from the aggregator by delegate. No effect when no aggregator was
        /// injected.
        /// </summary>
        public void Unsubscribe()
        {
            _eventAggregator?.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
            _eventAggregator?.GetEvent<RunResultsUpdated>().Unsubscribe(OnResultsUpdated);
            _eventAggregator?.GetEvent<PeptideDeletedEvent>().Unsubscribe(OnPeptideDeleted);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Unsubscribe(OnPeptideSelected);
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Unsubscribe(OnPeptideSelected);
        }

        /// <summary>
        /// Announces a peptide click to every subscriber, this instance included. OnPeptideSelected
        /// then selects the peptide and re-renders. Labeling is null when "all" is chosen, and Run
        /// is left null.
        /// </summary>
        public void PeptideClicked(Peptide peptide)
        {
            _eventAggregator?.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(peptide)
            {
                ProteinState = TargetProteinState.State,
                Labeling = SelectedLabeling.Labeling,
                Run = null
            });
        }

        /// <summary>
        /// Clears the shown sequence and fragments, then rebuilds the lists. The selections are set
        /// through their fields, not their setters, so no state event is published and rendering
        /// happens once, at the end. The result and its Experiment must not be null.
        /// </summary>
        public void SetResult(Result result)
        {
            Sequence = null;
            Fragments = null;

            Result = result;

            Proteins = result.Experiment.Proteins.ToList();
            // Labelings are sorted by time, then by percent, with the "all" sentinel placed first.
            Labelings = new[]
            {
                _nullLabeling
            }.Union(
                result.Experiment.Labeling.OrderBy(item => item.LabelingTime).ThenBy(item => item.LabelingPercent)
                    .Select(item => new LabelingViewModel(item))
            ).ToList();
            ProteinStates = result.Experiment.ProteinStates.Select(item => new ProteinStateViewModel(item)).ToList();

            // Restores each earlier choice by name, or falls back to the first entry. On a first
            // load the labeling and control are still null, and a null name equals the sentinels'
            // null name, so "all" and "no control" are picked. With no proteins the protein stays
            // null and the render returns early.
            _selectedProtein = Proteins.FirstOrDefault(p => p?.Name == _selectedProtein?.Name) ?? Proteins.FirstOrDefault();
            _selectedLabeling = Labelings.FirstOrDefault(l => l?.Labeling?.Name == _selectedLabeling?.Labeling?.Name) ?? Labelings.FirstOrDefault() ?? _nullLabeling;
            _targetProteinState = ProteinStates.FirstOrDefault(s => s?.State?.Name == _targetProteinState?.State?.Name) ?? ProteinStates.FirstOrDefault() ?? _nullState;
            _controlProteinState = ControlProteinStates.FirstOrDefault(s => s?.State?.Name == _controlProteinState?.State?.Name) ?? ControlProteinStates.FirstOrDefault() ?? _nullState;
            NotifyPropertyChanged(() => SelectedProtein);
            NotifyPropertyChanged(() => SelectedLabeling);
            NotifyPropertyChanged(() => TargetProteinState);
            NotifyPropertyChanged(() => ControlProteinState);
            RenderSequenceCoverage();
        }

        public void ClearPeptideSelection()
        {
            SelectedPeptide = null;
        }

        private void OnViewResult(Result result)
        {
            SetResult(result);
        }

        /// <summary>
        /// Rebuilds Sequence, Fragments, LegendTitle, the colour range and Title from the current
        /// Result and selections. In order: build the title, collect peptides with selected flags,
        /// build fragments from comparison or deuteration results, rescale, then append coverage
        /// statistics.
        /// </summary>
        private void RenderSequenceCoverage()
        {
            // Nothing is drawn until a result and every selection exist, for example before
            // SetResult or after a failed state lookup in OnStateLabelingChanged.
            if (Result == null || SelectedLabeling == null || SelectedProtein == null || TargetProteinState == null || ControlProteinState == null) return;
            // The view models' ToString supply "all" for the labeling sentinel and the state
            // names.
            var title = $"{SelectedProtein.Name}, Labeling = {SelectedLabeling}, Target State = {TargetProteinState}";

            if (IsComparative)
            {
                title += $", Control State = {ControlProteinState}";
            }

            Sequence = _selectedProtein.Sequence;

            // Ids of peptides with at least one selected-impact flag, in run or deuteration
            // results for the target or control state, the chosen labeling and the chosen protein.
            // These peptides are left out of both branches. With no control, the control name is
            // null, so only target rows match.
            var flaggedPeptideIds = new HashSet<int>();
            if (_selectedAssessmentFlagTypes.Any())
            {
                foreach (var item in Result.RunResults.Where(item =>
                    (item.Run.ProteinState.Name == TargetProteinState.State.Name ||
                     item.Run.ProteinState.Name == ControlProteinState?.State?.Name) &&
                    (SelectedLabeling == _nullLabeling ||
                     item.Run.Labeling.Name == SelectedLabeling.Labeling.Name) &&
                    item.Peptide.Protein?.Name == SelectedProtein?.Name
                ))
                {
                    // A null flag collection counts as not flagged.
                    if (item.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) ?? false)
                    {
                        flaggedPeptideIds.Add(item.Peptide.Id);
                    }
                }
                foreach (var item in Result.DeuterationResults.Where(item =>
                    (item.ProteinState.Name == TargetProteinState.State.Name || item.ProteinState.Name == ControlProteinState?.State?.Name) &&
                    (SelectedLabeling == _nullLabeling || item.Labeling.Name == SelectedLabeling.Labeling.Name) &&
                    item.Peptide.Protein?.Name == SelectedProtein?.Name
                ))
                {
                    if (item.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) ?? false)
                    {
                        flaggedPeptideIds.Add(item.Peptide.Id);
                    }
                }
            }

            // Error totals are only added up in the non-comparative branch, so the error line
            // appears only there. surrogatePeptides gets one entry per extra MS2 fragment copy.
            var totalError = 0.0;
            var errorCount = 0;
            var surrogatePeptides = new List<Peptide>();
            IList<Peptide> peptides;

            if (IsComparative)
            {
                // Keeps comparisons with a finite delta that are valid and pass the significance
                // threshold, whose first and second states are the target and control by name, and
                // that match the labeling and protein. They are grouped by peptide, and flagged
                // peptides are removed. The query is deferred and runs again on each enumeration
                // below.
                var comparisonResultGroups = Result.ComparisonResults.Where(item =>
                        !double.IsNaN(item.GetDeltaValue(SelectedResultMeasurementType)) && 
                        item.GetIsValid(SelectedResultMeasurementType) &&
                        item.GetOneMinusP(SelectedResultMeasurementType) >= OneMinusPThreshold && 
                        item.ProteinState1.Name == TargetProteinState.State.Name &&
                        item.ProteinState2.Name == ControlProteinState.State.Name &&
                        (SelectedLabeling == _nullLabeling || item.Labeling.Name == SelectedLabeling.Labeling.Name) &&
                        item.Peptide.Protein?.Name == SelectedProtein?.Name)
                    .GroupBy(item => item.Peptide, item => item,
                        (peptide, comparisonResults) => new {Peptide = peptide, ComparisonResults = comparisonResults})
                    .Where(item => !flaggedPeptideIds.Contains(item.Peptide.Id));

                peptides = comparisonResultGroups.Select(item => item.Peptide).Distinct().ToList();

                var fragments = new List<ISequenceFragment>();
                foreach (var item in comparisonResultGroups)
                {
                    // One value per comparison, ordered by labeling time. With "all" labelings a
                    // fragment holds one delta per labeling.
                    var sequenceFragment = new SequenceFragment(item.Peptide)
                    {
                        IsSelected = SelectedPeptide?.Id == item.Peptide.Id,
                        Values = item.ComparisonResults
                            .OrderBy(res => res.Labeling.LabelingTime)
                            .Select(res => res.GetDeltaValue(SelectedResultMeasurementType)).ToList()
                    };

                    fragments.Add(sequenceFragment);

                    // For each distinct fragment-ion label used in calculation for this peptide in
                    // the target state and labeling, adds a copy of the fragment. For example,
                    // three distinct labels show the peptide four times and add three surrogate
                    // entries.
                    if (IncludeMS2Redundancy)
                    {
                        foreach (var ion in Result.FragmentRunResultMap[sequenceFragment.Peptide.Id].Where(item =>
                                item.IsUsedInCalculation &&
                                item.Run.ProteinState.Name == TargetProteinState.State.Name &&
                                (SelectedLabeling == _nullLabeling ||
                                 item.Run.Labeling.Name == SelectedLabeling.Labeling.Name)).Select(item => item.FragmentIon.GetIdentifierLabel(true, true)).Distinct().ToList()
                        )
                        {
                            surrogatePeptides.Add(sequenceFragment.Peptide);
                            fragments.Add(sequenceFragment.Clone());

                        }
                    }
                }

                Fragments = fragments;
                // The legend is marked as a difference with Δ, because comparative values are
                // deltas.
                LegendTitle = "Δ " + GetValueTypeTitle();
            }
            else
            {
                // Absolute mode keeps target-state deuteration results with a finite average and a
                // positive N, for the chosen labeling and protein, again grouped by peptide with
                // flagged peptides removed.
                var deuterationResultGroups = Result.DeuterationResults.Where(item =>
                        !double.IsNaN(item.GetAverageValue(SelectedResultMeasurementType)) &&
                        item.GetNValue(SelectedResultMeasurementType) > 0 &&
                        item.ProteinState.Name == TargetProteinState.State.Name &&
                        (SelectedLabeling == _nullLabeling ||
                         item.Labeling.Name == SelectedLabeling.Labeling.Name) &&
                        item.Peptide.Protein?.Name == SelectedProtein?.Name)
                    .GroupBy(item => item.Peptide, item => item,
                        (peptide, deuterationResults) => new {Peptide = peptide, DeuterationResults = deuterationResults})
                    .Where(item => !flaggedPeptideIds.Contains(item.Peptide.Id));

                peptides = deuterationResultGroups.Select(item => item.Peptide).ToList();

                var fragments = new List<ISequenceFragment>();
                foreach (var item in deuterationResultGroups)
                {
                    var sequenceFragment = new SequenceFragment(item.Peptide)
                    {
                        IsSelected = SelectedPeptide?.Id == item.Peptide.Id,
                        Values = item.DeuterationResults
                            .OrderBy(res => res.Labeling.LabelingTime)
                            .Select(res => res.GetAverageValue(SelectedResultMeasurementType)).ToList()
                    };

                    // MS2 copies below follow the same rule as in the comparative branch.
                    fragments.Add(sequenceFragment);

                    if (IncludeMS2Redundancy)
                    {
                        foreach (var ion in Result.FragmentRunResultMap[sequenceFragment.Peptide.Id].Where(item =>
                                item.IsUsedInCalculation &&
                                item.Run.ProteinState.Name == TargetProteinState.State.Name &&
                                (SelectedLabeling == _nullLabeling ||
                                 item.Run.Labeling.Name == SelectedLabeling.Labeling.Name)).Select(item => item.FragmentIon.GetIdentifierLabel(true, true)).Distinct().ToList()
                        )
                        {
                            surrogatePeptides.Add(sequenceFragment.Peptide);
                            fragments.Add(sequenceFragment.Clone());

                        }
                    }
                }

                // Averages the error over all included deuteration results, not per peptide. For
                // example, errors [0.2, 0.4] and [0.6] give 1.2 / 3 = 0.40.
                foreach (var item in deuterationResultGroups)
                {
                    totalError += item.DeuterationResults.Sum(item1 => item1.GetErrorValue(SelectedResultMeasurementType));
                    errorCount += item.DeuterationResults.Count();
                }

                Fragments = fragments;
                LegendTitle = GetValueTypeTitle();
            }

            // Runs after Fragments is replaced, so the automatic range covers the new values,
            // including the MS2 copies.
            SetMinMax();

            var allPeptides = peptides.Concat(surrogatePeptides).ToList();

            // Coverage uses only the real peptides; surrogate copies never add coverage.
            var coverage = 100 * ProteinUtility.CalculateProteinSequenceCoverage(SelectedProtein, peptides);
            // Redundancy is the sum of peptide amide hydrogens over the protein's amide hydrogens.
            // For example, peptides with 10 and 8 against a protein with 30 give 0.6000. With no
            // peptides it is NaN. The second figure also counts surrogates, so one 10-hydrogen
            // peptide with two copies gives 30 / 30 = 1.0000.
            var deuteriumCountCoverage =
                (peptides.Any() ? peptides.Sum(item => PeptideUtility.GetNumberOfAmideHydrogens(item.Sequence)) : double.NaN) /
                PeptideUtility.GetNumberOfAmideHydrogens(SelectedProtein.Sequence);
            var deuteriumCountCoverage2 =
                (allPeptides.Any() ? allPeptides.Sum(item => PeptideUtility.GetNumberOfAmideHydrogens(item.Sequence)):double.NaN) /
                PeptideUtility.GetNumberOfAmideHydrogens(SelectedProtein.Sequence);
            // NaN when no peptide passes, which the title prints as "NaN".
            var averagePeptideLength = peptides.Any() ? peptides.Average(item => item.Sequence.Length) : double.NaN;
            {
                title +=
                    Environment.NewLine +
                    $"Coverage = {coverage.ToString("F2")}%, # Peptides = {peptides.Count}, Avg. Peptide Length = {averagePeptideLength.ToString("F2")}, Redundancy = {deuteriumCountCoverage.ToString("F4") }";


                // MS2 statistics appear only when MS2 redundancy is on, averaging surrogate copies
                // over the real peptides.
                if (IncludeMS2Redundancy)
                {
                    title +=
                        Environment.NewLine +
                        $"# Surrogate Fragments = {surrogatePeptides.Count}, Avg. Surrogate Fragments Per Peptide= {((double) surrogatePeptides.Count / peptides.Count).ToString("F2")}, Redundancy (incl. fragments) = {deuteriumCountCoverage2.ToString("F4") }";
                }

                // Only the absolute branch sets errorCount, so comparison views never show this
                // line.
                if (errorCount > 0)
                {
                    title +=
                        Environment.NewLine +
                        $"Target Average Deuteration Error: {totalError / errorCount:F2}";
                }
            }
            Title = title;
        }

        /// <summary>
        /// Sets a range from the fragment values that is symmetric in magnitude. For example,
        /// values -3 and 12 give a limit of 12, so a comparative view gets -12 to 12 and an
        /// absolute view gets 0 to 12. Only applies while automatic scaling is on.
        /// </summary>
        private void SetMinMax()
        {
            // Fragments is null after SetResult clears it and before the next render finishes.
            if (Fragments == null) return;
            var maxLimit = Fragments.Any() ? Fragments.Max(item => item.Values.Max()) : 0;
            var minLimit = Math.Max(
                Math.Abs(Fragments.Any() ? Fragments.Min(item => item.Values.Min()) : 0),
                Math.Abs(maxLimit)
            );

            if (AutoStartStopValues)
            {
                // Fields are written directly so the StartValue and StopValue setters do not turn
                // automatic scaling off.
                _startValue = _controlProteinState != _nullState ? -minLimit : 0;
                _stopValue = minLimit;
                NotifyPropertyChanged(() => StartValue);
                NotifyPropertyChanged(() => StopValue);
            }
        }

        /// <summary>
        /// Maps the chosen measurement type to the legend caption; unlisted values fall back to the
        /// percent-corrected caption.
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
        /// The payload is ignored; the view is rebuilt from the current Result, which is expected
        /// to already reflect the update.
        /// </summary>
        private void OnResultsUpdated(IList<RunResult> runResults)
        {
            RenderSequenceCoverage();
        }

        /// <summary>
        /// As above, the deleted peptide is not read; re-rendering rebuilds the fragments from the
        /// current Result.
        /// </summary>
        private void OnPeptideDeleted(PeptidePayload payload)
        {
            RenderSequenceCoverage();
        }

        private void OnPeptideSelected(PeptidePayload payload)
        {
            // A null payload clears the selection, and the setter re-renders.
            if (payload == null)
            {
                SelectedPeptide = null;
                return;
            }

            // An event for the peptide already selected, such as this instance's own
            // PeptideClicked echo, does nothing more.
            if (_selectedPeptide != null && _selectedPeptide.Id == payload.Peptide?.Id)
            {
                return;
            }

            // Fields are set directly, which skips the setter's null guard. If the peptide or its
            // protein is null, the protein becomes null and the render returns without drawing.
            // The payload's state and labeling are not applied.
            _selectedProtein = payload.Peptide?.Protein;
            _selectedPeptide = payload.Peptide;
            NotifyPropertyChanged(() => SelectedProtein);
            NotifyPropertyChanged(() => SelectedPeptide);
            RenderSequenceCoverage();
        }

        /// <summary>
        /// Asks for the sequence position of structure residue 1 and a default colour, then for a
        /// file name. It writes a PyMOL script that colours every residue covered by the current
        /// fragments. Cancelling either dialog writes nothing.
        /// </summary>
        private void OnExportPymol()
        {
            var vm = new PymolExportDialogViewModel()
            {
                FASTAStartResidue = SelectedProtein.PDBResidue1SequenceLocation
            };
            var dialog = new PymolExportDialog(vm);
            var result = dialog.ShowDialog();

            if (result.GetValueOrDefault() != true) return;

            var saveFileDialog = new VistaSaveFileDialog()
            {
                Filter = @"PyMOL Command Script (*.pml)|*.pml|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".pml"
            };

            result = saveFileDialog.ShowDialog();

            if (result.GetValueOrDefault() != true || string.IsNullOrEmpty(saveFileDialog.FileName)) return;

            // Maps sequence positions to structure residue numbers. For example, a start residue
            // of 5 gives an offset of -4, so position 10 is written as resi 6.
            var offset = 1 - vm.FASTAStartResidue;

            var averagePerResidueLabeling = GetAveragePerResidueLabeling();

            var stringBuilder1 = new StringBuilder();
            var stringBuilder2 = new StringBuilder();

            // Colour bytes become 0–1 fractions with three decimals; for example, 255, 128, 0
            // gives 1.000, 0.502, 0.000.
            stringBuilder1.AppendLine($"set_color defaultColor=[{vm.Color.R / 255f:F3}, {vm.Color.G / 255f:F3}, {vm.Color.B / 255f:F3}]");
            stringBuilder1.AppendLine("color defaultColor, all");

            // Each distinct interpolated colour is defined once and named in order of first use
            // (c0, c1, …), and residues with the same colour reuse that name.
            var distinctColorsDict = new Dictionary<(float r, float g, float b), string>();
            foreach (var item in averagePerResidueLabeling)
            {
                // Uses the current start, mid and stop values and colours, so the script matches
                // the on-screen scale.
                var color = ColorHelper.GetInterpolatedColorForValue(item.Value, StartValue, MidValue, StopValue,
                    StartColor, MidColor, StopColor);
                var key = (r: color.R / 255f, g: color.G / 255f, b: color.B / 255f);
                string name;
                if (!distinctColorsDict.TryGetValue(key, out name))
                {
                    name = $"c{distinctColorsDict.Count}";
                    distinctColorsDict.Add(key, name);
                    stringBuilder1.AppendLine($"set_color {name}=[{key.r:F3}, {key.g:F3}, {key.b:F3}]");
                }

                stringBuilder2.AppendLine($"color {name}, resi {item.Key + offset}");
            }
            // Colour definitions come first in the file, so every name is defined before the
            // commands that use it.
            stringBuilder1.AppendLine();
            stringBuilder2.AppendLine();

            // Any existing file at the chosen path is overwritten.
            File.WriteAllText(saveFileDialog.FileName, stringBuilder1.ToString() + stringBuilder2.ToString());
        }

        /// <summary>
        /// Follows state choices published by this or other views. Before a real target state is
        /// loaded, the event is ignored. States are matched by name against this instance's
        /// ProteinStates, and fields are set directly, so nothing is re-published.
        /// </summary>
        private void OnStateLabelingChanged(ProteinStatePayload payload)
        {
            if (payload == null || _targetProteinState == null || _targetProteinState == _nullState) return;
            var update = false;

            if (payload.TargetProteinState != null && payload.TargetProteinState.Name != _targetProteinState.State.Name)
            {
                var targetProteinStateViewModel =
                    ProteinStates.FirstOrDefault(p => p.State.Name == payload.TargetProteinState.Name);

                // A target name not found in this result is ignored, and the current target is
                // kept.
                if (targetProteinStateViewModel != null)
                {
                    _targetProteinState = targetProteinStateViewModel;
                    NotifyPropertyChanged(() => TargetProteinState);
                    update = true;
                }
            }

            // Updates the control when the payload's "no control" differs from the current one, or
            // when a named control differs by name.
            if ((payload.ControlProteinState == null && _controlProteinState != _nullState) ||
                (payload.ControlProteinState != null && payload.ControlProteinState.Name != _controlProteinState?.State?.Name))
            {
                // A named control that is not in ProteinStates sets the field to null, and the
                // render then returns early until a state is chosen.
                _controlProteinState = payload.ControlProteinState != null ? ProteinStates.FirstOrDefault(p => p.State.Name == payload.ControlProteinState.Name) : _nullState;
                NotifyPropertyChanged(() => ControlProteinState);
                NotifyPropertyChanged(() => IsComparative);
                update = true;
            }

            if (update)
            {
                RenderSequenceCoverage();
            }
        }

        /// <summary>
        /// Averages the fragment values per residue position. Each residue from StartAminoAcid to
        /// StopAminoAcid inclusive collects all values of every fragment that covers it. For
        /// example, fragment A at 3–5 with [10, 20] and fragment B at 5–6 with [40] give residue 3
        /// = 15 and residue 5 = 23.33. MS2 copies count again. Fragments must not be null.
        /// </summary>
        public Dictionary<int, double> GetAveragePerResidueLabeling()
        {
            var dict = new Dictionary<int, List<double>>();

            foreach (var fragment in Fragments)
            {
                for (var i = fragment.StartAminoAcid; i <= fragment.StopAminoAcid; i++)
                {
                    List<double> list;
                    if (!dict.TryGetValue(i, out list))
                    {
                        list = new List<double>();
                        dict.Add(i, list);
                    }
                    list.AddRange(fragment.Values);
                }
            }

            return dict.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Average());
        }

        /// <summary>
        /// Wraps a protein state for selection lists; a null state is the "no control" entry and
        /// shows as an empty string.
        /// </summary>
        public class ProteinStateViewModel : ViewModelBase
        {
            public ProteinStateViewModel(ProteinState state)
            {
                State = state;
            }

            public ProteinState State { get; }
            public bool IsNone => (State == null);

            public override string ToString()
            {
                return !IsNone ? State.ToString() : string.Empty;
            }
        }

        /// <summary>
        /// Wraps a labeling for selection lists; a null labeling is the "all" entry and shows as
        /// "all".
        /// </summary>
        public class LabelingViewModel : ViewModelBase
        {
            public LabelingViewModel(Labeling labeling)
            {
                Labeling = labeling;
            }

            public Labeling Labeling { get; }
            public bool IsAll => (Labeling == null);

            public override string ToString()
            {
                return !IsAll ? Labeling.ToString() : "all";
            }
        }
    }
}
