/*
 * Declares the data for a matched spectrum and the contract of a processing step. That step
 * generates cross-link fragments, searches and scores spectra, and builds and finalizes run
 * results. MatchedSpectrum holds a spectrum's peak list, a mass index over peaks, and fragment
 * feature sets for each run result. IMS2ResultMaps holds maps keyed by retention time of matched
 * fragments, reporter ion values and peak counts. MS2Search returns these maps and
 * FinalizeRunResult takes them.
 */
namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    using CrossLink.Core.Domain;
    using CrossLink.Processing.Steps.Scoring;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Indexing;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Utility;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;
    using ObriRia.Core.Domain;
    using System.Collections.Generic;
    using System.ComponentModel;

    public struct MatchedSpectrum
    {
        /// <summary>
        /// Keyed by run result, so each result keeps its own feature set for this spectrum, and a
        /// HashSet holds each feature once.
        /// </summary>
        public Dictionary<RunResult, HashSet<FragmentFeature>> Features;
        public List<MSPeak> Peaks;
        /// <summary>
        /// Peaks indexed by mass, the form SearchSpectrum and the parameterizers take for lookup.
        /// </summary>
        public HashMassIndex<MSPeak> PeakIdx;
    }

    public interface ICrossLinkProcessor : IProcessingStep
    {
        bool ChargeCheck { get; set; }
        int FragmentIntensityCutoff { get; set; }
        int FragmentCountThreshold { get; set; }
        int NumFragEventsAllowed { get; set; }
        bool ExcludeY1s { get; set; }
        bool SearchNeutralLossFragments { get; set; }
        bool DenoiseSpectra { get; set; }
    
        void Reprocess(IRun run, MSDataTools ms2Tools, RunResult rr);

        List<CrossLinkFragment> GenerateFragments(IRun r, RunResult rr);
        List<CrossLinkFragment> GenerateFragments(IRun r, CrossLinkPeptide xl);
        (double, double, double, double, bool) Score(ScoringCountData scd, MSDataTools tools,
            IList<MSPeak> spectrum, double rt, RunResult rr, Dictionary<CrossLinkFragment, List<MSPeak>> obsFeatures);
        SpectrumMatchingData SearchSpectrum(
            MSDataTools tools,
            double rt,
            HashMassIndex<MSPeak> peakIdx,
            List<CrossLinkFragment> fragments);
        IList<MSPeak> GetSpectrumPeaks(IRun run, MSDataTools tools, double rt);

        IEnumerable<RunResult> ProcessXlPeptides(
            BackgroundWorker bw,
            IRun run,
            List<RunResult> rrs,
            ElutionTimeSelector ets,
            MSDataTools tools,
            IPeptideDatabaseCreator dbr,
            ICrossLinkPeptideGenerator xlg);
        IMS2ResultMaps MS2Search(
            IRun run,
            ScoringCountData scd,
            RunResult rr,
            List<double> rts,
            MSDataTools tools,
            bool scoreResults = true);
        RunResult ProcessXlPeptide(
            BackgroundWorker bw,
            IRun run,
            ScoringCountData scd,
            RunResult rr,
            MSDataTools tools,
            IPeptideDatabaseCreator dbr);
        /// <summary>
        /// Takes the same map type that MS2Search returns.
        /// </summary>
        void FinalizeRunResult(IRun run, MSDataTools tools, RunResult rr, IMS2ResultMaps srMaps);
        void InternCrossLinkPeptides(List<RunResult> newRunResults);
        RunResult ProcessRunResult(IRun run,
            ScoringCountData scd,
            MSDataTools tools,
            RunResult rr,
            bool scoreResults = true);
    }

    public interface IMS2ResultMaps
    {
        /// <summary>
        /// Retention times are double keys, so a lookup must use exactly the value that was stored.
        /// </summary>
        Dictionary<double, List<CrossLinkFragment>> RTFragmentMap { get; set; }
        Dictionary<double, List<double>> RTReporterIonMap { get; set; }
        Dictionary<double, int> RTPeakCountMap { get; set; }
    }
}
