/*
 * Shows one run result in a property grid, with attributes deciding which members appear and under
 * which category, and offers two export commands that build CSV text and write it through a save
 * dialog. Fragment removal does not act directly: it publishes an undoable command whose do and
 * undo halves edit the owning state's excluded fragment hashes. Each half then flags the run for
 * MS2 extraction and recalculation and raises ReprocessingEvent. UpdateEvent is the separate
 * signal for redrawing without reprocessing. The CSV builders are internal and free of dialogs,
 * and the command handlers wrap them with file selection and writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using System.ComponentModel;
using System.IO;
using CLApp.Core.Domain;
using Ookii.Dialogs.Wpf;
using ObriRia.Core.Domain;
using CLApp.Modules.Validation.PropertyGridEditors;

namespace CLApp.Modules.Validation
{
    /// <summary>
    /// Wraps a run result for the validation module.
    /// </summary>
    public class RunResultValidationWrapper : ViewModelBase
    {

        #region Fields

        /// <summary>
        /// Used only to publish the undoable command in RemovePSMFragment; unlike runResult it is
        /// not checked for null here.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;

        #endregion        

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RunResultValidationWrapper"/> class.
        /// </summary>
        public RunResultValidationWrapper(RunResult runResult, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // A null run result raises ArgumentException naming the parameter.
            RunResult = runResult ?? throw new ArgumentException("Run result cannot be null", nameof(runResult));

            // Both commands are bound once here to private handlers that build the CSV and prompt
            // for a file.
            ExportPSMInfo = new Microsoft.Practices.Prism.Commands.DelegateCommand(OnExportPSMInfo);
            ExportReplicateRatios = new Microsoft.Practices.Prism.Commands.DelegateCommand(OnExportReplicateRatios);
        }

        #endregion

        #region Purpose and Properties

        /// <summary>
        /// Gets the wrapped run result.
        /// </summary>
        [Browsable(false)]
        public RunResult RunResult { get; }

        /// <summary>
        /// Event raised when a PSM was updated.
        /// </summary>
        [Browsable(false)]
        public EventHandler UpdateEvent { get; set; }

        /// <summary>
        /// Event raised when reprocessing is triggered.
        /// </summary>
        [Browsable(false)]
        public EventHandler ReprocessingEvent { get; set; }

        #endregion

        #region Data Properties

        /// <summary>
        /// Gets the run name.
        /// </summary>
        [DisplayName("Run")]
        [Category("1. Info")]
        [ReadOnly(true)]
        public string RunName => RunResult.FileName;

        /// <summary>
        /// Gets the total labelling measured for this run result.
        /// </summary>
        [DisplayName("Total labelling")]
        [Category("2. Data")]
        [ReadOnly(true)]
        public double PeptideLabelling => RunResult.PeptideLabelling;

        /// <summary>
        /// Get/Set whether this run is used in the protein calculations.
        /// </summary>
        [DisplayName("Used in Calculations")]
        [Category("2. Data")]
        public bool? IsUsedInCalculation
        {
            get => RunResult.IsUsedInCalculation;
            set
            {
                // Writes through to the run result, so the change is visible to anything else
                // holding it.
                RunResult.IsUsedInCalculation = value;
                NotifyPropertyChanged(() => IsUsedInCalculation);
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Action used to export the PSM info.
        /// </summary>
        [Category("3. Actions")]
        [Editor(typeof(ExportPSMInfoActionEditor), typeof(ExportPSMInfoActionEditor))]
        public Microsoft.Practices.Prism.Commands.DelegateCommand ExportPSMInfo { get; set; }

        /// <summary>
        /// Action used to export the replicate ratios.
        /// Hidden from the property grid.
        /// </summary>
        [Browsable(false)]
        [Category("3. Actions")]
        [Editor(typeof(ExportReplicateRatiosActionEditor), typeof(ExportReplicateRatiosActionEditor))]
        public Microsoft.Practices.Prism.Commands.DelegateCommand ExportReplicateRatios { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Removes a PSM fragment from the results.
        /// </summary>
        public void RemovePSMFragment(CLPSM psm, FragmentIdentification fragment)
        {
            // The first delegate applies the exclusion and the second reverts it; each looks up
            // the owning state afresh instead of capturing it.
            _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(
                () =>
                {
                    // The PSM must belong to one of this run's states; FirstOrDefault returns null
                    // otherwise and the next line would throw.
                    var state = RunResult.States.Values.FirstOrDefault(item => item.PSMs.Contains(psm));
                    // The per-PSM list is created on the first exclusion for that PSM.
                    if (!state.ExcludedPSMFragments.TryGetValue(psm, out var fragments))
                    {
                        fragments = new List<string>();
                        state.ExcludedPSMFragments.Add(psm, fragments);
                    }

                    // The exclusion is stored as the fragment's hash string; excluding the same
                    // fragment twice adds the hash twice.
                    fragments.Add(fragment.GetFragmentHash());

                    // Both flags are set before ReprocessingEvent is raised so handlers see a run
                    // already marked as needing MS2 extraction and recalculation.
                    RunResult.RequiresMS2Extraction = true;
                    RunResult.RequiresReCalculations = true;

                    RaiseReprocessingEvent();
                },
                () =>
                {
                    var state = RunResult.States.Values.FirstOrDefault(item => item.PSMs.Contains(psm));
                    if (state.ExcludedPSMFragments.TryGetValue(psm, out var fragments))
                    {
                       // List.Remove drops only the first matching hash; an emptied list stays in
                       // the dictionary.
                       fragments.Remove(fragment.GetFragmentHash());
                    }

                    // Undo flags the run the same way, since restoring a fragment changes the same
                    // inputs.
                    RunResult.RequiresMS2Extraction = true;
                    RunResult.RequiresReCalculations = true;

                    RaiseReprocessingEvent();
                }));
        }

        /// <summary>
        /// Displays updates.
        /// </summary>
        public void UpdateVisuals()
        {
            // Same effect as RaiseUpdateEvent, exposed publicly; handlers receive null event args.
            UpdateEvent?.Invoke(this, null);
        }

        protected void RaiseReprocessingEvent()
        {
            ReprocessingEvent?.Invoke(this, null);
        }

        protected void RaiseUpdateEvent()
        {
            UpdateEvent?.Invoke(this, null);
        }

        private void OnExportPSMInfo()
        {
            // The CSV is built before the dialog opens, so cancelling discards it.
            var csv = GetPSMInfoCsv();
            // Save the csv file containing the PSM info
            var sfd = new VistaSaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };

            var result = sfd.ShowDialog();
            if (result == true && !String.IsNullOrEmpty(sfd.FileName))
            {
                // ChangeExtension replaces the chosen extension: "out.csv" and "out" both become
                // "out.psms.csv".
                File.WriteAllText(Path.ChangeExtension(sfd.FileName, ".psms.csv"), csv.ToString());
            }
        }

        /// <summary>
        /// The PSM info as CSV text: a header line, then one line per PSM of the run result.
        /// </summary>
        internal StringBuilder GetPSMInfoCsv()
        {
            var csv = new StringBuilder();
            // These fifteen fixed columns match the first fifteen values added per PSM below; ion
            // columns are appended after them.
            var headers = new List<string>() { "run", "protein", "state", "reagent", "sequence", "start", "stop", "charge", "num_labels", "monoisotopic_mz", "rt", "scan", "max_spectrum_intensity", "conditioning_intensity", "used_in_calculation" };
            var ionTypes = new List<IonType>();

            // Per PSM: max spectrum intensity, conditioning intensity, and fragment slots keyed by
            // (label count, fragment number, ion type) mapped to (peak intensity, conditioned).
            var data = new Dictionary<CLPSM, Tuple<double, double, Dictionary<Tuple<int, int, IonType>, Tuple<double, bool>>>>();
            foreach (var csIdAndState in RunResult.States)
            {
                var state = csIdAndState.Value;

                foreach (var psm in state.PSMs)
                {
                    var d = new Dictionary<Tuple<int, int, IonType>, Tuple<double, bool>>();
                    // The indexer throws KeyNotFoundException if a PSM has no entry in
                    // PSMFragments.
                    var fragments = state.PSMFragments[psm];
                    // Both intensities come from the first fragment; a PSM with no fragments gets
                    // NaN for each.
                    double maxIntensity = fragments.Any() ? fragments.First().MaxSpectrumIntensity : double.NaN;
                    double conditioningIntensity = fragments.Any() ? fragments.First().MinIntensityForCalculations : double.NaN;

                    foreach (var fragment in fragments)
                    {
                        // Only ion types actually seen in some PSM get columns, so the column set
                        // depends on the data.
                        if (!ionTypes.Contains(fragment.Fragment.Type))
                        {
                            ionTypes.Add(fragment.Fragment.Type);
                        }

                        var key = new Tuple<int, int, IonType>(fragment.NumLabels, fragment.Fragment.Number, fragment.Fragment.Type);
                        // Dictionary.Add throws if two fragments share label count, number and ion
                        // type.
                        d.Add(key, new Tuple<double, bool>(fragment.Peak.Intensity, fragment.IsConditioned));
                    }

                    var value = new Tuple<double, double, Dictionary<Tuple<int, int, IonType>, Tuple<double, bool>>>(maxIntensity, conditioningIntensity, d);

                    data.Add(psm, value);
                }
            }

            // Sorting fixes one order that both the header loop and the value loop below iterate.
            ionTypes.Sort();

            foreach (var ionType in ionTypes)
            {
                // Label counts 0 to 2 only; fragments with three or more labels get no column. Two
                // ion types on a 10-residue peptide add 2 × 3 × 10 = 60 columns, 75 in total.
                for (int i = 0; i < 3; i++)
                {
                    headers.AddRange(CreateIonTypeHeaders(RunResult.Peptide.Sequence.Length, ionType, i));
                }
            }

            csv.Append(PrepareCSVLine(headers));
            foreach (var item in data)
            {
                var line = new List<object>();

                var psm = item.Key;
                var value = item.Value;
                var d = value.Item3;

                line.Add(RunResult.FileName);
                line.Add(RunResult.Peptide.Protein.Name);
                // State and reagent come from the run, so every line carries the same values
                // regardless of which state held the PSM.
                line.Add(RunResult.Run.StateReagentPair.ProteinState.Name);
                line.Add(RunResult.Run.StateReagentPair.Reagent.Name);
                line.Add(RunResult.Peptide.SequenceWithModifications);
                line.Add(RunResult.Peptide.AminoAcidStart);
                line.Add(RunResult.Peptide.AminoAcidStop);
                line.Add(RunResult.Peptide.Charge);
                line.Add(psm.Reagents.Count);
                line.Add(psm.ExperimentalMass);
                line.Add(psm.RT);
                line.Add(psm.Scan);
                line.Add(value.Item1);
                line.Add(value.Item2);
                line.Add(psm.IsUsedInCalculation);

                foreach (var ionType in ionTypes)
                {
                    for (var i = 0; i < 3; i++)
                    {
                        for (var j = 0; j < RunResult.Peptide.Sequence.Length; j++)
                        {
                            // Fragment numbers are 1-based, matching the header names from
                            // CreateIonTypeHeaders.
                            var number = j + 1;
                            var slot = new Tuple<int, int, IonType>(i, number, ionType);

                            if (d.TryGetValue(slot, out var intensities))
                            {
                                var intensity = intensities.Item1;
                                var isConditioned = intensities.Item2;

                                var stringValue = intensity.ToString();

                                if (isConditioned)
                                {
                                    // A conditioned peak is bracketed, e.g. 1520.5 becomes
                                    // "[1520.5]".
                                    stringValue = "[" + stringValue + "]";
                                }

                                line.Add(stringValue);
                            }
                            else
                            {
                                // A slot with no fragment is written as NaN, keeping the column
                                // count equal to the header.
                                line.Add(double.NaN);
                            }
                        }
                    }
                }

                // Each line is appended with its own trailing newline by PrepareCSVLine.
                csv.Append(PrepareCSVLine(line));
            }
            return csv;
        }

        private void OnExportReplicateRatios()
        {
            // Built before the dialog, as in OnExportPSMInfo.
            var result = GetReplicateRatiosCsv();

            var sfd = new Ookii.Dialogs.Wpf.VistaSaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
            };

            var dialogResult = sfd.ShowDialog();
            if (dialogResult == true && !String.IsNullOrEmpty(sfd.FileName))
            {
                // The chosen name is forced to end in ".ratios.csv".
                File.WriteAllText(Path.ChangeExtension(sfd.FileName, ".ratios.csv"), result.ToString());
            }
        }

        /// <summary>
        /// The forward and backward jumper ratios as two CSV lines.
        /// </summary>
        internal StringBuilder GetReplicateRatiosCsv()
        {
            StringBuilder result = new StringBuilder();
            // Each row starts with a label followed by comma-separated ratios; the two rows can
            // differ in length, and the second row has no trailing newline.
            result.Append("a/b/c");
            for (int i = 0; i < RunResult.ForwardJumperResidueRatios.Length; i++)
            {
                result.Append("," + RunResult.ForwardJumperResidueRatios[i].ToString());
            }

            result.AppendLine();
            result.Append("x/y/z");
            for (int i = 0; i < RunResult.BackwardJumperResidueRatios.Length; i++)
            {
                result.Append("," + RunResult.BackwardJumperResidueRatios[i].ToString());
            }

            return result;
        }

        private IList<string> CreateIonTypeHeaders(int sequenceLength, IonType ionType, int numLabels)
        {
            var headers = new List<string>();

            for (int i = 1; i <= sequenceLength; i++)
            {
                // Formats the ion type's text, the 1-based position and the label count, e.g.
                // position 3 with one label gives the ion type followed by "3_1".
                headers.Add(string.Format("{0}{1}_{2}", ionType, i, numLabels));
            }

            return headers;
        }

        private string PrepareCSVLine(IEnumerable<object> elements)
        {
            // Every value, including numbers, is wrapped in double quotes via string.Format, and
            // values are formatted with the current culture.
            return string.Join(",", elements.Select(item => string.Format("\"{0}\"", item))) + Environment.NewLine;
        }

        #endregion

    }
}
