namespace CrossLink.Core.Domain
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Text;

    using CrossLink.Processing.Steps;

    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Indexing;
    using SelvaTor.Core.Processing;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;

    using ObriRia.Core.Domain;

    /// <summary>The CrossLinkPeptideGenerator interface.</summary>
    public interface ICrossLinkPeptideGenerator : IProcessingStep
    {
        /// <summary>Gets or sets the ElutionTimeSelector used to chunk all possible cross-linked peptides.</summary>
        ElutionTimeSelector ElutionTimeSelector { get; set; }

        /// <summary>Gets or sets the tools used to search the MS data.</summary>
        MSDataTools MSTools { get; set; }

        /// <summary>Gets or sets the tools used to process the MS2 data.</summary>
        MSDataTools MS2Tools { get; set; }

        /// <summary>Gets or sets a string creating a list on events that occur while this processing step is executing.</summary>
        StringBuilder Log { get; set; }

        /// <summary>Gets or sets the minimum mass range of searched precursors.</summary>
        double MinMassRange { get; set; }

        /// <summary>Gets or sets the maximum mass range of searched precursors.</summary>
        double MaxMassRange { get; set; }

        /// <summary>Gets or sets the Lower MS isolation window.</summary>
        double IsolationWindowLower { get; set; }

        /// <summary>Gets or sets the Upper MS isolation window.</summary>
        double IsolationWindowUpper { get; set; }

        /// <summary>Gets or sets the minimum charge state to consider when fitting precursors.</summary>
        int MinCharge { get; set; }

        /// <summary>Gets or sets the maximum charge state to consider when fitting precursors.</summary>
        int MaxCharge { get; set; }

        /// <summary>Gets a value indicating whether to use the reported charge state if there's a charge state reassignment.</summary>
        bool UseReportedCharge { get; }

        /// <summary>Gets or sets a <see cref="int"/>, specifying maximum number of spectral peaks to consider in candidate spectra alignment.</summary>
        int TopN { get; set; }

        /// <summary>Gets or sets a value indicating whether to allow MS In-Source Fragmentation.</summary>
        bool InSourceFragmentation { get; set; }

        /// <summary>
        /// Gets or sets the MS Level to filter the precursors to consider from.
        /// </summary>
        string PrecursorMSLevel { get; set; }

        /// <summary>
        /// Gets or sets the MS Level to filter the precursors spectra to consider for MS2 fragmentation alignment.
        /// This is intended to allow for alignment using MSn spectra.
        /// </summary>
        string FragmentMSLevel { get; set; }

        /// <summary>Gets or sets an int, specifying the relative intensity threshold in terms of percentage tolerated. e.g. 90 is a threshold of 90%, and would only consider peaks of intensity 90% or higher </summary>
        int RelativeIntensityThreshold { get; set; }

        /// <summary>Generate all possible site-array candidates of linked peptide matches for this run to consider.</summary>
        /// <param name="bw">Tell-tale.</param>
        /// <param name="exp">Experment to be processed.</param>
        /// <param name="run">Run from experiment to be processed.</param>
        /// <param name="ets">Precursor library that enables fast chunking of precursor RTs into retention time windows.</param>
        /// <param name="dbr">Stores database of peptides to generate site pairs from.</param>
        /// <param name="ms1Tools">Tools used for functionality and visuaization for the msLevel=1 data.</param>
        /// <param name="ms2Tools">Tools used for functionality and visuaization for the msLevel=2 data.</param>
        /// <returns>Collection of candidate matches.</returns>
        (List<RunResult> candidateRunResults, int events, IDictionary<double, int> rtsMap, int CandidatePeptidesPriorToPresearch) CreateCrossLinkSearchDatabase(
            BackgroundWorker bw, 
            Experiment exp, 
            IRun run, 
            ElutionTimeSelector ets, 
            IPeptideDatabaseCreator dbr, 
            MSDataTools ms1Tools, 
            MSDataTools ms2Tools);

        /// <summary>
        /// Compares and scores each site-array candidate match across a retention time range.
        /// </summary>
        /// <param name="bw">Tell-tale.</param>
        /// <param name="xlinker">Contains the parameters of anticipated structure of monomeric candidates.</param>
        /// <param name="ms1Selector">Selector that collects data between isolation where a precursor was detected in the msLevel=1.</param>
        /// <param name="rtPrecursors">Allows for caching of precursor mass fits in the expaned retention time range.</param>
        /// <param name="siteCounts">Allows for caching of valid link site count.</param>
        /// <param name="finalPeptidesMap">IDictionary ID map to valid Peptides.</param>
        /// <returns>Collection of candidate matches.</returns>
        ConcurrentDictionary<CrossLinkPeptide, IList<double>> SearchMonomers(
            BackgroundWorker bw, 
            CrossLinker xlinker, 
            AccurateMassSelector ms1Selector, 
            IDictionary<double, double> rtPrecursors, 
            Dictionary<Peptide, int> siteCounts, 
            IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap);

        /// <summary>
        /// Compares and scores a single target-decoy pair
        /// </summary>
        /// <param name="rr">RunResult representing target-decoy candidate match.</param>
        /// <param name="msPeaks">Collection of msLevel=1 peaks across a defined retention time window.</param>
        /// <param name="ms1Selector">AccurateMassSelector that collects data between isolation where a precursor was detected in the msLevel=1.</param>
        /// <returns>boolean indicating whether the candidate match adequetely explains the precursor mass envelope.</returns>
        bool ValidatePrecursor(RunResult rr, HashMassIndex<(double RetentionTime, double Intensity)> msPeaks, AccurateMassSelector ms1Selector);

        /// <summary>
        /// Compares and scores each site-array candidate match across an indevidual retention time window.
        /// </summary>
        /// <param name="w">Tell-tale.</param>
        /// <param name="run">Run from experiment to be processed.</param>
        /// <param name="rrs">Collection of candidate matches.</param>
        /// <param name="msRTs">Ordered collection of msLevel=1 retention times in the current retention time window. Enables precursor count assessment</param>
        /// <param name="elutionTimeSelector">ElutionTimeSelector used to chunk all possible cross-linked peptides.</param>
        /// <param name="ms1Selector">AccurateMassSelector that collects data between isolation where a precursor was detected in the msLevel=1.</param>
        /// <param name="msSmoother">Spectral smoother used for ms1</param>
        /// <param name="msExtractor">Extractor used to pull a mass spectrum from a precursor isolation window.</param>
        /// <param name="msPeakDetector">Peak detector for the ms1 spectum.</param>
        /// <param name="reportProgress">Defaults to true. Defines whether candidate iteration needs to be threaded.</param>
        /// <returns>Filtered collection of candidate matches that fit the precursor in the respective retention window.</returns>
        IEnumerable<RunResult> ValidateCandidatePrecursors(
            BackgroundWorker w, 
            IRun run, 
            List<RunResult> rrs, 
            IList<double> msRTs, 
            ElutionTimeSelector elutionTimeSelector, 
            AccurateMassSelector ms1Selector, 
            ISmoothing msSmoother, 
            ISpectrumSelection msExtractor, 
            ISpectralPeakDetection msPeakDetector, 
            bool reportProgress = true);

        /// <summary>
        /// Seems to build a HashDictionary of scan id associations and the respective candidates. Stores the retention time associated to the precursor.
        /// </summary>
        /// <param name="run">The IRun being explored in Cross Link Peptide Generator.</param>
        /// <param name="elutionTimeSelector">Fetches retention times from library.</param>
        /// <param name="runResultRtMap">Collection of candidates to process.</param>
        /// <returns>Processed results that can be moved forward to dimerization step.</returns>
        List<RunResult> CreateRunResultsFromCandidates(IRun run, ElutionTimeSelector elutionTimeSelector, IEnumerable<KeyValuePair<CrossLinkPeptide, IList<double>>> runResultRtMap);

        /// <summary>
        /// Fits the precursor mass of the spectrum provided by this candidate.
        /// </summary>
        /// <param name="rrOfInterest">Candidate to evaluate and tool with fit data. Modifies object in memory.</param>
        /// <param name="tools">PrecursorDataTools used to evaluate precursor fits</param>
        /// <param name="spec">Option: defaults to null. In-Source Fragmentation steps pre-process and feed this function a spectrum.</param>
        /// <returns>True if precursor mass fits.</returns>
        bool FitPrecursor(RunResult rrOfInterest, PrecursorDataTools tools, IMassSpectrum spec = null);

        /// <summary>
        /// Generate a dictionary ID association map of a specific msLevel of precursors.
        /// </summary>
        /// <param name="run">IRun being processed.</param>
        /// <param name="msLevel">String that defines the msLevel of precursors to include in the association map. Defaults to 2.</param>
        /// <returns>Collection of candidates to process.</returns>
        IDictionary<double, double> MakePrecursorMap(IRun run, string msLevel = "2");

        /// <summary>
        /// Counts link sites per peptide for the given cross-linker, and is used as a cache during
        /// the monomer search.
        /// </summary>
        Dictionary<Peptide, int> CacheSiteUnionCounts(IEnumerable<Peptide> peptides, CrossLinker xlinker);

        /// <summary>
        /// Produces candidates for obligate intra links from the reduced peptide map. Precursor
        /// validation is off unless requested.
        /// </summary>
        IEnumerable<RunResult> GenerateIntraObligateCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector ets, MSDataTools msTools, bool validatePrecursors = false);
    }
}
