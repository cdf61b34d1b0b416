/*
 * Identifies proteins in the runs of an experiment by matching digested peptides from the
 * experiment's proteins and from scrambled decoys against MS/MS spectra, and publishes the result.
 * Execute first reads each spectrum of each run. MS1 spectra are smoothed, peak-picked and
 * deconvoluted into charged isotopic profiles. Each usable MS2 spectrum is smoothed, peak-picked,
 * trimmed to its most intense peaks and linked to candidate parents taken from the latest
 * preceding MS1 deconvolution. A parallel pass over all proteins then matches peptide precursors
 * to those parents, counts fragment hits against the matched spectra and collects pairings; a
 * second parallel pass scores each pairing with OMSSAAlgorithm.EScore into a peptide-spectrum
 * match. Percolator is run over all matches before the per-protein results are saved and
 * announced.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using Microsoft.Practices.ServiceLocation;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Core.Utility;
using Proteomics.Processing.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;
using ObriRia.Processing.Steps;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Proteomics.Core;
using Accord.MachineLearning;
using Microsoft.Win32;
using System.Diagnostics;

namespace Proteomics.Processing
{
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MiddleDownProteinIdentificationRoutine2 : ProcessingRoutineBase
    {
        /// <summary>
        /// Shared with the "Peptide Generator" step so that user edits to its digestion and charge
        /// range reach Execute; Execute reads MinCharge and MaxCharge for both MS1 deconvolution
        /// and precursor matching.
        /// </summary>
        private readonly PeptideGenerator _peptideGenerator;
        /// <summary>
        /// Supplies the MS1 tolerance used by the precursor deconvolution and by the one-sided
        /// tolerance check when peptides are matched to parents.
        /// </summary>
        private readonly AccurateMassSelector _parentAccurateMassSelector;
        /// <summary>
        /// Supplies the MS/MS tolerance used by fragment-spectrum deconvolution and by the fragment
        /// matching walk.
        /// </summary>
        private readonly AccurateMassSelector _fragmentAccurateMassSelector;
        private readonly IProcessingStepSelector _msPeakPickers;
        private readonly IProcessingStepSelector _msmsPeakPickers;
        private readonly IProcessingStepSelector _msSmoothers;
        private readonly IProcessingStepSelector _msmsSmoothers;
        
        /// <summary>
        /// Orders profiles by mono-isotopic m/z only, ignoring charge. The range lookups that use
        /// it run against lists built in ascending m/z order: the MS1 deconvolution list and the
        /// sorted precursor key list.
        /// </summary>
        private readonly IComparer<IsotopicProfile> _isotopicProfileMZComparer = Comparer<IsotopicProfile>.Create((x, y) => x.MonoIsotopicMZ.CompareTo(y.MonoIsotopicMZ));

        /// <summary>
        /// Candidate peptide-spectrum pair gathered during the protein pass and consumed by the
        /// scoring pass. The one-letter members carry the counts and masses handed to
        /// OMSSAAlgorithm.EScore: y is the distinct fragment ions hit, n is the top-N peak count, v
        /// is the spectrum's peak count, h is the expected fragment count, t is the fragment
        /// tolerance and m is the uncharged peptide mass.
        /// </summary>
        private class OMSSAPairing
        {
            public double RT { get; set; }
            public int Index { get; set; }
            public double SpectrumPrecursorMass { get; set; }
            public Run Run { get; set; }
            public Peptide Peptide { get; set; }
            public int Charge { get; set; }
            public int n { get; set; }
            public int y { get; set; }
            public int v { get; set; }
            public double t { get; set; }
            public double m { get; set; }
            public int h { get; set; }
            /// <summary>
            /// Counts every fragment match, including repeated hits on the same fragment ion,
            /// whereas y counts distinct ions only.
            /// </summary>
            public int TotalNumHits { get; set; }
            /// <summary>
            /// True when at least one matched peak lies among the spectrum's top-N peaks.
            /// </summary>
            public bool MajorPeakFiltering { get; set; }
            /// <summary>
            /// Mean absolute ppm error over all fragment matches of this pairing.
            /// </summary>
            public double FragmentDeltaPPMError { get; set; }
            public OMSSAPairing() { }
        }

        /// <summary>
        /// An MS2 spectrum after smoothing and peak picking, together with its candidate parent
        /// profiles. RT, precursor and scan values are read from Info, which is the sample's
        /// spectrum info and not the smoothed spectrum.
        /// </summary>
        private class ProcessedSpectrum
        {
            public ProcessedSpectrum(Run run, IMassSpectrum info, IList<MSPeak> peaks, IList<MSPeak> topPeaks, IList<IsotopicProfile> possibleParents)
            {
                Run = run;
                Info = info;
                Peaks = peaks;
                TopPeaks = topPeaks;
                PossibleParents = possibleParents;
            }
            public IList<IsotopicProfile> PossibleParents { get; }
            public IList<MSPeak> Peaks { get; }
            /// <summary>
            /// Holds the most intense peaks re-sorted by m/z. When the spectrum has no more peaks
            /// than the top-N limit, this is the same list object as Peaks.
            /// </summary>
            public IList<MSPeak> TopPeaks { get; }
            public IMassSpectrum Info { get; }
            public Run Run { get; }

            public bool IsCentroid { get { return Info.IsCentroid; } }
            public IList<FragmentationMethod> FragmentationMethods { get { return Info.FragmentationMethods; } }
            /// <summary>
            /// This start RT, not the retention-time key of the pre-processing dictionary, is what
            /// the hit counter and the pairings use. Both sides read it through this property, so
            /// they always agree.
            /// </summary>
            public double RT { get { return Info.StartRT; } }
            public double PrecursorMass { get { return Info.PrecursorMass; } }
            public int PrecursorCharge { get { return Info.PrecursorCharge; } }
            public int Index { get { return Info.StartScanNumber; } }
        }


        [ImportingConstructor]
        public MiddleDownProteinIdentificationRoutine2(IServiceLocator serviceLocator, PeptideGenerator peptideGenerator, AccurateMassSelector parentAccurateMassSelector, AccurateMassSelector fragmentAccurateMassSelector,
           [ImportMany] IEnumerable<ISmoothing> msSmoothers,
           [ImportMany] IEnumerable<ISmoothing> msmsSmoothers,
           [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers,
           [ImportMany] IEnumerable<ISpectralPeakDetection> msmsPeakPickers
        ) 
        {
            // The generator instance is shared with the registered step, so the limits set below
            // are written into it on every construction, before the user edits them.
            _peptideGenerator = peptideGenerator;
            // A TrypsinDigestion is taken from the service locator when one is available;
            // otherwise the generator keeps its existing digestion.
            TrypsinDigestion trypsinDigestion = serviceLocator.GetInstance<TrypsinDigestion>();
            if (trypsinDigestion != null)
            {
                _peptideGenerator.Digestion = trypsinDigestion;
            }
            // Precursors are searched at charges MinCharge..MaxCharge, and MS1 deconvolution uses
            // the same range.
            _peptideGenerator.MinCharge = 1;
            _peptideGenerator.MaxCharge = 10;
            _peptideGenerator.MinPeptideLength = 4;
            _peptideGenerator.MaxPeptideLength = 75;
            // These m/z limits also feed the digestion mass window set in Execute: 300 up to 2000
            // × 10 = 20000.
            _peptideGenerator.MinMassRange = 300;
            _peptideGenerator.MaxMassRange = 2000;
            _parentAccurateMassSelector = parentAccurateMassSelector;
            _parentAccurateMassSelector.Name = "MS Accurate Mass Selector";
            _fragmentAccurateMassSelector = fragmentAccurateMassSelector;
            _fragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";

            // The smoother selectors get an extra true argument that the peak-picker selectors do
            // not. Execute copes with a null smoother by leaving the spectrum unsmoothed.
            _msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
            _msmsSmoothers = new ProcessingStepSelector("MS/MS Smoothing", msmsSmoothers, true);
            _msPeakPickers = new ProcessingStepSelector("MS Peak Picking", msPeakPickers);
            _msmsPeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", msmsPeakPickers);

            // The registration order fixes the order in which these steps are presented and
            // persisted with the routine.
            RegisterStep(new ProcessingStepSelector("Peptide Generator", _peptideGenerator));
            RegisterStep(new ProcessingStepSelector("MS Mass Accuracy", _parentAccurateMassSelector));
            RegisterStep(new ProcessingStepSelector("MS/MS Mass Accuracy", _fragmentAccurateMassSelector));
            RegisterStep(_msSmoothers);
            RegisterStep(_msPeakPickers);
            RegisterStep(_msmsSmoothers);
            RegisterStep(_msmsPeakPickers);
        }

        /// <summary>
        /// Fixed identifier returned as TypeId, so saved routines can be tied back to this class.
        /// </summary>
        public static string StaticTypeId { get { return "84f1bd28-e457-4194-a514-bf4e22a0754f"; } }

        public override string Name { get { return "Middle-Down Protein Identification (FAST)"; } }
        public override string Description { get { return "A protein identification routine which generates a list of proteins based on searching for large peptides in a mass spec file."; } }
        public override string TypeId { get { return StaticTypeId; } }
        public override IList<Tag> Tags { get { return new List<Tag> { Constants.ProteinIdentificationTag }; } }
        /// <summary>
        /// The routine is shown as active only while beta features are enabled in the performance
        /// settings.
        /// </summary>
        public override bool IsActive { get { return GlobalPerformanceSettings.Default.BetaFeaturesEnabled; } }

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // Only a full Experiment carries the runs, proteins and modifications read below; any
            // other type gets an error message and nothing is processed.
            if (!(experimentBase is Experiment))
            {
                EventAggregator.GetEvent<OutputEvent>().Publish($"------ ERROR: Cannot process the selected experiment type using '{Name}' ({DateTime.Now}) ------ ");
                return;
            }

            EventAggregator.GetEvent<ClearOutputEvent>().Publish(null);
            EventAggregator.GetEvent<OutputEvent>().Publish($"------ Processing Started ({DateTime.Now}) ------ ");
            ResetProgress(worker);
            var stopWatch = Stopwatch.StartNew();

            Experiment experiment = (Experiment)experimentBase;
            Result result = new Result($"{Name} Result ({DateTime.Now})", experiment);

            // The current selections are read once per run of Execute. A null smoother means no
            // smoothing. A null peak picker makes every spectrum of that MS level be skipped,
            // because the peak list comes back null.
            ISmoothing msSmoother = _msSmoothers.SelectedProcessingStep as ISmoothing;
            ISmoothing msmsSmoother = _msmsSmoothers.SelectedProcessingStep as ISmoothing;
            ISpectralPeakDetection msPeakPicker = _msPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
            ISpectralPeakDetection msmsPeakPicker = _msmsPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
            
            Thrash thrash = new Thrash();
            MSDeconv deconv = new MSDeconv();

            ResetProgress(worker);
            ReportProgress(worker, "Initializing");

            try
            {
                Dictionary<Run, IDictionary<double, List<IsotopicProfile>>> deconvolutedResults = new Dictionary<Run, IDictionary<double, List<IsotopicProfile>>>();
                Dictionary<Run, IDictionary<double, ProcessedSpectrum>> processedSpectrumDict = new Dictionary<Run, IDictionary<double, ProcessedSpectrum>>();

                // N for the top-N peak lists; it is also stored in each pairing as n.
                int numberOfTopOMSSAPeaks = OMSSAAlgorithm.DefaultTopNPeaks;
                // Digested peptides are produced at charge 1 only, and other charges are reached
                // by shifting the m/z later. The mass window runs from MinMassRange up to
                // MaxMassRange × MaxCharge, which covers the highest-charge precursor.
                _peptideGenerator.Digestion.MinPeptideCharge = 1;
                _peptideGenerator.Digestion.MaxPeptideCharge = 1;
                _peptideGenerator.Digestion.MinMassCharge = _peptideGenerator.MinMassRange;
                _peptideGenerator.Digestion.MaxMassCharge = _peptideGenerator.MaxMassRange * _peptideGenerator.MaxCharge;
                int file = 0;
                foreach (Run run in experiment.Runs)
                {
                    file++;
                    OutputText("- Loading data for run '" + run.Sample.FileName + "'...");
                    if (!run.Sample.DataProviderIsOpen)
                    {
                        if (run.Sample.DataProvider == null)
                        {
                            // When no provider is attached, the first registered provider whose
                            // TypeId matches the sample's provider type is used. First throws if
                            // none matches, and the outer catch reports that error.
                            run.Sample.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == run.Sample.DataProviderType);
                        }
                        run.Sample.OpenDataProvider();
                    }
                    OutputText($"- Data loaded for run '{run.Sample.FileName}'. Time elapsed: {stopWatch.Elapsed}.");

                    // Both dictionaries are keyed by retention time. rtDict holds processed MS2
                    // spectra and rtDeconvDict holds each MS1 deconvolution; each pair is
                    // registered per run before filling.
                    IDictionary<double, ProcessedSpectrum> rtDict = new ConcurrentDictionary<double, ProcessedSpectrum>();
                    IDictionary<double, List<IsotopicProfile>> rtDeconvDict = new ConcurrentDictionary<double, List<IsotopicProfile>>();
                    processedSpectrumDict.Add(run, rtDict);
                    deconvolutedResults.Add(run, rtDeconvDict);

                    IList<double> rts = run.Sample.GetRetentionTimes(null);

                    int numSpectra = rts.Count;
                    ResetProgress(worker);
                    SetProgressFinish(numSpectra);
                    ReportProgress(worker, $"Pre-processing data file {file}");

                    // Remembers the RT of the most recent MS1 spectrum in this run, so each MS2
                    // looks up parents in its preceding survey scan. It stays NaN until the first
                    // MS1 spectrum, and it is reset for each run.
                    double ms1RT = double.NaN;
                    foreach (double rt in rts)
                    {
                        long currentSpectra = IncrementProgress();
                        ReportProgress(worker, $"Pre-processing data file {file} ({currentSpectra}/{numSpectra})");
                        IMassSpectrum spectrum = run.Sample.GetSpectrum(rt, null);
                        bool isMS1 = spectrum.Level == "1";
                        // An MS2 spectrum that has a precursor mass but zero precursor charge is
                        // skipped entirely.
                        if (!isMS1 && spectrum.PrecursorMass > 0 && spectrum.PrecursorCharge == 0) continue;

                        ISmoothing smoother = isMS1 ? msSmoother : msmsSmoother;
                        if(!(smoother is null))
                        {
                            var smoothedData = smoother.Execute(spectrum);
                            // The smoothed values are rewrapped with the original spectrum, which
                            // keeps its metadata for the steps below.
                            spectrum = new MassSpectrum(smoothedData.XValues, smoothedData.YValues, spectrum);
                        }

                        ISpectralPeakDetection peakPicker = isMS1 ? msPeakPicker : msmsPeakPicker;
                        // Peaks are sorted by ascending m/z. The m/z-ordered matching walk later
                        // relies on this order.
                        List<MSPeak> peaks = peakPicker?.Execute(spectrum).OrderBy(item => item.MZ).ToList();
                        if (peaks == null || peaks.Count == 0) continue;

                        AccurateMassSelector massAccuracySelector = isMS1 ? _parentAccurateMassSelector : _fragmentAccurateMassSelector;
                        if (isMS1)
                        {
                            List<IsotopicProfile> deconvolutedValidPrecursors = new List<IsotopicProfile>();
                            // MS1 peaks are deconvoluted over the generator's charge range. The
                            // results are sorted by mono-isotopic m/z, so the list is ready for
                            // the comparer-based range lookups.
                            var deconvolutedMatchData = deconv.Deconvolute(peaks, _peptideGenerator.MinCharge, _peptideGenerator.MaxCharge, new MassTolerance()
                            {
                                Value = massAccuracySelector.MassTolerance,
                                Option = massAccuracySelector.MassToleranceOption
                            });
                            if (deconvolutedMatchData != null)
                            {
                                foreach (MSDeconvResult deconvolutedMatch in deconvolutedMatchData.OrderBy(item => item.MonoIsotopicMZ))
                                {
                                    deconvolutedValidPrecursors.Add(new IsotopicProfile(deconvolutedMatch.MonoIsotopicMZ, deconvolutedMatch.Charge));
                                }
                            }

                            // An entry is stored even when deconvolution finds nothing, so the
                            // parent lookup for later MS2 spectra always finds the key of the last
                            // MS1 spectrum kept.
                            rtDeconvDict.Add(rt, deconvolutedValidPrecursors);

                            ms1RT = rt;
                        }
                        else
                        {
                            if (!spectrum.IsCentroid && spectrum.PrecursorCharge > 1000)
                            {
                                List<MSPeak> extractedValuesList = new List<MSPeak>();

                                // Here the fragment peaks are deconvoluted at half the MS/MS
                                // tolerance. Each isotopic cluster is then replaced by a single
                                // peak at its charge-1 m/z, carrying the cluster's intensity. This
                                // lets the charge-1 theoretical fragments be matched directly.
                                var deconvolutedMatchData = deconv.Deconvolute(peaks, _peptideGenerator.MinCharge, _peptideGenerator.MaxCharge, new MassTolerance()
                                {
                                    Value = massAccuracySelector.MassTolerance / 2,
                                    Option = massAccuracySelector.MassToleranceOption
                                });

                                List<MSPeak> chargeOneDistibutionList = new List<MSPeak>();

                                if (deconvolutedMatchData != null)
                                {
                                    // first deisotope with charge one
                                    foreach (MSDeconvResult deconvolutedMatch in deconvolutedMatchData)
                                    {
                                        double mz = PeptideUtility.GetChargedMassFromDifferentCharge(deconvolutedMatch.MonoIsotopicMZ, deconvolutedMatch.Charge, 1);
                                        chargeOneDistibutionList.Add(new MSPeak(mz, deconvolutedMatch.Intensity, 0, 0, 0));
                                    }
                                }

                                extractedValuesList.AddRange(chargeOneDistibutionList);

                                // The converted peaks replace the picked peaks and are sorted
                                // again by m/z.
                                peaks = extractedValuesList.OrderBy(item => item.MZ).ToList();
                            }

                            List<MSPeak> omssaPreparedPeakList;
                            // Example with N = 100: a 250-peak spectrum keeps its 100 most intense
                            // peaks, re-sorted by m/z. A spectrum with 80 peaks keeps the same
                            // list object, so any matched peak counts as a top peak.
                            if (peaks.Count > numberOfTopOMSSAPeaks)
                            {
                                omssaPreparedPeakList = peaks.OrderByDescending(item => item.Intensity).Take(numberOfTopOMSSAPeaks).OrderBy(item => item.MZ).ToList();
                            }
                            else
                            {
                                omssaPreparedPeakList = peaks;
                            }

                            IList<IsotopicProfile> deconvolutedCandidateParents = null;
                            if (!double.IsNaN(ms1RT))
                            {
                                // Parents are the MS1 profiles whose mono-isotopic m/z lies within
                                // ±1.0 of the recorded precursor m/z. Profiles of any charge are
                                // kept.
                                List<IsotopicProfile> ms1DeconvolutedList = rtDeconvDict[ms1RT];
                                IsotopicProfile minProfile = new IsotopicProfile(spectrum.PrecursorMass - 1.0, 0);
                                IsotopicProfile maxProfile = new IsotopicProfile(spectrum.PrecursorMass + 1.0, 0);
                                deconvolutedCandidateParents = ms1DeconvolutedList.GetRange(minProfile, maxProfile, _isotopicProfileMZComparer).ToList();
                            }
                            // If there is no earlier MS1 spectrum, or no profile falls in the
                            // window, the recorded precursor m/z and charge become the only
                            // candidate parent.
                            if (deconvolutedCandidateParents == null || deconvolutedCandidateParents.Count == 0)
                            {
                                deconvolutedCandidateParents = new List<IsotopicProfile>() { new IsotopicProfile(spectrum.PrecursorMass, spectrum.PrecursorCharge) };
                            }

                            // Info comes from GetSpectrumInfo, while the stored peaks come from
                            // the processed spectrum.
                            ProcessedSpectrum processedSpectrum = new ProcessedSpectrum(run, run.Sample.GetSpectrumInfo(rt), peaks, omssaPreparedPeakList, deconvolutedCandidateParents);

                            rtDict.Add(rt, processedSpectrum);
                        }

                        // Cancellation stops the spectrum loop; the run's data provider is still
                        // closed before the run loop also stops.
                        if (worker.CancellationPending) break;
                    }

                    run.Sample.CloseDataProvider();
                    if (worker.CancellationPending) break;
                }

                // now make a list that has a keys the precursor observed deconvoluted and values of a list of processed spectra
                Dictionary<IsotopicProfile, List<ProcessedSpectrum>> orderedValidPrecursors = new Dictionary<IsotopicProfile, List<ProcessedSpectrum>>();
                // This inverts spectrum-to-parents into parent-to-spectra, so a peptide that
                // matches one parent profile reaches every MS2 spectrum that listed it.
                foreach (ProcessedSpectrum processedSpectrum in processedSpectrumDict.Values.SelectMany(rtDicts => rtDicts.Values))
                {
                    foreach (IsotopicProfile precursor in processedSpectrum.PossibleParents)
                    {
                        if (!orderedValidPrecursors.TryGetValue(precursor, out List<ProcessedSpectrum> spectraList))
                        {
                            spectraList = new List<ProcessedSpectrum>();
                            orderedValidPrecursors.Add(precursor, spectraList);
                        }
                        spectraList.Add(processedSpectrum);
                    }
                }

                // The parent keys are sorted by m/z for the range lookups in the protein pass.
                List<IsotopicProfile> orderedValidPrecursorsList = orderedValidPrecursors.Keys.OrderBy(mz => mz.MonoIsotopicMZ).ToList();

                Dictionary<double, List<ProcessedSpectrum>> rtOrderedProcessedSpectra = new Dictionary<double, List<ProcessedSpectrum>>();
                foreach (ProcessedSpectrum processedSpectrum in processedSpectrumDict.Values.SelectMany(rtDicts => rtDicts.Values))
                {
                    if (!rtOrderedProcessedSpectra.TryGetValue(processedSpectrum.PrecursorMass, out List<ProcessedSpectrum> spectraList))
                    {
                        spectraList = new List<ProcessedSpectrum>();
                        rtOrderedProcessedSpectra.Add(processedSpectrum.PrecursorMass, spectraList);
                    }
                    spectraList.Add(processedSpectrum);
                }
                List<double> sortedRtList = rtOrderedProcessedSpectra.Keys.OrderBy(mz => mz).ToList();

                ResetProgress(worker);
                ReportProgress(worker, "Searching protein library");

                // make decoys
                var decoyProteins = experiment.Proteins.Select(item => new Protein("DECOY | " + item.Name, StringUtility.ScrambleString(item.Sequence)) { IsDecoy = true });
                List<Protein> proteins = experiment.Proteins.Concat(decoyProteins).ToList();
                SetProgressFinish(proteins.Count);
                ConcurrentBag<OMSSAPairing> pairings = new ConcurrentBag<OMSSAPairing>();
                // For each run, the inner dictionary counts how many peptide-parent candidates
                // reached each spectrum RT. The counts are taken before the hit filters apply, and
                // the scoring pass reads them as NRT.
                ConcurrentDictionary<Run, ConcurrentDictionary<double, int>> runNDict = new ConcurrentDictionary<Run, ConcurrentDictionary<double, int>>();
                foreach (Run run in experiment.Runs)
                {
                    runNDict.TryAdd(run, new ConcurrentDictionary<double, int>());
                }
                // Proteins are searched in parallel, bounded by the usable-core setting. Results
                // are shared only through the concurrent pairings bag and the run counters.
                Parallel.ForEach(proteins, new ParallelOptions() { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (protein, state) =>
                {
                    if (worker.CancellationPending)
                    {
                        state.Break();
                    }
                    long currentSpectraCount = IncrementProgress();
                    ReportProgress(worker, $"Searching protein library ({currentSpectraCount}/{proteins.Count})");

                    foreach (Peptide peptide in protein.DigestProteinAndAssignModifications(experiment.AminoAcidModifications, _peptideGenerator.Digestion))
                    {
                        List<IsotopicProfile> possiblePrecursors = new List<IsotopicProfile>();
                        // Each peptide is tried at every charge in the generator range. Each trial
                        // keeps the parent profiles whose charge equals the trial charge and whose
                        // m/z is within the MS1 one-sided tolerance.
                        for (int charge = _peptideGenerator.MinCharge; charge <= _peptideGenerator.MaxCharge; charge++)
                        { 
                            // The charge-1 peptide m/z is shifted to the trial charge.
                            double chargedMonoIsotopicMZ = PeptideUtility.GetChargedMassFromDifferentCharge(peptide.MonoIsotopicMass, peptide.Charge, charge);
                            // Example: if the selector gives 0.0075 at a shifted m/z of 750.40,
                            // profiles are first taken between 749.40 and 751.40 by the comparer,
                            // and only those from 750.3925 to 750.4075 with the trial charge
                            // survive.
                            double parentTolerance = _parentAccurateMassSelector.GetMZToleranceForMassOneSide(chargedMonoIsotopicMZ);

                            IsotopicProfile minProfile = new IsotopicProfile(chargedMonoIsotopicMZ - 1.0, charge);
                            IsotopicProfile maxProfile = new IsotopicProfile(chargedMonoIsotopicMZ + 1.0, charge);
                            // The filter lambda gets its own copy of this iteration's charge
                            // value.
                            int tempCharge = charge;
                            possiblePrecursors.AddRange(orderedValidPrecursorsList.GetRange(minProfile, maxProfile, _isotopicProfileMZComparer).Where(profile => profile.Charge == tempCharge && profile.MonoIsotopicMZ >= chargedMonoIsotopicMZ - parentTolerance && profile.MonoIsotopicMZ <= chargedMonoIsotopicMZ + parentTolerance));
                        }

                        // possiblePrecursors still not guaranteed unique (e.g. peptide has charges 1-5 and possiblePrecursorsList 5+ and 3+)
                        if (!possiblePrecursors.Any()) continue;

                        // A parent found under more than one trial charge is searched only once.
                        possiblePrecursors = possiblePrecursors.Distinct().ToList();

                        int maxCharge = possiblePrecursors.Max(item => item.Charge);

                        // get list of observed precursors
                        List<ProcessedSpectrum> validSpectra = possiblePrecursors.SelectMany(precursor => orderedValidPrecursors[precursor]).ToList();

                        if (validSpectra.Count == 0) continue;

                        double unchargedMonoIsotopicPepMass = PeptideUtility.GetUnchargedMonoIsotopicMass(peptide);
                        // Stored in each pairing as t and passed to EScore; the matching walk
                        // below computes its own tolerance for each theoretical mass.
                        double fragmentTolerance = _fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(peptide.MonoIsotopicMass);

                        // Theoretical fragments are built once per fragmentation method named by
                        // the samples of the matched spectra. Every spectrum below then reuses
                        // them.
                        List<FragmentationMethod> fragmentationMethods = validSpectra.SelectMany(spec => spec.Run.Sample.MS2FragmentationMethods).Distinct().ToList();

                        Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>> fragMassesDict = new Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>>();
                        Dictionary<FragmentationMethod, List<FragmentIon>> fragmentDict = new Dictionary<FragmentationMethod, List<FragmentIon>>();
                        foreach (FragmentationMethod method in fragmentationMethods)
                        {
                            List<FragmentIon> fragmentList = new List<FragmentIon>();
                            // Fragments of type Unknown are dropped before matching.
                            IEnumerable<FragmentIon> rawFragments = PeptideUtility.GenerateFragmentIons(peptide, method, false).Where(item => item.Type != FragmentType.Unknown).ToList();

                            List<Tuple<double, int, FragmentIon>> tuples = new List<Tuple<double, int, FragmentIon>>();
                            foreach (FragmentIon currentFragmentIon in rawFragments)
                            {
                                fragmentList.Add(currentFragmentIon);
                                // Fragments are only placed at charge 1, converting each ion's m/z
                                // from its own charge. A fragment is listed once as an ion and
                                // once as an m/z tuple.
                                for (int charge = 1; charge <= 1; charge++)
                                {
                                    if (currentFragmentIon.Sequence.Length >= charge)
                                    {
                                        double mz = PeptideUtility.GetChargedMassFromDifferentCharge(
                                            currentFragmentIon.MonoIsotopicMass,
                                            currentFragmentIon.Charge,
                                            charge);

                                        tuples.Add(new Tuple<double, int, FragmentIon>(mz, charge, currentFragmentIon));

                                        // deal with +2, +3 ... isotopes
                                        int approxHighestIsotope = PeptideUtility.ApproximateIndexOfHighestIsotope(mz, charge);
                                        if (charge > 5)
                                        {
                                            tuples.Add(new Tuple<double, int, FragmentIon>(mz + approxHighestIsotope * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / charge, charge, currentFragmentIon));
                                        }
                                    }
                                }
                            }

                            // The tuples are sorted by m/z for the two-pointer walk against the
                            // peak list.
                            tuples.Sort((x, y) => x.Item1.CompareTo(y.Item1));

                            fragMassesDict.Add(method, tuples);
                            fragmentDict.Add(method, fragmentList);
                        }

                        // process each valid spectrum
                        foreach (IsotopicProfile precursor in possiblePrecursors)
                        {
                            int charge = precursor.Charge;

                            foreach (ProcessedSpectrum validSpectrum in orderedValidPrecursors[precursor])
                            {
                                IList<FragmentIon> expectedFragments;
                                // The expected-fragment count h uses the spectrum's own methods
                                // when it has any, and otherwise the methods of its sample.
                                if (validSpectrum.FragmentationMethods != null && validSpectrum.FragmentationMethods.Any())
                                {
                                    expectedFragments = validSpectrum.FragmentationMethods.SelectMany(method => fragmentDict[method]).ToList();
                                }
                                else
                                {
                                    expectedFragments = validSpectrum.Run.Sample.MS2FragmentationMethods.Distinct().SelectMany(method => fragmentDict[method]).ToList();
                                }
                                List<Tuple<double, int, FragmentIon>> expectedMasses = validSpectrum.Run.Sample.MS2FragmentationMethods.Distinct().SelectMany(method => fragMassesDict[method]).ToList();
                                // Incremented for every peptide-parent candidate that reaches this
                                // spectrum, whether or not the pairing passes the thresholds
                                // below.
                                runNDict[validSpectrum.Run].AddOrUpdate(validSpectrum.RT, 1, (rt, count) => count + 1);
                                int totalNumFragmentHits = 0;
                                double totalFragmentPPMError = 0;
                                HashSet<FragmentIon> fragmentIonHits = new HashSet<FragmentIon>();
                                bool majorPeakFiltering = false;
                                int lookupIndex = 0;
                                int congruentIndex = 0;
                                // Both the theoretical masses and the spectrum peaks are walked in
                                // ascending m/z. A theoretical mass below the current peak's
                                // window moves forward; a peak below the current theoretical
                                // window moves forward. On a match only the theoretical index
                                // moves, so one peak can match several theoretical masses.
                                while (lookupIndex < expectedMasses.Count && congruentIndex < validSpectrum.Peaks.Count)
                                {
                                    var lookupPoint = expectedMasses[lookupIndex];
                                    var congruentPoint = validSpectrum.Peaks[congruentIndex];

                                    double lookupMass = lookupPoint.Item1;
                                    // The tolerance is recomputed for each theoretical mass, since
                                    // the selector returns an m/z tolerance for a given mass.
                                    double delta = _fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(lookupMass);
                                    if(lookupMass + delta < congruentPoint.MZ)
                                    {
                                        lookupIndex++;
                                    }
                                    else if(lookupMass - delta > congruentPoint.MZ)
                                    {
                                        congruentIndex++;
                                    }
                                    else
                                    {
                                        // A match counts only when the fragment charge does not
                                        // exceed the spectrum's precursor charge.
                                        if(lookupPoint.Item2 <= validSpectrum.PrecursorCharge)
                                        {
                                            totalNumFragmentHits++;
                                            // Example: theoretical mass 500.000 and observed peak
                                            // 500.003 give 1e6 × 0.003 / 500 = 6 ppm added to the
                                            // running total.
                                            totalFragmentPPMError += (1e6 * Math.Abs((congruentPoint.MZ - lookupMass)) / lookupMass);
                                            if (validSpectrum.TopPeaks.Contains(congruentPoint))
                                            {
                                                majorPeakFiltering = true;
                                            }

                                            if (!fragmentIonHits.Contains(lookupPoint.Item3))
                                            {
                                                fragmentIonHits.Add(lookupPoint.Item3);
                                            }
                                        }
                                        lookupIndex++;
                                    }
                                }

                                // Stricter hit minimums apply to larger libraries, counting
                                // decoys. Example: 1500 targets give 3000 entries, which need at
                                // least 3 hits; 80 targets give 160 entries, which need 2 hits.
                                if (proteins.Count > 2000 && totalNumFragmentHits < 3) continue;

                                if (proteins.Count > 100 && totalNumFragmentHits < 2) continue;

                                // A pairing needs at least one distinct fragment ion. This also
                                // guarantees at least one counted hit, so the mean below never
                                // divides by zero.
                                if (fragmentIonHits.Count < 1) continue;

                                double fragmentDeltaPPMError = totalFragmentPPMError / totalNumFragmentHits;

                                OMSSAPairing pairing = new OMSSAPairing()
                                {
                                    MajorPeakFiltering = majorPeakFiltering,
                                    TotalNumHits = totalNumFragmentHits,
                                    FragmentDeltaPPMError = fragmentDeltaPPMError,
                                    y = fragmentIonHits.Count,
                                    n = numberOfTopOMSSAPeaks,
                                    m = unchargedMonoIsotopicPepMass,
                                    t = fragmentTolerance,
                                    v = validSpectrum.Peaks.Count,
                                    h = expectedFragments.Count,
                                    SpectrumPrecursorMass = validSpectrum.PrecursorMass,
                                    Charge = charge,
                                    RT = validSpectrum.RT,
                                    Index = validSpectrum.Index,
                                    Run = validSpectrum.Run,
                                    Peptide = peptide
                                };

                                pairings.Add(pairing);
                            }
                        }
                    }
                });

                // next, score each pairing
                ConcurrentDictionary<Protein, IEnumerable<PeptideSpectrumMatch>> proteinResults = new ConcurrentDictionary<Protein, IEnumerable<PeptideSpectrumMatch>>();
                ResetProgress(worker);
                SetProgressFinish(pairings.Count);
                ReportProgress(worker, "Scoring peptide-spectrum matches");
                Parallel.ForEach(pairings, new ParallelOptions() { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (pairing, state) =>
                {
                    if (worker.CancellationPending)
                    {
                        state.Break();
                    }
                    long currentPairings = IncrementProgress();
                    // With 100 or more pairings, progress is reported only on every (count /
                    // 100)-th increment; for 250 pairings, that is every second pairing.
                    if (pairings.Count >= 100)
                    {
                        if (currentPairings % (pairings.Count / 100) == 0)
                        {
                            ReportProgress(worker, $"Scoring peptide-spectrum matches ({currentPairings}/{pairings.Count})");
                        }
                    }
                    else
                    {
                        ReportProgress(worker, $"Scoring peptide-spectrum matches ({currentPairings}/{pairings.Count})");
                    }

                    // The counter holds how many candidates reached this spectrum during the
                    // protein pass, and EScore receives it together with the pairing's counts.
                    int NRT = runNDict[pairing.Run][pairing.RT];
                    Peptide peptide = pairing.Peptide;
                    double e = OMSSAAlgorithm.EScore(pairing.MajorPeakFiltering, NRT, pairing.y, pairing.h, pairing.n, pairing.v, pairing.t, pairing.m);
                    int charge = pairing.Charge;
                    // Peptides carry charge 1 from digestion, so their m/z is shifted to the
                    // pairing's charge before the precursor error is measured.
                    double chargedMonoIsoMass = PeptideUtility.GetChargedMassFromDifferentCharge(peptide.MonoIsotopicMass, peptide.Charge, charge);

                    int approximateHighestIsotope = PeptideUtility.ApproximateIndexOfHighestIsotope(chargedMonoIsoMass, charge);

                    double closestMass = double.MaxValue;
                    // move up isotopes in case real parent is not the monoisotopic mass
                    for (int isotope = 0; isotope <= approximateHighestIsotope + 2; isotope++)
                    {
                        // Each step adds one average isotope spacing divided by the charge. The
                        // signed ppm error with the smallest magnitude is kept. So if the recorded
                        // precursor sits on the first isotope, the isotope-1 term gives a
                        // near-zero error and becomes the reported PPM.
                        double newMass = chargedMonoIsoMass + isotope * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / charge;
                        double ppmMass = 1e6 * (newMass - pairing.SpectrumPrecursorMass) / pairing.SpectrumPrecursorMass;
                        if (Math.Abs(ppmMass) < Math.Abs(closestMass))
                        {
                            closestMass = ppmMass;
                        }
                    }

                    // The decoy flag comes from the peptide. The counts and errors gathered in the
                    // protein pass are copied onto the match.
                    var psm = new PeptideSpectrumMatch(peptide, pairing.Charge, pairing.Run, peptide.IsDecoy)
                    {
                        RT = pairing.RT,
                        E = e,
                        Scan = pairing.Index,
                        PPM = closestMass,
                        FragmentHits = pairing.y,
                        NumTheoreticalFragments = pairing.h,
                        NumConflictingResults = NRT,
                        NumPeaksInSpectrum = pairing.v,
                        PeakInTopN = pairing.MajorPeakFiltering,
                        ExperimentalMass = pairing.SpectrumPrecursorMass,
                        TotalFragmentPPMError = pairing.FragmentDeltaPPMError,
                        TotalNumberOfFragmentHits = pairing.TotalNumHits
                    };

                    ((ConcurrentBag<PeptideSpectrumMatch>)proteinResults.GetOrAdd(psm.Peptide.Protein,
                        new ConcurrentBag<PeptideSpectrumMatch>())).Add(psm);
                });

                if (!worker.CancellationPending)
                {
                    ResetProgress(worker);
                    SetProgressFinish(0);
                    ReportProgress(worker, "Running Percolator. This will take a few minutes...");

                    try
                    { 
                        // All matches from all proteins, targets and decoys alike, are passed to
                        // Percolator together.
                        PercolatorUtility.RunPercolator(proteinResults.Values.SelectMany(psm => psm), "no_enzyme", 0.01, 100, "random");
                    } catch(Exception ex)
                    {

                        // A Percolator failure is reported, and the results are still saved from
                        // the matches as they stand.
                        OutputText("Percolator Unsucessful");

                        ReportError(ex, stopWatch.Elapsed);
                        OutputText("Continuing without Percolator...");
                    }

                    var proteinsResultsSearched = proteinResults;


                    ResetProgress(worker);
                    SetProgressFinish(0);
                    ReportProgress(worker, "Saving to disk...");
                    // There is one ProteinResult per protein, target or decoy, that has at least
                    // one match; it has an empty peptide-identification list.
                    foreach (Protein protein in proteinsResultsSearched.Keys)
                    {
                        ProteinResult pair = new ProteinResult(protein, proteinResults[protein], new List<PeptideIdentification>());
                        result.RunResults.Add(pair);
                    }
                }

                // After a cancellation the method returns before anything is saved or added to the
                // experiment.
                if (worker.CancellationPending)
                {
                    OutputText($"CANCEL");
                    OutputText($"------ Processing Cancelled ({DateTime.Now.ToString()}) - Duration = {stopWatch.Elapsed.ToString()} ------");
                    EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Cancelled");
                    return;
                }

                OutputText($"------ Processing Completed ({DateTime.Now}) - Duration = {stopWatch.Elapsed} ------");
            }
            catch (Exception ex)
            {
                // Any exception during loading, searching or scoring is reported and ends
                // processing without a saved result.
                ReportError(ex, stopWatch.Elapsed);
                return;
            }
            
            // The routine's current settings are persisted with the result, and written to the
            // saved-routines store, before the result is saved.
            result.ProcessingRoutine = new PersistedProcessingRoutine(this);
            SavedRoutines.Write(result.ProcessingRoutine, PersistedProcessingRoutineType.Unknown);

            result.Save();
            experiment.Results.Add(result);

            // Listeners are told about the result, and asked to show it, only after it has been
            // saved and added to the experiment.
            EventAggregator.GetEvent<ResultAddedEvent>().Publish(result);
            EventAggregator.GetEvent<ViewResultsEvent>().Publish(result);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }
    }
}
