/*
 * Drives a protein sequence view for one analysis result. From the chosen protein, reagent, target
 * state, control state and view mode, it builds sequence fragments, each carrying one value, plus
 * a three-stop color scale, a value range and a title. The mode setter and every selection setter
 * funnel into UpdateSequenceViewer, which picks one of four builders. The two residue builders
 * share GetResidueResults, which spreads run-level residue labelling onto absolute protein
 * positions. A ViewResultEvent swaps in a new Result and reruns the same path, peptide clicks are
 * republished as PeptideSelectedEvent, and in residue modes the fragments can be written to a text
 * file through ChimeraHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Core.Utility;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using Ookii.Dialogs.Wpf;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.UI.Controls;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// Holds the selection state for the view; Unsubscribe should be called when the view is
    /// discarded so OnViewResult stops receiving results.
    /// </summary>
    public class SequenceViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Ends of the color scales, parsed once from ARGB hex strings. Normalized modes run from
        /// the negative color through the neutral one at zero to the positive color, while absolute
        /// modes use only neutral to positive.
        /// </summary>
        private readonly Color _negativeColor = (Color)ColorConverter.ConvertFromString("#FFA52A2A");
        private readonly Color _neutralColor = (Color)ColorConverter.ConvertFromString("#FFD3D3D3");
        private readonly Color _positiveColor = (Color)ColorConverter.ConvertFromString("#FF000080");
        private string _title;
        private string _legendTitle;
        private string _sequence;
        private double _valueStart;
        private double _valueMid;
        private double _valueStop;
        private Color _colorStart;
        private Color _colorMid;
        private Color _colorStop;
        /// <summary>
        /// Starts as PeptideAbsolute; the constructor writes the field directly, so no rebuild runs
        /// before a Result exists.
        /// </summary>
        private SequenceViewMode _selectedMode;
        /// <summary>
        /// Set by UpdateSequenceViewer. In PeptideAbsolute mode it holds a deferred LINQ query
        /// rather than a list, so every enumeration re-filters Result.LabellingResults with the
        /// selections current at that moment.
        /// </summary>
        private IEnumerable<ISequenceFragment> _fragments;
        private Protein _selectedProtein;
        private Reagent _selectedReagent;
        private ProteinState _selectedTargetState;
        private ProteinState _selectedControlState;

        /// <summary>
        /// Initializes a new instance of the <see cref="SequenceViewModel"/> class.
        /// </summary>
        /// <param name="result">The result to be analyzed.</param>
        /// <param name="eventAggregator">The eventaggregator.</param>
        public SequenceViewModel(Result result, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // Subscribes on the UI thread without keeping this view model alive. The filter drops
            // any published result that is the one already shown, so re-publishing the current
            // result does not reset the view.
            _eventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, r => r != Result);
            _selectedMode = SequenceViewMode.PeptideAbsolute;
            ChimeraExport = new DelegateCommand(OnChimeraExport);
            // Loads the initial result through the same path the event uses, which also picks the
            // default selections.
            OnViewResult(result);
        }

        /// <summary>
        /// Gets the chimera export.
        /// </summary>
        public DelegateCommand ChimeraExport { get; }

        /// <summary>
        /// Gets the result.
        /// </summary>
        public Result Result { get; private set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
                NotifyPropertyChanged(() => Title);
            }
        }

        /// <summary>
        /// Gets or sets the legend title.
        /// </summary>
        public string LegendTitle
        {
            get
            {
                return _legendTitle;
            }
            set
            {
                _legendTitle = value;
                NotifyPropertyChanged(() => LegendTitle);
            }
        }

        /// <summary>
        /// Gets or sets the sequence.
        /// </summary>
        public string Sequence
        {
            get
            {
                return _sequence;
            }
            set
            {
                _sequence = value;
                NotifyPropertyChanged(() => Sequence);
            }
        }

        /// <summary>
        /// Gets or sets the minimum value.
        /// </summary>
        public double ValueStart
        {
            get
            {
                return _valueStart;
            }
            set
            {
                _valueStart = value;
                NotifyPropertyChanged(() => ValueStart);
            }
        }

        /// <summary>
        /// Gets or sets the mid value.
        /// </summary>
        public double ValueMid
        {
            get
            {
                return _valueMid;
            }
            set
            {
                _valueMid = value;
                NotifyPropertyChanged(() => ValueMid);
            }
        }

        /// <summary>
        /// Gets or sets the maximum value.
        /// </summary>
        public double ValueStop
        {
            get
            {
                return _valueStop;
            }
            set
            {
                _valueStop = value;
                NotifyPropertyChanged(() => ValueStop);
            }
        }

        /// <summary>
        /// Gets or sets the minimum color.
        /// </summary>
        public Color ColorStart
        {
            get
            {
                return _colorStart;
            }
            set
            {
                _colorStart = value;
                NotifyPropertyChanged(() => ColorStart);
            }
        }

        /// <summary>
        /// Gets or sets the mid color.
        /// </summary>
        public Color ColorMid
        {
            get
            {
                return _colorMid;
            }
            set
            {
                _colorMid = value;
                NotifyPropertyChanged(() => ColorMid);
            }
        }

        /// <summary>
        /// Gets or sets the maximum color.
        /// </summary>
        public Color ColorStop
        {
            get
            {
                return _colorStop;
            }
            set
            {
                _colorStop = value;
                NotifyPropertyChanged(() => ColorStop);
            }
        }

        /// <summary>
        /// Gets or sets the sequence fragments.
        /// </summary>
        public IEnumerable<ISequenceFragment> Fragments
        {
            get
            {
                return _fragments;
            }

            set
            {
                _fragments = value;
                NotifyPropertyChanged(() => Fragments);
            }
        }

        /// <summary>
        /// Gets the protein coverage.
        /// </summary>
        public string Coverage
        {
            get
            {
                // Built from the protein length and each fragment's start..stop range, so both
                // SelectedProtein and Fragments must be set; UpdateSequenceViewer reads it only
                // after assigning Fragments. The fraction becomes a whole-number percentage, e.g.
                // 0.456 gives "46".
                double coverage = ProteinUtility.CalculateProteinSequenceCoverage(SelectedProtein.Sequence.Length, Fragments.Select(frag => new Range(frag.StartAminoAcid, frag.StopAminoAcid)));
                return (100.0 * coverage).ToString("F0");
            }
        }

        /// <summary>
        /// Gets the proteins.
        /// </summary>
        public IList<Protein> Proteins
        {
            get
            {
                // Read through Result on every access; these lists supply the default selections
                // in OnViewResult.
                return Result.Experiment.Proteins;
            }
        }

        /// <summary>
        /// Gets or sets the selected protein.
        /// </summary>
        public Protein SelectedProtein
        {
            get
            {
                return _selectedProtein;
            }

            set
            {
                // Unlike the other selection setters there is no equality check, so assigning the
                // same protein still rebuilds the view.
                _selectedProtein = value;
                NotifyPropertyChanged(() => SelectedProtein);
                UpdateSequenceViewer();
            }
        }

        /// <summary>
        /// Gets the reagents.
        /// </summary>
        public IList<Reagent> Reagents
        {
            get
            {
                return Result.Experiment.Reagents;
            }
        }

        /// <summary>
        /// Gets or sets the selected reagent.
        /// </summary>
        public Reagent SelectedReagent
        {
            get
            {
                return _selectedReagent;
            }

            set
            {
                // Skips the rebuild when the new value is == to the current one; the two state
                // setters below do the same.
                if (_selectedReagent == value)
                {
                    return;
                }

                _selectedReagent = value;
                NotifyPropertyChanged(() => SelectedReagent);
                UpdateSequenceViewer();
            }
        }

        /// <summary>
        /// Gets the protein states.
        /// </summary>
        public IList<ProteinState> States
        {
            get
            {
                return Result.Experiment.ProteinStates;
            }
        }

        /// <summary>
        /// Gets or sets the selected target state.
        /// </summary>
        public ProteinState SelectedTargetState
        {
            get
            {
                return _selectedTargetState;
            }

            set
            {
                if (_selectedTargetState == value)
                {
                    return;
                }

                _selectedTargetState = value;
                NotifyPropertyChanged(() => SelectedTargetState);
                UpdateSequenceViewer();
            }
        }

        /// <summary>
        /// Gets or sets the control state.
        /// </summary>
        public ProteinState SelectedControlState
        {
            get
            {
                return _selectedControlState;
            }

            set
            {
                if (_selectedControlState == value)
                {
                    return;
                }

                _selectedControlState = value;
                NotifyPropertyChanged(() => SelectedControlState);
                UpdateSequenceViewer();
            }
        }

        /// <summary>
        /// Gets the modes.
        /// </summary>
        public IEnumerable<SequenceViewMode> Modes
        {
            get
            {
                // Every value of the enum in declaration order, for the mode picker.
                return Enum.GetValues(typeof(SequenceViewMode)).Cast<SequenceViewMode>();
            }
        }

        /// <summary>
        /// Gets or sets the sequence view mode.
        /// </summary>
        public SequenceViewMode SelectedMode
        {
            get
            {
                return _selectedMode;
            }

            set
            {
                _selectedMode = value;
                NotifyPropertyChanged(() => SelectedMode);
                // IsNormalized and IsResidue derive from the mode, so their bindings are told to
                // re-read here.
                NotifyPropertyChanged(() => IsNormalized);
                NotifyPropertyChanged(() => IsResidue);
                UpdateSequenceViewer();
            }
        }

        /// <summary>
        /// Gets a value indicating whether the results are normalized.
        /// </summary>
        public bool IsNormalized
        {
            get
            {
                return SelectedMode == SequenceViewMode.PeptideNormalized || SelectedMode == SequenceViewMode.ResidueNormalized;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the results are residue.
        /// </summary>
        public bool IsResidue
        {
            get
            {
                return SelectedMode == SequenceViewMode.ResidueAbsolute || SelectedMode == SequenceViewMode.ResidueNormalized;
            }
        }

        /// <summary>
        /// Method to unsubscribe from EventAggregator.
        /// </summary>
        public void Unsubscribe()
        {
            // Must be called when the view is discarded; otherwise later ViewResultEvent
            // publications keep reaching OnViewResult while this instance is alive.
            _eventAggregator.GetEvent<ViewResultEvent>().Unsubscribe(OnViewResult);
        }

        /// <summary>
        /// The peptide clicked.
        /// </summary>
        /// <param name="peptide">The peptide to show.</param>
        public void PeptideClicked(CLPeptide peptide)
        {
            // Only forwards the clicked peptide to subscribers; nothing in this view model
            // changes.
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(peptide);
        }

        /// <summary>
        /// Exports the results.
        /// </summary>
        private void OnChimeraExport()
        {
            // Export works only on per-residue fragments; in the peptide modes the command does
            // nothing.
            if (SelectedMode != SequenceViewMode.ResidueAbsolute && SelectedMode != SequenceViewMode.ResidueNormalized)
            {
                return;
            }

            // The group name joins protein, reagent, target state and mode, and in the normalized
            // mode also the control state, with t- and c- prefixes marking which state is which.
            string groupName = SelectedMode == SequenceViewMode.ResidueAbsolute
                                   ? $"{SelectedProtein.Name}_{SelectedReagent.Name}_{SelectedTargetState.Name}_{SelectedMode}"
                                   : $"{SelectedProtein.Name}_{SelectedReagent.Name}_t-{SelectedTargetState.Name}_c-{SelectedControlState.Name}_{SelectedMode}";
            // Each residue fragment becomes (start position, empty string, value), skipping NaN
            // values and sorting by position. Absolute values are divided by 100 to undo the
            // percentage from GetResidueAbsoluteResults, e.g. 40 becomes 0.4; normalized
            // protection factors go out unchanged.
            IOrderedEnumerable<Tuple<int, string, double>> fileInfos = Fragments.Where(item => !double.IsNaN(item.Values.First())).Select(
                item => new Tuple<int, string, double>(
                    item.StartAminoAcid,
                    string.Empty,
                    SelectedMode == SequenceViewMode.ResidueAbsolute ? item.Values.First() / 100.0 : item.Values.First())).OrderBy(item => item.Item1);
            // The text is built before the dialog opens, so cancelling simply discards it.
            string exportText = ChimeraHelper.GetChimeraExportText(groupName, fileInfos);
            var dialog = new VistaSaveFileDialog { Filter = "Text files (*.txt)|*.txt", AddExtension = true, DefaultExt = ".txt" };
            bool? result = dialog.ShowDialog();
            // Writes only when the user confirmed and a file name was chosen; File.WriteAllText
            // replaces any existing file.
            if (result != true || string.IsNullOrEmpty(dialog.FileName))
            {
                return;
            }

            File.WriteAllText(dialog.FileName, exportText);
        }

        /// <summary>
        /// Called when view result event is fired.
        /// </summary>
        /// <param name="result">The result be viewed.</param>
        private void OnViewResult(Result result)
        {
            // Clears the bound sequence and fragments first, so if the guard in
            // UpdateSequenceViewer stops the rebuild, the view shows nothing rather than data from
            // the previous result.
            Sequence = null;
            Fragments = null;
            Result = result;
            // Defaults are chosen only once; on later results the earlier selections stay and are
            // matched against the new result by name. Each setter calls UpdateSequenceViewer,
            // which returns early until protein, reagent and target state are all set, so the
            // first real build happens when the target state is assigned.
            if (SelectedProtein == null)
            {
                SelectedProtein = Proteins.FirstOrDefault();
                SelectedReagent = Reagents.FirstOrDefault();
                SelectedTargetState = States.FirstOrDefault();
                SelectedControlState = States.FirstOrDefault();
            }

            // Rebuilds explicitly because, when the earlier selections are kept, no setter fires.
            UpdateSequenceViewer();
        }

        /// <summary>
        /// Method to update sequence viewer.
        /// </summary>
        private void UpdateSequenceViewer()
        {
            // Needs a result plus a protein, reagent and target state; the control state is read
            // only in the normalized branches.
            if (Result == null || SelectedReagent == null || SelectedTargetState == null || SelectedProtein == null)
            {
                return;
            }

            Sequence = SelectedProtein.Sequence;
            if (SelectedMode == SequenceViewMode.PeptideAbsolute)
            {
                // Peptide yields are percentages, so the scale is fixed at 0..100. Start and mid
                // share value 0 and the neutral color, so the gradient is effectively two-stop.
                Fragments = GetPeptideAbsoluteResults();
                ValueStart = 0;
                ValueMid = 0;
                ValueStop = 100;
                ColorStart = _neutralColor;
                ColorMid = _neutralColor;
                ColorStop = _positiveColor;
                // Coverage enumerates Fragments, so Title must be set after Fragments.
                Title = $"Protein: {SelectedProtein.Name} ({Coverage}%),  Reagent: {SelectedReagent.Name}, State: {SelectedTargetState.Name}";
                LegendTitle = "Label Yield (%)";
            }
            else if (SelectedMode == SequenceViewMode.ResidueAbsolute)
            {
                Fragments = GetResidueAbsoluteResults();
                ValueStart = 0;
                ValueMid = 0;
                // The top of the scale follows the largest residue value, e.g. residues at 12 and
                // 35 give 0..35; with no fragments it falls back to 100.
                ValueStop = Fragments.Any() ? Fragments.Max(item => item.Values.Max()) : 100;
                ColorStart = _neutralColor;
                ColorMid = _neutralColor;
                ColorStop = _positiveColor;
                Title = $"Protein: {SelectedProtein.Name} ({Coverage}%),  Reagent: {SelectedReagent.Name}, State: {SelectedTargetState.Name}";
                LegendTitle = "Label Yield (%)";
            }
            else if (SelectedMode == SequenceViewMode.PeptideNormalized)
            {
                Fragments = GetPeptideNormalizedResults();
                // The range is symmetric about zero and sized by the largest magnitude, e.g.
                // ratios -0.3 and 0.8 give -0.8..0.8, so zero stays on the neutral color; with no
                // fragments it is -1..1.
                double maxVal = Fragments.Any() ? Fragments.Max(item => item.Values.Max(val => Math.Abs(val))) : 1.0;
                ValueStart = -maxVal;
                ValueMid = 0;
                ValueStop = maxVal;
                ColorStart = _negativeColor;
                ColorMid = _neutralColor;
                ColorStop = _positiveColor;
                Title =
                    $"Protein: {SelectedProtein.Name} ({Coverage}%),  Reagent: {SelectedReagent.Name}, Target State: {SelectedTargetState.Name}, Control State: {SelectedControlState.Name}";
                LegendTitle = "Protection Factor (-log10(a/b))";
            }
            else if (SelectedMode == SequenceViewMode.ResidueNormalized)
            {
                Fragments = GetResidueNormalizedResults();
                // Same symmetric scale as the peptide normalized branch, built from per-residue
                // ratios.
                double maxVal = Fragments.Any() ? Fragments.Max(item => item.Values.Max(val => Math.Abs(val))) : 1.0;
                ValueStart = -maxVal;
                ValueMid = 0;
                ValueStop = maxVal;
                ColorStart = _negativeColor;
                ColorMid = _neutralColor;
                ColorStop = _positiveColor;
                Title =
                    $"Protein: {SelectedProtein.Name} ({Coverage}%),  Reagent: {SelectedReagent.Name}, Target State: {SelectedTargetState.Name}, Control State: {SelectedControlState.Name}";
                LegendTitle = "Protection Factor (-log10(a/b))";
            }
        }

        /// <summary>
        /// The get peptide absolute results.
        /// </summary>
        /// <returns>A sequence fragment.</returns>
        private IEnumerable<SequenceFragment> GetPeptideAbsoluteResults()
        {
            // Keeps peptide results for the selected state, reagent and protein, matched by name,
            // whose average labelling is a number above zero. Each is reported as a percentage,
            // e.g. 0.25 becomes 25. The query stays deferred until enumerated.
            return Result.LabellingResults.Where(
                    item => !double.IsNaN(item.AverageLabelling) && item.AverageLabelling > 0.0 && item.ProteinState == SelectedTargetState.Name && item.ReagentName == SelectedReagent.Name
                            && item.Peptide.Protein.Name == SelectedProtein.Name).Select(
                    item => new SequenceFragment
                                {
                                    StartAminoAcid = item.Peptide.AminoAcidStart,
                                    StopAminoAcid = item.Peptide.AminoAcidStop,
                                    Sequence = item.Peptide.Sequence,
                                    Peptide = item.Peptide,
                                    Values = new List<double> { 100 * item.AverageLabelling }
                                });
        }

        /// <summary>
        /// Gets the residue absolute results.
        /// </summary>
        /// <returns>A sequence fragment.</returns>
        private IEnumerable<SequenceFragment> GetResidueAbsoluteResults()
        {
            // For each residue, each sample's values are averaged first and those sample averages
            // are then combined through MathUtility.GetAverage, so each sample contributes one
            // value. A position whose sample map is empty still yields a fragment, carrying
            // whatever GetAverage returns for an empty list.
            IDictionary<Tuple<string, int>, Dictionary<string, List<double>>> targetResults = GetResidueResults(SelectedTargetState);
            var frags = new List<SequenceFragment>();
            foreach (KeyValuePair<Tuple<string, int>, Dictionary<string, List<double>>> pair in targetResults)
            {
                var averageLabellings = new List<double>();
                foreach (KeyValuePair<string, List<double>> labelling in pair.Value)
                {
                    List<double> values = labelling.Value;
                    if (values.Any())
                    {
                        averageLabellings.Add(values.Average());
                    }
                }

                double average = MathUtility.GetAverage(averageLabellings);
                // A residue fragment starts and stops at the same 1-based position, and its value
                // is a percentage.
                frags.Add(
                    new SequenceFragment
                        {
                            Sequence = pair.Key.Item1,
                            StartAminoAcid = pair.Key.Item2,
                            StopAminoAcid = pair.Key.Item2,
                            Values = new List<double>
                                         {
                                             100 * average
                                         }
                        });
            }

            return frags;
        }

        /// <summary>
        /// The get peptide normalized results.
        /// </summary>
        /// <returns>A sequence fragment.</returns>
        private IEnumerable<SequenceFragment> GetPeptideNormalizedResults()
        {
            // Both maps are keyed by the peptide's unique hash so that target and control
            // measurements of the same peptide can be paired; ToDictionary throws if two results
            // in one state share a hash.
            Dictionary<string, PeptideLabellingResult> target =
                Result.LabellingResults.Where(
                        item => !double.IsNaN(item.AverageLabelling) && item.AverageLabelling > 0.0 && item.ProteinState == SelectedTargetState.Name
                                && item.ReagentName == SelectedReagent.Name && item.Peptide.Protein.Name == SelectedProtein.Name).ToDictionary(k => k.Peptide.GetUniqueHash());
            Dictionary<string, PeptideLabellingResult> control =
                Result.LabellingResults.Where(
                        item => !double.IsNaN(item.AverageLabelling) && item.AverageLabelling > 0.0 && item.ProteinState == SelectedControlState.Name
                                && item.ReagentName == SelectedReagent.Name && item.Peptide.Protein.Name == SelectedProtein.Name).ToDictionary(k => k.Peptide.GetUniqueHash());
            var frags = new List<SequenceFragment>();
            // Only peptides present in both states produce a fragment. The filters above keep both
            // averages above zero, so the ratio is finite.
            foreach (KeyValuePair<string, PeptideLabellingResult> labelling in control)
            {
                string peptideHashCode = labelling.Key;
                if (!target.TryGetValue(peptideHashCode, out PeptideLabellingResult targetLabelling))
                {
                    continue;
                }

                PeptideLabellingResult controlLabelling = labelling.Value;
                // Protection factor -log10(target/control): target 0.1 against control 1.0 gives
                // 1, a target half the control gives about 0.30, and a target twice the control
                // gives about -0.30.
                double ratio = -1 * Math.Log10(targetLabelling.AverageLabelling / controlLabelling.AverageLabelling);
                frags.Add(
                    new SequenceFragment
                        {
                            Sequence = controlLabelling.Peptide.Sequence,
                            StartAminoAcid = controlLabelling.Peptide.AminoAcidStart,
                            StopAminoAcid = controlLabelling.Peptide.AminoAcidStop,
                            Peptide = labelling.Value.Peptide,
                            Values = new List<double> { ratio }
                        });
            }

            return frags;
        }

        /// <summary>
        /// The get residue normalized results.
        /// </summary>
        /// <returns>A sequence fragment.</returns>
        private IEnumerable<SequenceFragment> GetResidueNormalizedResults()
        {
            IDictionary<Tuple<string, int>, Dictionary<string, List<double>>> target = GetResidueResults(SelectedTargetState);
            IDictionary<Tuple<string, int>, Dictionary<string, List<double>>> control = GetResidueResults(SelectedControlState);
            var frags = new List<SequenceFragment>();
            // Walks every protein position and builds the same 1-based (residue letter, position)
            // key that GetResidueResults uses.
            for (int i = 0; i < SelectedProtein.Sequence.Length; i++)
            {
                string seq = SelectedProtein.Sequence[i].ToString();
                var targetKey = new Tuple<string, int>(seq, i + 1);
                var controlKey = new Tuple<string, int>(seq, i + 1);
                Dictionary<string, List<double>> targetResults = null;
                Dictionary<string, List<double>> controlResults = null;
                IList<double> averageTargetLabelling = null;
                IList<double> averageControlLabelling = null;
                // A position counts only when both states have it with at least one sample, since
                // GetResidueResults can create a key with no samples.
                if (target.TryGetValue(targetKey, out targetResults) && control.TryGetValue(controlKey, out controlResults) && targetResults.Any() && controlResults.Any())
                {
                    // Each sample is averaged and empty samples are dropped; the means of those
                    // averages then form the ratio. For example, target samples 0.2 and 0.4 (mean
                    // 0.3) against a control of 0.6 give -log10(0.5), about 0.30.
                    averageTargetLabelling = targetResults.Values.Select(item => item.Any() ? item.Average() : double.NaN).Where(val => !double.IsNaN(val)).ToList();
                    averageControlLabelling = controlResults.Values.Select(item => item.Any() ? item.Average() : double.NaN).Where(val => !double.IsNaN(val)).ToList();
                    if (averageTargetLabelling.Any() && averageControlLabelling.Any())
                    {
                        double ratio = -1 * Math.Log10(averageTargetLabelling.Average() / averageControlLabelling.Average());
                        frags.Add(
                            new SequenceFragment
                                {
                                    Sequence = seq,
                                    StartAminoAcid = i + 1,
                                    StopAminoAcid = i + 1,
                                    Values = new List<double>
                                                 {
                                                     ratio
                                                 }
                                });
                    }
                }
            }

            return frags;
        }

        /// <summary>
        /// Gets the residue results.
        /// </summary>
        /// <param name="state">The state.</param>
        /// <returns>Dictionary (Tuple (AminoAcid, Number), Dictionary (Sample, List(Label)))</returns>
        private IDictionary<Tuple<string, int>, Dictionary<string, List<double>>> GetResidueResults(ProteinState state)
        {
            // Maps (residue letter, 1-based protein position) to a map from run file name to the
            // residue labelling values of that run. Tuple keys compare by value, so the same
            // position reached from overlapping peptides lands in one entry.
            var results = new Dictionary<Tuple<string, int>, Dictionary<string, List<double>>>();
            // Matches the result's ProteinName, state and reagent by name. There is no
            // AverageLabelling check here; the per-run checks below decide what counts.
            foreach (PeptideLabellingResult peptide in Result.LabellingResults.Where(
                item => item.ProteinName == SelectedProtein.Name && item.ProteinState == state.Name && item.ReagentName == SelectedReagent.Name))
            {
                foreach (RunResult runResult in peptide.RunResults)
                {
                    // Skips runs whose first state has no positive XIC area or whose second state
                    // has no PSMs, and runs lacking forward or backward residue labelling. States
                    // must hold at least two entries.
                    if (runResult.States[0].XicArea <= 0 || !runResult.States[1].PSMs.Any()
                        || runResult.ForwardResidueLabelling == null
                        || runResult.BackwardResidueLabelling == null)
                    {
                        continue;
                    }

                    // Indexed by position within the peptide, so the array must be at least as
                    // long as the peptide sequence.
                    double[] residues = runResult.AverageResidueLabelling;
                    // True when any residue of the run is positive. In that case only positive
                    // values are kept; otherwise every non-NaN value is kept, zeros and negatives
                    // included.
                    bool positiveOnly = residues.Any(item => item > 0);
                    for (int index = 0; index < runResult.Peptide.Sequence.Length; index++)
                    {
                        double residue = residues[index];
                        if (double.IsNaN(residue))
                        {
                            continue;
                        }

                        string res = runResult.Peptide.Sequence[index].ToString();
                        // Converts the peptide-relative index to a protein position, e.g. a
                        // peptide starting at 10 puts index 2 at 12.
                        int resStart = runResult.Peptide.AminoAcidStart + index;
                        var key = new Tuple<string, int>(res, resStart);
                        // The key is added before the keep decision, so a position can end up with
                        // an empty sample map.
                        if (!results.TryGetValue(key, out Dictionary<string, List<double>> samples))
                        {
                            samples = new Dictionary<string, List<double>>();
                            results.Add(key, samples);
                        }

                        bool addValue = false;
                        if (positiveOnly)
                        {
                            if (residue > 0)
                            {
                                addValue = true;
                            }
                        }
                        else
                        {
                            addValue = true;
                        }

                        // The first and last residues of the peptide are dropped when the run's
                        // protein state is marked as digested before labelling; a missing or null
                        // properties entry keeps them.
                        if (index == 0 || index == runResult.Peptide.Sequence.Length - 1)
                        {
                            if (runResult.Run.Experiment.ProteinStateProperties.TryGetValue(runResult.Run.StateReagentPair.ProteinState.Name, out ProteinStateProperties properties)
                                && properties != null
                                && properties.IsDigestionBeforeLabelling)
                            {
                                addValue = false;
                            }
                        }

                        if (addValue)
                        {
                            // Values are grouped by the run's file name, so runs from the same
                            // file share one list.
                            if (!samples.TryGetValue(runResult.Run.FileName, out List<double> labels))
                            {
                                labels = new List<double>();
                                samples.Add(runResult.Run.FileName, labels);
                            }

                            labels.Add(residue);
                        }
                    }
                }
            }

            return results;
        }
    }
}
