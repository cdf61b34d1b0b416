/*
 * Identifies proteins in middle-down mass spectrometry data by matching large theoretical peptides
 * against the MS/MS spectra of each run. The peptides are digested from the experiment's protein
 * sequences and from scrambled decoy copies of them. Execute loads each run, smooths and
 * peak-picks every spectrum in parallel, and builds lookup tables of peaks by m/z and retention
 * time that GeneratePSMs then reads. GeneratePSMs pairs each peptide with spectra whose precursor
 * m/z fits one of its isotope masses and whose precursor charge equals the peptide charge, then
 * matches multiply charged fragment ions against those spectra's peaks and scores each pairing
 * with OMSSAAlgorithm.EScore. The matches are grouped per protein, ordered by summed LogScore and
 * saved as a new result on the experiment, while the steps registered in the constructor supply
 * digestion, mass tolerances and the chosen smoother and peak picker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using Proteomics.Core;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;
using ObriRia.Processing.Steps;
using ProcessingStepSelector = SelvaTor.Core.Processing.ProcessingStepSelector;

namespace Proteomics.Processing
{
    /// <summary>
    /// Exported for composition as an IProcessingRoutine; NonShared gives each import its own
    /// instance, so the step settings made in the constructor belong to that instance only.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MiddleDownProteinIdentificationRoutine : ProcessingRoutineBase
    {
        /// <summary>
        /// Holds the digestion that GeneratePSMs passes to the protein digestion helper for every
        /// protein.
        /// </summary>
        private readonly PeptideGenerator _peptideGenerator;
        /// <summary>
        /// Supplies the one-sided m/z tolerance used when matching peptide isotope masses against
        /// precursor masses in GeneratePSMs.
        /// </summary>
        private readonly AccurateMassSelector _parentAccurateMassSelector;
        /// <summary>
        /// Supplies the one-sided m/z tolerance for fragment-to-peak matching and the tolerance
        /// handed to EScore.
        /// </summary>
        private readonly AccurateMassSelector _fragmentAccurateMassSelector;
        /// <summary>
        /// Kept as a field as well as registered, so Execute can read which peak picker the user
        /// selected.
        /// </summary>
        private readonly IProcessingStepSelector _msmsPeakPickers;
        /// <summary>
        /// Kept as a field as well as registered, so Execute can read which smoother the user
        /// selected.
        /// </summary>
        private readonly IProcessingStepSelector _msmsSmoothers;

        [ImportingConstructor]
        public MiddleDownProteinIdentificationRoutine(
            IServiceLocator serviceLocator,
            PeptideGenerator peptideGenerator,
            AccurateMassSelector parentAccurateMassSelector,
            AccurateMassSelector fragmentAccurateMassSelector,
            [ImportMany] IEnumerable<ISmoothing> msmsSmoothers,
            [ImportMany] IEnumerable<ISpectralPeakDetection> msmsPeakPickers)
        {
            _peptideGenerator = peptideGenerator;

            // A semi-specific ProC digestion replaces the generator's digestion only when the
            // locator returns one; otherwise the injected generator keeps its own.
            var semiSpecificProCDigestion = serviceLocator.GetInstance<SemiSpecificProCDigestion>();

            if (semiSpecificProCDigestion != null)
            {
                _peptideGenerator.Digestion = semiSpecificProCDigestion;
            }

            // Restricts the generator to charges 4 to 10, lengths of 20 to 75 residues and a mass
            // range of 300 to 1500.
            _peptideGenerator.MinCharge = 4;
            _peptideGenerator.MaxCharge = 10;
            _peptideGenerator.MinPeptideLength = 20;
            _peptideGenerator.MaxPeptideLength = 75;
            _peptideGenerator.MinMassRange = 300;
            _peptideGenerator.MaxMassRange = 1500;

            _parentAccurateMassSelector = parentAccurateMassSelector;

            // Both selectors share one type, so these names tell the two steps apart: the parent
            // one governs precursor matching, the fragment one MS/MS peak matching.
            _parentAccurateMassSelector.Name = "MS Accurate Mass Selector";

            _fragmentAccurateMassSelector = fragmentAccurateMassSelector;
            _fragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";

            _msmsSmoothers = new ProcessingStepSelector("MS/MS Smoothing", msmsSmoothers, true);
            _msmsPeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", msmsPeakPickers);

            RegisterStep(new ProcessingStepSelector("Peptide Generator", _peptideGenerator));
            RegisterStep(new ProcessingStepSelector("MS Mass Accuracy", _parentAccurateMassSelector));
            RegisterStep(new ProcessingStepSelector("MS/MS Mass Accuracy", _fragmentAccurateMassSelector));

            RegisterStep(_msmsSmoothers);
            RegisterStep(_msmsPeakPickers);
        }

        /// <summary>
        /// Constant identifier that TypeId returns for every instance of this routine.
        /// </summary>
        public static string StaticTypeId => "d9feb213-df96-44f5-a4e5-3245e22ee3d0";

        public override bool IsActive => false;

        public override string Name => "Middle-Down Protein Identification";

        public override string Description =>
            "A protein identification routine which generates a list of proteins based on searching for large peptides in a mass spec file.";

        public override string TypeId => StaticTypeId;

        public override IList<Tag> Tags
        {
            // Builds a new list on each call, holding only the protein identification tag.
            get { return new List<Tag> {Constants.ProteinIdentificationTag}; }
        }

        /// <summary>
        /// Searches every run of the experiment and, unless cancelled or failed, saves one Result.
        /// Only Experiment instances are accepted; any other ExperimentBase gets an error line in
        /// the output and the method returns without doing anything else.
        /// </summary>
        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            if (!(experimentBase is Experiment))
            {
                EventAggregator.GetEvent<OutputEvent>()
                    .Publish(
                        string.Format("------ ERROR: Cannot process the selected experiment type using '{0}' ({1}) ------ ",
                                      Name,
                                      DateTime.Now));
                return;
            }

            // Output is cleared only after the type check, so the error line published above stays
            // visible.
            EventAggregator.GetEvent<ClearOutputEvent>().Publish(null);

            EventAggregator.GetEvent<OutputEvent>()
                .Publish(string.Format("------ Processing Started ({0}) ------ ", DateTime.Now));

            ResetProgress(worker);

            // One stopwatch times the whole routine; its elapsed time appears in each run's load
            // message and in the final completion, cancel or error line.
            var stopWatch = System.Diagnostics.Stopwatch.StartNew();

            var experiment = (Experiment) experimentBase;

            // Created before the try block but saved only after it; the cancel and error paths
            // return without adding it to the experiment.
            var result = new Result(string.Format("{0} Result ({1})", Name, DateTime.Now), experiment);

            // The as casts yield null when nothing or another step type is selected. A null
            // smoother skips smoothing, and a null peak detector makes every spectrum return early
            // with no peaks, so nothing can be matched.
            var msmsSmoother = _msmsSmoothers.SelectedProcessingStep as ISmoothing;
            var msmsPeakDetector = _msmsPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;

            ResetProgress(worker);
            ReportProgress(worker, "Initializing");

            try
            {
                // Collects PSMs from all runs before they are grouped by protein.
                var results = new List<PeptideSpectrumMatch>();

                foreach (var run in experiment.Runs)
                {
                    OutputText("- Loading data for run '" + run.Sample.FileName + "'...");

                    // An already open provider is reused; otherwise one is picked by type id when
                    // the sample has none. First throws when no registered provider matches, which
                    // lands in the catch below and ends the routine.
                    if (!run.Sample.DataProviderIsOpen)
                    {
                        if (run.Sample.DataProvider == null)
                        {
                            run.Sample.DataProvider =
                                ServiceLocator.GetAllInstances<IDataProvider>()
                                    .First(item => item.TypeId == run.Sample.DataProviderType);
                        }

                        run.Sample.OpenDataProvider();
                    }

                    OutputText(string.Format("- Data loaded for run '{0}'. Time elapsed: {1}.",
                                             run.Sample.FileName,
                                             stopWatch.Elapsed));

                    ResetProgress(worker);
                    ReportProgress(worker, "Analysing Spectra");

                    // True when the file holds any MS1 scan; passed to GeneratePSMs, where both of
                    // its branches apply the same precursor charge check.
                    var hasMSdata = run.Sample.GetRetentionTimes(new DataExtractionSettings {MSLevel = "1"}).Any();

                    // Every spectrum with a positive precursor mass is treated as MS/MS; all
                    // others are left out of the search.
                    var unsortedMSMSSpectraInfos = run.Sample.GetRetentionTimes()
                                                      .Select(rt => run.Sample.GetSpectrumInfo(rt))
                                                      .Where(spectrum => spectrum.PrecursorMass > 0);

                    // Keyed by start retention time, which then serves as the spectrum's identity
                    // in every table below. ToDictionary throws on a repeated start time, and the
                    // catch then ends the routine.
                    var msmsSpectraInfos =
                        unsortedMSMSSpectraInfos.OrderBy(spectrum => spectrum.StartRT)
                                                .ToDictionary(spec => spec.StartRT, spec => spec);

                    // True only when every MS/MS spectrum is centroided, and also true when there
                    // are none. When false, fragments are searched at their estimated most
                    // abundant isotope instead of the monoisotopic mass.
                    var ms2IsCentroid = msmsSpectraInfos.Values.All(spec => spec.IsCentroid);

                    SetProgressFinish(msmsSpectraInfos.Count);

                    // Shared by the parallel loop, hence concurrent. The first table maps each
                    // peak to the retention time of its spectrum, the second each retention time
                    // to its peak count, and the third each retention time to the m/z values of
                    // its top N peaks.
                    IDictionary<MSPeak, double> peakRTDict = new ConcurrentDictionary<MSPeak, double>();
                    IDictionary<double, int> rtNumPeaksDict = new ConcurrentDictionary<double, int>();
                    IDictionary<double, double[]> rtTopnPeaksDict = new ConcurrentDictionary<double, double[]>();

                    // N for the top-N peak table and for EScore.
                    var numberOfTopOMSSAPeaks = OMSSAAlgorithm.DefaultTopNPeaks;

                    // Spectra are processed independently, and each iteration writes only its own
                    // retention time keys into the count and top-N tables.
                    Parallel.ForEach(msmsSpectraInfos.Values, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (specInfo, state) =>
                    {
                        // A cancel request ends the loop through Break rather than an exception.
                        if (worker.CancellationPending)
                        {
                            state.Break();
                        }

                        var i = (int)IncrementProgress();

                        // With 100 or more spectra, a message goes out at each multiple of
                        // count/100 using integer division, so 2,500 spectra report at 25, 50, 75
                        // and so on. Below 100, every spectrum reports, which also avoids a modulo
                        // by zero.
                        if (msmsSpectraInfos.Count >= 100)
                        {
                            if (i % (msmsSpectraInfos.Count / 100) == 0)
                            {
                                ReportProgress(worker, string.Format("Analyzing data file ({0}/{1})", i, msmsSpectraInfos.Count));
                            }
                        }
                        else
                        {
                            ReportProgress(worker, string.Format("Analyzing data file ({0}/{1})", i, msmsSpectraInfos.Count));
                        }

                        var rt = specInfo.StartRT;
                        var spectrum = run.Sample.GetSpectrum(rt);
                        if (msmsSmoother != null)
                        {
                            // The smoothed x and y values are wrapped into a new MassSpectrum that
                            // also takes the original spectrum.
                            var smoothedSpec = msmsSmoother.Execute(spectrum);
                            spectrum = new MassSpectrum(smoothedSpec.XValues, smoothedSpec.YValues, spectrum);
                        }

                        // Peaks are sorted by m/z. A spectrum without peaks is left out of all
                        // three tables, so it can never be matched later.
                        var peaks = msmsPeakDetector?.Execute(spectrum).OrderBy(item => item.MZ).ToList();
                        if (peaks == null || peaks.Count == 0)
                        {
                            return;
                        }

                        foreach (var peak in peaks)
                        {
                            // Records which spectrum each peak came from, because the peaks of all
                            // spectra are merged into one m/z-sorted list below.
                            peakRTDict.Add(peak, rt);
                        }

                        rtNumPeaksDict.Add(rt, peaks.Count);

                        // extract top n peaks peaks
                        if (peaks.Count > numberOfTopOMSSAPeaks)
                        {
                            // Keeps the m/z values of the N most intense peaks; a spectrum with N
                            // or fewer peaks keeps all of its values. GeneratePSMs tests matched
                            // peaks against this set to set PeakInTopN.
                            var topNMZs =
                                peaks.OrderByDescending(item => item.Intensity).Take(numberOfTopOMSSAPeaks).Select(item => item.MZ);
                            rtTopnPeaksDict.Add(rt, topNMZs.ToArray());
                        }
                        else
                        {
                            rtTopnPeaksDict.Add(rt, peaks.Select(item => item.MZ).ToArray());
                        }
                    });

                    // All peaks of the run in one m/z-sorted list, so a fragment's tolerance
                    // window can be found by a single range search across every spectrum.
                    var sortedPeaks = new List<MSPeak>(peakRTDict.Keys);
                    sortedPeaks.Sort(PeakMzComparer);

                    // generate a scrambled database as a decoy to estimate FDRs
                    var decoyProteins = from item in experiment.Proteins
                        select new Protein("DECOY | " + item.Name, StringUtility.ScrambleString(item.Sequence))
                        {
                            IsDecoy = true
                        };

                    // Targets and decoys are searched together as one list, and the decoy query
                    // runs once, when ToList builds that list. The returned bag is copied into
                    // results.
                    results.AddRange(GeneratePSMs(worker: worker,
                                                  run: run,
                                                  proteins: experiment.Proteins.Concat(decoyProteins).ToList(),
                                                  aminoAcidModifications: experiment.AminoAcidModifications,
                                                  sortedPeaks: sortedPeaks,
                                                  msmsSpectraInfos: msmsSpectraInfos,
                                                  peakRTDict: peakRTDict,
                                                  rtNumPeaksDict: rtNumPeaksDict,
                                                  rtTopnPeaksDict: rtTopnPeaksDict,
                                                  numberOfTopOMSSAPeaks: numberOfTopOMSSAPeaks,
                                                  hasMSdata: hasMSdata,
                                                  ms2IsCentroid: ms2IsCentroid).ToList());

                    // Checked after each run's search, so a cancel stops the loop before the next
                    // run is loaded.
                    if (worker.CancellationPending)
                    {
                        break;
                    }

                    run.Sample.CloseDataProvider();
                }

                ResetProgress(worker);
                SetProgressFinish(0);
                ReportProgress(worker, "Saving...");

                // Groups PSMs by the protein of their peptide, keeping each protein's PSMs in the
                // order they appear in results.
                var proteinResults = new Dictionary<Protein, List<PeptideSpectrumMatch>>();

                foreach (var psm in results)
                {
                    List<PeptideSpectrumMatch> psmList;

                    if (!proteinResults.TryGetValue(psm.Peptide.Protein, out psmList))
                    {
                        psmList = new List<PeptideSpectrumMatch>();

                        proteinResults.Add(psm.Peptide.Protein, psmList);
                    }

                    psmList.Add(psm);
                }

                // Proteins are ordered by the sum of their PSMs' LogScore, highest first: a
                // protein with PSMs scoring 3 and 4 (sum 7) comes before one with a single PSM
                // scoring 5. Decoy proteins with PSMs are ordered the same way as targets.
                foreach (var protein in proteinResults.Keys.OrderByDescending(protein =>
                                                                              proteinResults[protein].Sum(
                                                                                                          psm =>
                                                                                                              psm.
                                                                                                              LogScore)))
                {
                    // Each protein result carries all of its PSMs and an empty peptide
                    // identification list.
                    var pr = new ProteinResult(protein, proteinResults[protein], new List<PeptideIdentification>());
                    result.RunResults.Add(pr);
                }

                // A cancel still builds the protein results above but returns before saving, so
                // the experiment gets no result.
                if (worker.CancellationPending)
                {
                    OutputText("CANCEL");
                    OutputText("------ Processing Cancelled (" + DateTime.Now +
                               ") - Duration = " + stopWatch.Elapsed + " ------");
                    EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Cancelled");
                    return;
                }

                OutputText(string.Format("------ Processing Completed ({0}) - Duration = {1} ------", DateTime.Now,
                                         stopWatch.Elapsed));
            }
            catch (Exception ex)
            {
                // Any exception from loading, analysis or grouping is reported with the elapsed
                // time and ends the routine without saving.
                ReportError(ex, stopWatch.Elapsed);
                return;
            }

            // Attaches a persisted form of this routine to the result and writes it to the saved
            // identification routines before the result itself is saved.
            result.ProcessingRoutine = new PersistedProcessingRoutine(this);
            SavedRoutines.Write(result.ProcessingRoutine, PersistedProcessingRoutineType.IdentificationRoutine);
            result.Save();

            // Added to the experiment only after saving; the events that follow announce and
            // display the new result.
            experiment.Results.Add(result);

            EventAggregator.GetEvent<ResultAddedEvent>().Publish(result);
            EventAggregator.GetEvent<ViewResultsEvent>().Publish(result);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        /// <summary>
        /// Compares peaks by m/z alone. It serves both the sort in Execute and the range search in
        /// GeneratePSMs, whose bound peaks carry only an m/z.
        /// </summary>
        private static readonly Comparer<MSPeak> PeakMzComparer =
            Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));

        /// <summary>
        /// Runs two parallel passes. The first digests each protein and pairs its peptides with
        /// candidate spectra by precursor m/z and charge; the second matches each paired peptide's
        /// fragment ions against those spectra's peaks and scores them. The second pass starts only
        /// after the first ends, so the per-spectrum hit counts it reads are complete. Returns a
        /// ConcurrentBag whose order is not fixed.
        /// </summary>
        private IEnumerable<PeptideSpectrumMatch> GeneratePSMs(
            BackgroundWorker worker,
            Run run,
            ICollection<Protein> proteins,
            IEnumerable<AminoAcidModificationRule> aminoAcidModifications,
            IList<MSPeak> sortedPeaks,
            IDictionary<double, IMassSpectrum> msmsSpectraInfos,
            IDictionary<MSPeak, double> peakRTDict,
            IDictionary<double, int> rtNumPeaksDict,
            IDictionary<double, double[]> rtTopnPeaksDict,
            int numberOfTopOMSSAPeaks, bool hasMSdata, bool ms2IsCentroid)
        {
            // Maps each precursor m/z to the retention times of all spectra with exactly that
            // value, since several spectra can share one.
            var orderedPrecursors = new Dictionary<double, List<double>>();
            foreach (var specInfo in msmsSpectraInfos.Values)
            {
                List<double> rts;

                if (!orderedPrecursors.TryGetValue(specInfo.PrecursorMass, out rts))
                {
                    rts = new List<double>();
                    orderedPrecursors.Add(specInfo.PrecursorMass, rts);
                }
                rts.Add(specInfo.StartRT);
            }

            // Sorted precursor values for range search; the values it returns are used as keys
            // back into orderedPrecursors.
            var orderedPrecursorsList = orderedPrecursors.Keys.OrderBy(mz => mz).ToList();

            ResetProgress(worker);
            SetProgressFinish(proteins.Count);

            // Maps each peptide to the retention times of its candidate spectra; only peptides
            // with at least one candidate are added.
            var allPeptides = new ConcurrentDictionary<Peptide, ConcurrentBag<double>>();
            var rtPeptideHitCount = new ConcurrentDictionary<double, int>();

            // Every MS/MS retention time starts at zero so the count read for scoring never finds
            // a missing key.
            foreach (var rt in msmsSpectraInfos.Keys)
            {
                rtPeptideHitCount.TryAdd(rt, 0);
            }

            // Proteins are digested independently; the shared tables are concurrent because
            // different proteins can yield the same peptide and hit the same spectra.
            Parallel.ForEach(proteins, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (protein, state) =>
            {
                if (worker.CancellationPending)
                {
                    state.Break();
                }

                var i = (int) IncrementProgress();

                if (proteins.Count >= 100)
                {
                    if (i % (proteins.Count / 100) == 0)
                    {
                        ReportProgress(worker, string.Format("Digesting Proteins ({0}/{1})", i, proteins.Count));
                    }
                }
                else
                {
                    ReportProgress(worker, string.Format("Digesting Proteins ({0}/{1})", i, proteins.Count));
                }

                var generatedPeptides = ProteinUtility.DigestProteinAndAssignModifications(protein,
                                                                                           aminoAcidModifications,
                                                                                           _peptideGenerator.Digestion,
                                                                                           int.MaxValue,
                                                                                           int.MaxValue);

                foreach (var peptide in generatedPeptides)
                {
                    var highestIndex =
                        PeptideUtility.ApproximateIndexOfHighestIsotope(peptide.MonoIsotopicMass, peptide.Charge);

                    // search for the isotope masses up to two beyond the most abundant one
                    var potentialRTIndexes = new List<double>();
                    // Candidate isotope indexes run from the monoisotopic peak to two past the
                    // estimated most abundant one. Each step adds one average isotope spacing,
                    // divided by charge, to the peptide m/z, as in the scoring loop further down.
                    for (var j = 0; j <= highestIndex + 2; j++)
                    {
                        // Each test value gets its own tolerance from the parent selector. For
                        // example, with charge 5 and j = 2, the test m/z is the monoisotopic value
                        // plus two fifths of the isotope spacing.
                        var testMass = peptide.MonoIsotopicMass +
                                       j*IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes/peptide.Charge;
                        var tolerance = _parentAccurateMassSelector.GetMZToleranceForMassOneSide(testMass);
                        potentialRTIndexes.AddRange(SearchUtility.GetRange(orderedPrecursorsList,
                                                                           testMass - tolerance,
                                                                           testMass + tolerance));
                    }

                    // A peptide with no precursor in any window is dropped here and is never
                    // scored.
                    if (potentialRTIndexes.Any())
                    {
                        // Windows of neighbouring isotopes can overlap and return the same
                        // precursor twice; Distinct keeps it once, so its spectra are not counted
                        // twice for this peptide.
                        potentialRTIndexes = potentialRTIndexes.Distinct().ToList();
                        ConcurrentBag<double> rtSet;

                        // Two proteins that digest to an equal peptide on different threads can
                        // both miss the lookup; GetOrAdd then hands both the one stored set.
                        if (!allPeptides.TryGetValue(peptide, out rtSet))
                        {
                            rtSet = allPeptides.GetOrAdd(peptide, new ConcurrentBag<double>());
                        }

                        // Expands each matching precursor value into the retention times of all
                        // its spectra.
                        var rts = potentialRTIndexes.SelectMany(index => orderedPrecursors[index]);
                        foreach (var rt in rts)
                        {
                            // Both branches keep a spectrum only when its recorded precursor
                            // charge equals the peptide charge.
                            if (hasMSdata)
                            {
                                //Charge check from MS/MS
                                if (msmsSpectraInfos[rt].PrecursorCharge == peptide.Charge)
                                {
                                    rtSet.Add(rt);
                                    // This counter counts every peptide whose mass and charge fit
                                    // the spectrum at this retention time. It is later passed to
                                    // EScore and stored as NumConflictingResults. AddOrUpdate makes
                                    // the increment atomic across threads.
                                    rtPeptideHitCount.AddOrUpdate(rt, 1, (key, count) => count + 1);
                                }
                            }
                            else
                            {
                                //Charge check from MS/MS
                                if (msmsSpectraInfos[rt].PrecursorCharge == peptide.Charge)
                                {
                                    rtSet.Add(rt);
                                    rtPeptideHitCount.AddOrUpdate(rt, 1, (key, count) => count + 1);
                                }
                            }
                        }
                    }
                }
            });

            // Reached only after every protein is digested, so the hit counts per spectrum are
            // final when scoring reads them.
            ResetProgress(worker);
            SetProgressFinish(allPeptides.Count);
            ReportProgress(worker, "Calculating PSMs");

            var psms = new ConcurrentBag<PeptideSpectrumMatch>();

            // Each peptide is scored independently; the fragment tables declared inside the body
            // belong to this iteration only.
            Parallel.ForEach(allPeptides.Keys, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (peptide, state) =>
            {
                if (worker.CancellationPending)
                {
                    state.Break();
                }

                var i = (int) IncrementProgress();

                if (allPeptides.Count >= 100)
                {
                    if (i % (allPeptides.Count / 100) == 0)
                    {
                        ReportProgress(worker,
                                       string.Format("Calculating PSMs ({0}/{1})", i, allPeptides.Count));
                    }
                }
                else
                {
                    ReportProgress(worker,
                                   string.Format("Calculating PSMs ({0}/{1})", i, allPeptides.Count));
                }

                //Generate fragment ions
                var peptideFragmentIons = new Dictionary<double, List<FragmentIon>>();
                // Retention times of spectra in which at least one matched peak is among that
                // spectrum's top N by intensity.
                var peptidefragmentIonsWithPeaks = new HashSet<double>();
                // Copied into a set for quick membership tests while filtering peaks.
                var rtsForPeptide = new HashSet<double>(allPeptides[peptide]);

                var highestIndex = PeptideUtility.ApproximateIndexOfHighestIsotope(peptide.MonoIsotopicMass, peptide.Charge);

                // Fragment charges run from 1 to one below the peptide charge: a charge 5 peptide
                // tries charges 1, 2, 3 and 4.
                var multipleChargesForSingleChargedIons = new List<int>(peptide.Charge - 1);
                for (var chargeState = 1; chargeState < peptide.Charge; chargeState++)
                {
                    multipleChargesForSingleChargedIons.Add(chargeState);
                }

                // Fragments for the sample's MS/MS fragmentation methods, excluding non-standard
                // fragments; each is re-expressed at every allowed charge below.
                var singleChargedFragments =
                    PeptideUtility.GenerateFragmentIons(peptide, run.Sample.MS2FragmentationMethods)
                                  .Where(
                                         item =>
                                                 item.Type !=
                                                 SelvaTor.Core.Domain.IonType.NonStandardFragment)
                                  .ToList();

                var fragmentIonCounter = 0;
                foreach (var singleChargedFragment in singleChargedFragments)
                {
                    // A fragment takes only charges up to its residue count, so a three-residue
                    // fragment gets charges 1 to 3 at most.
                    foreach (
                        var charge in
                            multipleChargesForSingleChargedIons.Where(
                                                                      charge =>
                                                                              singleChargedFragment.Sequence.Length >=
                                                                              charge))
                    {
                        // Counts every charged fragment tried, whether matched or not; the total
                        // is the theoretical fragment count for every spectrum of this peptide.
                        fragmentIonCounter++;

                        var chargedFragment = new FragmentIon
                        {
                            Sequence = singleChargedFragment.Sequence,
                            Charge = charge,
                            Type = singleChargedFragment.Type,
                            Number = singleChargedFragment.Number,
                            AminoAcidStart = singleChargedFragment.AminoAcidStart,
                            AminoAcidStop = singleChargedFragment.AminoAcidStop,
                            ElementalModificationSites =
                                    singleChargedFragment.ElementalModificationSites,
                            MonoIsotopicMass =
                                    PeptideUtility.GetChargedMassFromDifferentCharge(
                                                                                     singleChargedFragment.
                                                                                           MonoIsotopicMass,
                                                                                     singleChargedFragment.Charge,
                                                                                     charge)
                        };

                        double fragmentMass = chargedFragment.MonoIsotopicMass;

                        // For profile data, the fragment is searched at its estimated most
                        // abundant isotope: index k adds k isotope spacings divided by the
                        // fragment charge. Centroided data keep the monoisotopic value.
                        if (!ms2IsCentroid)
                        {
                            var index = PeptideUtility.ApproximateIndexOfHighestIsotope(
                                                                                        chargedFragment.
                                                                                              MonoIsotopicMass,
                                                                                        chargedFragment.Charge);
                            fragmentMass = chargedFragment.MonoIsotopicMass +
                                           (index*IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes/
                                            chargedFragment.Charge);
                        }

                        // Get peaks within tolerance and append them to the dictionary
                        var lowerMzBound = new MSPeak(fragmentMass - _fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(chargedFragment.MonoIsotopicMass), 0, 0, 0, 0);
                        var upperMzBound = new MSPeak(fragmentMass + _fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(chargedFragment.MonoIsotopicMass), 0, 0, 0, 0);

                        // The window is centred on the searched value, but its half-width comes
                        // from the monoisotopic mass. The bounds are placeholder peaks so
                        // PeakMzComparer can compare them with real ones. The search covers all
                        // peaks of the run, and peaks from spectra not paired with this peptide
                        // are filtered out below.
                        var peaksWithMzRange = SearchUtility.GetRange(sortedPeaks, lowerMzBound, upperMzBound, PeakMzComparer).ToList();

                        if (peaksWithMzRange.Any())
                        {
                            var peakSpectrumKeyIndexes = new HashSet<double>();
                            var peakSpectrumKeyIndexesToPeaks = new Dictionary<double, List<MSPeak>
                            >();

                            //Adding this peak to its parent lists
                            foreach (var peak in peaksWithMzRange)
                            {
                                // Every peak in sortedPeaks came from peakRTDict's keys, so this
                                // lookup always finds its spectrum.
                                var rt = peakRTDict[peak];

                                // we are looking at a peak which corresponds to a peptide with a candidate precursor mass
                                if (rtsForPeptide.Contains(rt))
                                {
                                    //If this peak is in topN
                                    if (!peptidefragmentIonsWithPeaks.Contains(rt) &&
                                        rtTopnPeaksDict[rt].Contains(peak.MZ))
                                    {
                                        // An exact m/z comparison works here because the top-N
                                        // values were taken from the same peak objects.
                                        peptidefragmentIonsWithPeaks.Add(rt);
                                    }

                                    List<MSPeak> peaks;
                                    if (!peakSpectrumKeyIndexesToPeaks.TryGetValue(rt, out peaks))
                                    {
                                        peaks = new List<MSPeak>();
                                        peakSpectrumKeyIndexesToPeaks.Add(rt, peaks);
                                    }
                                    peaks.Add(peak);

                                    if (!peakSpectrumKeyIndexes.Contains(rt))
                                    {
                                        peakSpectrumKeyIndexes.Add(rt);
                                    }
                                }
                            }

                            // A fragment is added once per spectrum even when several of that
                            // spectrum's peaks fall in its window, so the list length counts
                            // matched fragments, not peaks.
                            foreach (var peakSpectrumKeyIndex in peakSpectrumKeyIndexes)
                            {
                                List<FragmentIon> fragmentIonMasses;
                                if (!peptideFragmentIons.TryGetValue(peakSpectrumKeyIndex, out fragmentIonMasses))
                                {
                                    fragmentIonMasses = new List<FragmentIon>();
                                    peptideFragmentIons.Add(peakSpectrumKeyIndex, fragmentIonMasses);
                                }

                                fragmentIonMasses.Add(chargedFragment);
                            }
                        }
                    }
                }

                //Calculate PSM
                foreach (var peakSpectrumKey in peptideFragmentIons.Keys)
                {
                    var spec = msmsSpectraInfos[peakSpectrumKey];

                    // True when any matched peak of this spectrum is among its top N; it is stored
                    // as PeakInTopN.
                    var isTopThreeOMSSA = peptidefragmentIonsWithPeaks.Contains(peakSpectrumKey);

                    // Number of peptide hits counted at this spectrum during digestion, this
                    // peptide included.
                    var hitsAtCurrentRT = rtPeptideHitCount[peakSpectrumKey];

                    var fragmentHits = peptideFragmentIons[peakSpectrumKey].Count;

                    var numTheoreticalPeaks = fragmentIonCounter;

                    var numPeaksInSpectrum = rtNumPeaksDict[peakSpectrumKey];

                    // The tolerance passed to EScore is taken at the peptide's monoisotopic mass,
                    // not per fragment.
                    var mzTolerance =
                        _fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(peptide.MonoIsotopicMass);

                    var uncharged = PeptideUtility.GetUnchargedMonoIsotopicMass(peptide);
                    var numTopN = numberOfTopOMSSAPeaks;

                    try
                    {
                        var escore = OMSSAAlgorithm.EScore(isTopThreeOMSSA,
                                                           hitsAtCurrentRT,
                                                           fragmentHits,
                                                           numTheoreticalPeaks,
                                                           numTopN,
                                                           numPeaksInSpectrum,
                                                           mzTolerance,
                                                           uncharged);

                        // Picks the isotope whose m/z is closest to the precursor and keeps its
                        // signed ppm error. For example, a test m/z of 1000.010 against a
                        // precursor of 1000.000 gives +10 ppm. Starting at double.MaxValue ensures
                        // the first isotope always replaces it.
                        var ppmDiff = double.MaxValue;
                        for (var isotope = 0; isotope <= highestIndex + 2; isotope++)
                        {
                            var testMass = peptide.MonoIsotopicMass +
                                           isotope*IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes/
                                           peptide.Charge;
                            var candidatePpmDiff = 1000000*((testMass) - spec.PrecursorMass)/(spec.PrecursorMass);
                            if (Math.Abs(candidatePpmDiff) < Math.Abs(ppmDiff))
                            {
                                ppmDiff = candidatePpmDiff;
                            }
                        }

                        // Every field comes from values gathered above, and the decoy flag is
                        // taken from the peptide.
                        psms.Add(new PeptideSpectrumMatch(peptide, peptide.Charge, run, peptide.IsDecoy)
                        {
                            RT = peakSpectrumKey,
                            E = escore,
                            Scan = spec.StartScanNumber,
                            PPM = ppmDiff,
                            FragmentHits = fragmentHits,
                            NumTheoreticalFragments = numTheoreticalPeaks,
                            NumConflictingResults = hitsAtCurrentRT,
                            NumPeaksInSpectrum = numPeaksInSpectrum,
                            PeakInTopN = isTopThreeOMSSA
                        });
                    }
                    catch (ArgumentException)
                    {
                        // The OMSSA Score failed, the PSM should be dropped.
                    }
                }
            });

            // Its order depends on thread timing; the caller copies it to a list.
            return psms;
        }
    }
}
