/*
 * Builds a filtered, exportable view of one Result's protein results. FilterRunResults rebuilds
 * RunResults from Result.RunResults. It applies the FDR cutoff, the ambiguity, best-PSM-per-scan
 * and decoy flags, then publishes the rows to the peptides table. Each filter setter and every
 * PeptideDeletedEvent re-runs that filter, so RunResults is replaced wholesale rather than edited
 * in place. The commands hand export and transition picking to post-processing dialogs over the
 * event aggregator, or write TSV and CSV files directly. All exports take only proteins, and
 * peptides within them, whose SelectedForExport flag is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Events;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Modules.Results.PostProcessing.PRMExport;
using Proteomics.Processing.PostProcessing;
using Ookii.Dialogs.Wpf;
using System.IO;
using Proteomics.Modules.Results.Events;
using Proteomics.Core;
using SelvaTor.Core.Extensions;
using System.Text;
using Proteomics.Core.Utility;
using System.Globalization;
using ObriRia.Core.Domain;

namespace Proteomics.Modules.Results.Views
{
    /// <summary>
    /// Holds the filter state in private fields and exposes the filtered ProteinResultWrapper rows
    /// plus the commands bound by the view.
    /// </summary>
    public class ProteinRunResultsViewModel : ViewModelBase
    {
        public ProteinRunResultsViewModel(Result result, IEventAggregator ea)
        {
            // The aggregator must be stored before FilterRunResults runs, because the filter
            // publishes UpdatePeptidesTableEvent at its end.
            _eventAggregator = ea;

            Result = result;

            RunResults = new ObservableCollection<ProteinResultWrapper>();
            // Default FDR cutoff of 0.05; ambiguous peptides are also hidden by default since
            // _showAmbiguous starts false.
            _fdrCutoff = 0.05;
            _bestPSMPerScan = false;
            _showDecoys = false;

            // The first pass runs with HasTransitions still false, so no protein-level Q filter
            // applies and every protein with a passing PSM is included.
            FilterRunResults();

            // HasTransitions can only be judged from the built wrappers, so it is derived after
            // the first pass.
            HasTransitions = RunResults.Any(rr =>
                rr.Transitions.Any());
            if (HasTransitions)
            {
                // Re-filters so the protein-level condition Q < cutoff now applies; without this
                // second pass proteins above the cutoff would stay listed.
                FilterRunResults();
            }

            ReProcessTransitions = new DelegateCommand(OnReProcessTransitions);
            ExportTransitions = new DelegateCommand(OnExportTransitions);
            ExportPRMTransitions = new DelegateCommand(OnExportPRMTransitions);
            ExportPeptides = new DelegateCommand(OnExportPeptides);
            ShowAll = new DelegateCommand(OnShowAll);
            SelectAll = new DelegateCommand(SelectAllProteinsForExport);
            DeSelectAll = new DelegateCommand(DeSelectAllProteinsForExport);

            // Any deleted peptide triggers a full re-filter so removed identifications drop out of
            // the rows.
            _eventAggregator.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted);

            // Publishes an action for the processing module to run, registering
            // PickTransitionsData so the re-process dialog event raised later has a handler.
            _eventAggregator.GetEvent<AccessProcessingModuleEvent>().Publish(
                    (ProcessingModule pm) =>
                    {
                        pm.SubscribePostProcessingEvent<PickTransitionsData>();
                    }
            );

            // Same registration for ExportData, used by the PRM export command.
            _eventAggregator.GetEvent<AccessProcessingModuleEvent>().Publish(
                (ProcessingModule pm) =>
                {
                    pm.SubscribePostProcessingEvent<ExportData>();
                }
            );
        }
        public DelegateCommand ShowAll { get; set; }

        public DelegateCommand ReProcessTransitions { get; set; }

        public DelegateCommand ExportTransitions { get; set; }

        public DelegateCommand ExportPRMTransitions { get; set; }

        public DelegateCommand ExportPeptides { get; set; }

        public event EventHandler ItemsUpdated;

        public ObservableCollection<ProteinResultWrapper> RunResults
        {
            get;
            private set;
        }

        public DelegateCommand SelectAll { get; set; }

        public DelegateCommand DeSelectAll { get; set; }

        /// <summary>
        /// Derived from RunResults, so FilterRunResults and SetExportSelectionOfProteins raise its
        /// change notification by hand.
        /// </summary>
        public int NumberOfRunResults
        {
            get
            {
                return RunResults.Count;
            }
        }

        public Result Result { get; }

        public ProteinResultWrapper SelectedRunResult { get; set; }

        public double ECutoff { get; private set; }

        public IEnumerable<PeptideIdentificationWrapper> PeptideResults
        {
            // Reads through SelectedRunResult, which must be set before this property is read.
            get { return SelectedRunResult.PeptideIdentifications; }
        }

        /// <summary>
        /// The cutoff is strict: with 0.05, a PSM whose Q is exactly 0.05 is dropped. It filters
        /// PSMs always, and proteins too when HasTransitions is true.
        /// </summary>
        public double FDRCuttoff
        {
            get { return _fdrCutoff; }
            set
            {
                _fdrCutoff = value;
                NotifyPropertyChanged(() => FDRCuttoff);
                FilterRunResults();
            }
        }

        /// <summary>
        /// When false, peptide identifications flagged IsAmbiguous are skipped before their PSMs
        /// are looked at.
        /// </summary>
        public bool ShowAmbiguousPeptides
        {
            get { return _showAmbiguous; }
            set
            {
                _showAmbiguous = value;
                NotifyPropertyChanged(() => ShowAmbiguousPeptides);
                FilterRunResults();
            }
        }
        /// <summary>
        /// When true, each scan of a sample file contributes only one PSM across the whole result;
        /// see FilterRunResults.
        /// </summary>
        public bool BestPSMPerScan
        {
            get { return _bestPSMPerScan; }
            set
            {
                _bestPSMPerScan = value;
                NotifyPropertyChanged(() => BestPSMPerScan);
                FilterRunResults();
            }
        }

        /// <summary>
        /// Decoy proteins are removed after grouping, so toggling this does not change which PSMs
        /// are claimed for a scan.
        /// </summary>
        public bool ShowDecoys
        {
            get { return _showDecoys; }
            set
            {
                _showDecoys = value;
                NotifyPropertyChanged(() => ShowDecoys);
                FilterRunResults();
            }
        }

        private void OnReProcessTransitions()
        {
            // Builds a new Result from the current one and gives that, not the shown Result, to
            // the transition-picking dialog.
            Result r = new Result(Result);

            OpenPostProcessingDialogEventArgs<PickTransitionsData> e =
                new OpenPostProcessingDialogEventArgs<PickTransitionsData>()
                {
                    Data = new PickTransitionsData()
                    {
                        Result = r
                    },
                    Experiment = r.Experiment
                };

            _eventAggregator.GetEvent<PostProcessingDialogStartedEvent<PickTransitionsData>>().Publish(e);
        }

        /// <summary>
        /// Hands the chosen file name and the selected peptides to the ExportData post-processing
        /// dialog instead of writing the file here.
        /// </summary>
        private void OnExportPRMTransitions()
        {
            VistaSaveFileDialog dialog = new VistaSaveFileDialog();

            dialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            dialog.AddExtension = true;
            dialog.DefaultExt = ".tsv";

            // A cancelled or closed save dialog yields null or false, and both end the command.
            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            OpenPostProcessingDialogEventArgs<ExportData> e =
                new OpenPostProcessingDialogEventArgs<ExportData>()
                {
                    Data = new ExportData()
                    {
                        FileName = dialog.FileName,
                        PeptideResults = RunResults.Where(p => p.SelectedForExport).SelectMany(pr => pr.PeptideIdentifications.Where(pid => pid.SelectedForExport)).ToList(),
                        Result = Result
                    },
                    Experiment = Result.Experiment
                };

            _eventAggregator.GetEvent<PostProcessingDialogStartedEvent<ExportData>>().Publish(e);

        }

        /// <summary>
        /// Writes transitions of selected, non-ambiguous peptides to a TSV file. RT reference
        /// transitions also go to a second file next to it.
        /// </summary>
        private void OnExportTransitions()
        {
            //export peptide identifications, including their transitions
            double minScore = 0;

            FilterPeptidesDialogViewModel filterPeptidesDialogViewModel = new FilterPeptidesDialogViewModel();
            FilterPeptidesDialog filterPeptidesDialog = new FilterPeptidesDialog(filterPeptidesDialogViewModel);

            // Cancelling the score dialog aborts before the save dialog is shown.
            if (filterPeptidesDialog.ShowDialog().Value)
            {
                minScore = filterPeptidesDialogViewModel.MinScore;
            }
            else
            {
                return;
            }
      
            VistaSaveFileDialog dialog = new VistaSaveFileDialog();

            dialog.Filter = "TSV files (*.tsv)|*.tsv|All files (*.*)|*.*";
            dialog.AddExtension = true;
            dialog.DefaultExt = ".tsv";

            if (!dialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // Flattens the selected peptides of the selected proteins and keeps the non-ambiguous
            // ones with LogScore at or above the minimum. It then turns each peptide's transitions
            // into records and collapses records that share a PrimaryKey. The SelectedForExport
            // test is repeated in the third Where and has no extra effect.
            List<TransitionGroupRecord> exportTransitions = RunResults.Where(p => p.SelectedForExport)
                .SelectMany(pr => pr.PeptideIdentifications.Where(pid => pid.SelectedForExport))
                .Where(p => p.NonAmbiguous && p.SelectedForExport && (p.LogScore >= minScore)).SelectMany(p =>
                p.Identification.Transitions).Select(tgm => new TransitionGroupRecord(tgm)).DistinctBy(tgm => tgm.PrimaryKey).ToList();

            TransitionGroup.WriteToTSV(exportTransitions, dialog.FileName);

            //if there are RT transitions to export, export those too
            List<TransitionGroupRecord> rtReferenceTransPeps = exportTransitions.Where(t => t.IsRTReference).ToList();
            if (Result.GivenRTReferenceTransitions?.Any() == true)
            {
                rtReferenceTransPeps.AddRange(Result.GivenRTReferenceTransitions);
            }
            // The second file is written only when there is at least one reference transition.
            if (rtReferenceTransPeps.Any())
            {
                // Example: a chosen file run.tsv gives run_RTNormalizationKeyPeptides.tsv in the
                // same folder, keeping the chosen extension.
                var fileExt = Path.GetExtension(dialog.FileName);
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(dialog.FileName);
                TransitionGroup.WriteToTSV(rtReferenceTransPeps, Path.Combine(Path.GetDirectoryName(dialog.FileName),
                    fileNameWithoutExt + "_RTNormalizationKeyPeptides" + fileExt));
            }
        }

        /// <summary>
        /// Builds a CSV of peptide identifications filtered by score and absolute PPM in memory,
        /// then asks where to save it.
        /// </summary>
        private void OnExportPeptides()
        {
            double minScore = 0;
            double maxPPM = 20;
            bool useIndexedRT = false;

            FilterPeptidesDialogViewModel filterPeptidesDialogViewModel = new FilterPeptidesDialogViewModel();
            FilterPeptidesDialog filterPeptidesDialog = new FilterPeptidesDialog(filterPeptidesDialogViewModel);

            if (filterPeptidesDialog.ShowDialog().Value)
            {
                minScore = filterPeptidesDialogViewModel.MinScore;
                maxPPM = filterPeptidesDialogViewModel.MaxPPM;
                // The dialog's MergePeptides flag switches the export to indexed RT. It also drops
                // the per-run column and merges rows that differ only by run.
                useIndexedRT = filterPeptidesDialogViewModel.MergePeptides;
            }
            else
            {
                return;
            }

            // Write CSV
            var sb = new StringBuilder();

            var headers = new List<string>()
            {
                "ID",
                "Protein",
                "Start",
                "Stop",
                "Sequence",
                "z",
                "m/z",
                "RT",
                "E",
                "PPM",
                "MS1 P-value",
                "MS1 Chi-Squared",
                "MS1 Spectral Density",
                "MS1 Spectral Complexity",
                "MS1 Total Intensity",
                "Non Ambiguous"
            };

            // The Run column sits at index 1 only for per-run export; the row builder inserts
            // FileName at the same index to stay aligned.
            if (!useIndexedRT)
            {
                headers.Insert(1, "Run");
            }

            // Max sweeping function count
            var maxSweepingFunctionTVExtensionCount = RunResults.Where(p => p.SelectedForExport)
                .SelectMany(pr => pr.PeptideIdentifications).Where(p => p.SelectedForExport)
                .Select(item => item.Identification.DeuteriumExpansionSweepingFunction?.AreasDifferences?.Count ?? 0)
                .DefaultIfEmpty(0).Max() / 2;
            if (maxSweepingFunctionTVExtensionCount > 0)
            {
                // The headers are sized by the largest count, so peptides with fewer values must
                // still fill that many columns through GetSweepingFunctionValues.
                headers.AddRange(FeatureHelper.GetSweepingFunctionHeaders(maxSweepingFunctionTVExtensionCount));
            }

            sb.Append(string.Join(",", headers) + Environment.NewLine);

            // Keeps selected peptides with LogScore >= minScore and |PPM| <= maxPPM, for example
            // -12 passes a 20 limit. It merges rows sharing protein, charge, modified sequence and
            // RT, using IndexedRT when merging, and sorts by ascending E.
            var peps = RunResults.Where(p => p.SelectedForExport).SelectMany(pr => pr.PeptideIdentifications).Where(p =>
                    p.SelectedForExport && (p.LogScore >= minScore) && Math.Abs(p.PPM) <= maxPPM).DistinctBy(p => $"{p.ProteinName}_{p.Charge}_{p.Identification.Peptide.ModifiedSequence}_{(useIndexedRT ? p.IndexedRT : p.RT)}").OrderBy(item => item.E);

            // IDs run 1, 2, 3 in E order and are assigned after filtering, so they have no gaps.
            int id = 0;

            foreach (var pep in peps)
            {
                id++;

                // Decimal values use the invariant culture so the decimal mark is always a dot and
                // cannot clash with the comma separator.
                var row = new List<string>()
                    {
                        id.ToString(),
                        pep.ProteinName,
                        pep.Start.ToString(),
                        pep.Stop.ToString(),
                        pep.Sequence,
                        pep.Charge.ToString(),
                        pep.MonoisotopicMass.ToString(CultureInfo.InvariantCulture)
                    };

                // Use RT or IRT
                row.Add((useIndexedRT ? pep.IndexedRT : pep.RT).ToString(CultureInfo.InvariantCulture));

                row.Add(pep.E.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.PPM.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.MS1PValue.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.MS1ChiSquared.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.MS1PeakDensity.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.MS1SpectralComplexity.ToString(CultureInfo.InvariantCulture));
                row.Add(pep.MS1TotalIntensity.ToString(CultureInfo.InvariantCulture));
                // The column is "Non Ambiguous", so the flag is negated from IsAmbiguous.
                row.Add((!pep.Identification.IsAmbiguous).ToString());

                if (!useIndexedRT)
                {
                    row.Insert(1, pep.FileName);
                }

                if (maxSweepingFunctionTVExtensionCount > 0)
                {
                    row.AddRange(FeatureHelper.GetSweepingFunctionValues(pep.Identification, maxSweepingFunctionTVExtensionCount));
                }

                sb.Append(string.Join(",", row) + Environment.NewLine);
            }

            VistaSaveFileDialog dialog = new VistaSaveFileDialog();

            dialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
            dialog.AddExtension = true;
            dialog.DefaultExt = ".csv";

            // The CSV text is already built; cancelling here discards it without writing.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                File.WriteAllText(dialog.FileName, sb.ToString());
            }
        }

        /// <summary>
        /// Sends every filtered row to the peptides table, ignoring SelectedRunResult.
        /// </summary>
        public void OnShowAll()
        {
            _eventAggregator.GetEvent<UpdatePeptidesTableEvent>().Publish(RunResults.ToList());
        }

        public void SelectAllProteinsForExport()
        {
            SetExportSelectionOfProteins(true);
        }

        public void DeSelectAllProteinsForExport()
        {
            SetExportSelectionOfProteins(false);
        }

        /// <summary>
        /// Sets the export flag on every current row, then raises change notifications so bound
        /// views refresh.
        /// </summary>
        private void SetExportSelectionOfProteins(bool value)
        {
            foreach (ProteinResultWrapper aProteinResultWrapper in RunResults)
            {
                aProteinResultWrapper.SelectedForExport = value;
            }

            NotifyPropertyChanged(() => RunResults);
            NotifyPropertyChanged(() => NumberOfRunResults);
        }

        /// <summary>
        /// Shows "FDR &lt;" when the cutoff also filters proteins, and "PSM FDR &lt;" when it
        /// filters only PSMs.
        /// </summary>
        public string FDRLabel { get { return HasTransitions ? "FDR <" : "PSM FDR <"; } }

        private double _fdrCutoff;
        private bool _bestPSMPerScan;
        private bool _showAmbiguous;
        private bool _showDecoys;

        /// <summary>
        /// Rebuilds RunResults from scratch. It groups the PSMs that pass per protein, and proteins
        /// with no passing PSM never appear.
        /// </summary>
        private void FilterRunResults()
        {
            RunResults.Clear();

            var proteinDictionary = new Dictionary<Proteomics.Core.Domain.ProteinResult, (List<PeptideIdentification>, List<PeptideSpectrumMatch>)>();

            // Keyed by sample file name and scan number, and shared across all proteins. The first
            // protein to reach a scan claims it, and later PSMs for that scan are skipped.
            HashSet<Tuple<string, int>> usedScans = new HashSet<Tuple<string, int>>();

            // A.  Iterate protein results of the opened result.
            foreach (ProteinResult proteinResult in Result.RunResults.Where(pr => !HasTransitions || pr.Q < _fdrCutoff))
            {
                // B.  Iterate peptide ids within the respective protein result.
                foreach (var peptideId in proteinResult.PeptideIdentifications.Where(p => _showAmbiguous || (!p.IsAmbiguous)))
                {
                    // Ascending E means the lowest-E PSM of a peptide is the one that claims a
                    // scan under best-PSM-per-scan.
                    foreach (var psm in peptideId.PeptideSpectrumMatches.Where(psm => psm.Q < _fdrCutoff).OrderBy(psm => psm.E))
                    {
                        if(_bestPSMPerScan)
                        {
                            Tuple<string, int> scanId = new Tuple<string, int>(psm.Run.Sample.FileName, psm.Scan);
                            if(usedScans.Contains(scanId))
                            {
                                continue;
                            }
                            else
                            {
                                usedScans.Add(scanId);
                                // A claimed PSM without a protein is tied to the protein that
                                // claimed it, and an existing link is kept.
                                if (psm.ProteinResult == null)
                                {
                                    psm.ProteinResult = proteinResult;
                                }
                            }
                        }

                        // A protein enters the dictionary only with its first passing PSM.
                        if (!proteinDictionary.TryGetValue(proteinResult, out var peptideList))
                        {
                            peptideList = (new List<PeptideIdentification>(), new List<PeptideSpectrumMatch>());
                            proteinDictionary.Add(proteinResult, peptideList);
                        }
                        peptideList.Item2.Add(psm);
                        // The peptide is added once per passing PSM, so a peptide with three
                        // passing PSMs appears three times in Item1, paired index by index with
                        // Item2.
                        peptideList.Item1.Add(peptideId);
                    }
                }
            }

            // Decoys are dropped only at this step, after scan claims were made, so a decoy can
            // still take a scan from a later target protein.
            foreach (var kvp in proteinDictionary.Where(kvp => _showDecoys || (!kvp.Key.IsDecoy)))
            {
                var peptides = kvp.Value.Item1;
                var psms = kvp.Value.Item2;
                RunResults.Add(new ProteinResultWrapper(
                    runResult: kvp.Key,
                    pids: peptides,
                    psms: psms
                ));
            }

            // ItemsUpdated passes null as its event args.
            ItemsUpdated?.Invoke(this, null);
            NotifyPropertyChanged(() => RunResults);
            NotifyPropertyChanged(() => NumberOfRunResults);
            // Publishes only the selected row when one is set, otherwise all rows, so the peptides
            // table follows the new filter.
            _eventAggregator
                .GetEvent<UpdatePeptidesTableEvent>()
                .Publish(SelectedRunResult == null ? RunResults.ToList() : new List<ProteinResultWrapper> { SelectedRunResult });
        }

        /// <summary>
        /// The setter only notifies; it does not re-filter, which is why the constructor calls
        /// FilterRunResults again itself.
        /// </summary>
        public bool HasTransitions
        {
            get { return _hasTransitions; }
            set
            {
                _hasTransitions = value;
                NotifyPropertyChanged(() => HasTransitions);
            }
        }

        bool _hasTransitions;
        readonly IEventAggregator _eventAggregator;

        private void OnPeptideDeleted(PeptideIdentification obj)
        {
            FilterRunResults();
        }
    }
}
