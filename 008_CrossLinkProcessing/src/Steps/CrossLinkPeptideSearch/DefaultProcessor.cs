/*
 * Scores candidate cross-linked peptides against their MS2 spectra. For each run result it
 * generates theoretical fragments, fits predicted isotopic envelopes to picked peaks at every
 * fragment retention time, and keeps per-RT spectrum matching data only where the matches pass the
 * fragment-count checks. ProcessRunResult drives the path GenerateFragments, MS2Search,
 * FinalizeRunResult. MS2Search in turn runs SearchRunResult (peak picking and SearchSpectrum),
 * FindInitialThreshold with CLAMValidation decoys, FindOptimizedThreshold and OMSSAScoreRunResult,
 * which write OMSSA-style scores, best retention times and the combined Score onto the RunResult.
 * rr.Fragments is shared state that is set before MS2Search and cleared after FinalizeRunResult,
 * rr.RTFragmentMap is filled in place during the search, term-frequency scoring reads mass count
 * indexes from Context.Cache, and static helpers intern peptide references across many run
 * results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Accord.Math;
using CrossLink.Core.Domain;
using CrossLink.Core.Domain.OMSSA;
using CrossLink.Core.Events;
using CrossLink.Core.Utility;
using CrossLink.Processing.Algorithms;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    /// <summary>
    /// Exported to MEF both as its own type and as ICrossLinkProcessor; the NonShared policy gives
    /// every import a fresh instance, so the setting fields below are not shared between importers.
    /// </summary>
    [Export]
    [Export(typeof(ICrossLinkProcessor))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class DefaultProcessor : ProcessingStepBase, ICrossLinkProcessor
    {
        [Browsable(false)] public override string Name { get; set; } = "Standard XLink Processing";

        /// <summary>
        /// MS level handed to RunResultProcessor in ProcessXlPeptides; it is hidden from the
        /// property grid and carries no persistence attribute.
        /// </summary>
        [Browsable(false)] private string SearchMSLevel { get; set; } = "2";

        #region member variables
        /// <summary>
        /// Backing fields for the properties below; the defaults (two fragmentation events, a 25
        /// percent isotope cutoff, at least two matched fragments) apply until a setter or the copy
        /// constructor changes them.
        /// </summary>
        bool _zCheck = true;
        int _numFragEvents = 2;
        bool _searchNeutralLossFragments;
        int _relativeIntensityThreshold = 25;
        bool _denoiseSpectra = false;
        int _fragmentCountThreshold = 2;
        bool _excludeY1s;

        /// <summary>
        /// Treats peaks as equal when their m/z values differ by less than 0.0001; the hash is the
        /// m/z truncated to an integer, so such near-equal peaks normally land in the same bucket.
        /// </summary>
        protected IEqualityComparer<MSPeak> peakMassEqualityComparer = new GenericIEqualityComparer<MSPeak>(
            p => (int)p.MZ,
            (a, b) => Math.Abs(a.MZ - b.MZ) < 0.0001);

        /// <summary>
        /// Orders peaks by ascending m/z; PeakIComparer below orders them by ascending intensity
        /// instead.
        /// </summary>
        protected IComparer<MSPeak> PeakMZComparer = Comparer<MSPeak>.Create((a, b) => a.MZ.CompareTo(b.MZ));

        protected IComparer<MSPeak> PeakIComparer = Comparer<MSPeak>.Create((a, b) => a.Intensity.CompareTo(b.Intensity));

        /// <summary>
        /// Mass count indexes read from the step context cache by key; the as-cast yields null when
        /// the entry is absent or of another type. GetTermFrequency reads the same keys directly
        /// with a hard cast.
        /// </summary>
        protected IMassCountIndex _precursorCountMap
        {
            get { return Context.Cache["PrecursorCountMap"] as IMassCountIndex; }
        }

        protected IMassCountIndex _fragmentCountMap
        {
            get { return Context.Cache["FragmentCountMap"] as IMassCountIndex; }
        }

        protected IMassCountIndex _peakCountMap
        {
            get { return Context.Cache["PeakCountMap"] as IMassCountIndex; }
        }
        #endregion

        #region constructor
        [ImportingConstructor]
        public DefaultProcessor(IEventAggregator agg) { EventAggregator = agg; }
        /// <summary>
        /// Copy constructor: shares the event aggregator and copies every setting field, so a clone
        /// searches and scores with the same parameters as its source.
        /// </summary>
        public DefaultProcessor( DefaultProcessor clonee ) : this(clonee.EventAggregator)
        {
            _numFragEvents = clonee.NumFragEventsAllowed;
            _zCheck = clonee._zCheck;
            _relativeIntensityThreshold = clonee._relativeIntensityThreshold;
            _fragmentCountThreshold = clonee._fragmentCountThreshold;
            _searchNeutralLossFragments = clonee._searchNeutralLossFragments;
            _denoiseSpectra = clonee._denoiseSpectra;
            _excludeY1s = clonee._excludeY1s;
        }

        /// <summary>
        /// Markdown help text shown for this step's settings; it describes the advanced parameters
        /// declared below.
        /// </summary>
        public override string TooltipMarkdown
        {
            get
            {
                return @"
*Settings for searching and scoring non-modified and crosslinked MS2 spectra after pairing.*

---

### **[Advanced] Allowed Fragmentation Events:** ###
The number of fragmentation events to consider. A value of 2+ will also generate internal ions.

### **[Advanced] Search Neutral Loss Ions:** ###
Whether to include neutral loss fragments (-H2O, -NH3).

### **[Advanced] Skip Y1 ions:** ###
Whether to ignore Y1 ions during the main scoring (different step than linear search). This is useful for very specific digestions such as Trypsin where the terminus is shared by most peptides and will exist in almost every MS2 spectrum, providing very little identification value (but lots of computational time).

### **[Advanced] Relative Intensity Threshold:** ###
The minimum relative (%) intensity (compared to max intensity isotope) for checking fragment peaks.

### **[Advanced] Fragment Count Threshold:** ###
The minimum number of fragments required to be considered for acceptance. All matches with less fragments matched than the threshold are rejected. 

### **[Advanced] Feature Driven Denoising:** ###
[BETA] Attempts to denoise MS2 by only keeping clear and distinct isotopic profiles and eliminating noise and single peaks at high-mass. This applies during scoring of crosslinked candidates (different than the same setting during the linear search -- reduction).
";
            }
        }

        [Browsable(false)] public IEventAggregator EventAggregator { get; }
        #endregion

        #region accessible properties
        /// <summary>
        /// Charge check flag; unlike the other settings it has no persistence or
        /// processing-parameter attributes, so it is not saved with the step.
        /// </summary>
        [Browsable(false)]
        public bool ChargeCheck
        {
            get { return _zCheck; }
            set
            {
                _zCheck = value;
                NotifyPropertyChanged(() => ChargeCheck);
            }
        }

        /// <summary>
        /// Number of fragmentation events passed to ExperimentalCrossLinkUtility.GenerateFragments;
        /// per the tooltip, values of 2 or more also produce internal ions. Each setter in this
        /// region raises NotifyPropertyChanged so bound views refresh.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Fragmentation Engine")]
        [DisplayName("Allowed fragmentation events")]
        public int NumFragEventsAllowed
        {
            get { return _numFragEvents; }
            set
            {
                _numFragEvents = value;
                NotifyPropertyChanged(() => NumFragEventsAllowed);
            }
        }

        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Fragmentation Engine")]
        [DisplayName("Search Neutral Loss Ions")]
        public bool SearchNeutralLossFragments
        {
            get { return _searchNeutralLossFragments; }
            set
            {
                _searchNeutralLossFragments = value;
                NotifyPropertyChanged(() => SearchNeutralLossFragments);
            }
        }

        /// <summary>
        /// Passed to fragment generation for run results and to RunResultProcessor in the batch
        /// path.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Spectrum Pre-Processing")]
        [DisplayName("Feature Driven Denoising")]
        public bool DenoiseSpectra
        {
            get { return _denoiseSpectra; }
            set
            {
                _denoiseSpectra = value;
                NotifyPropertyChanged(() => DenoiseSpectra);
            }
        }

        /// <summary>
        /// Read only when building the RunResultProcessor in ProcessXlPeptides; the per-result
        /// scoring path in this class goes without it.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Fragmentation Engine")]
        [DisplayName("Skip Y1 ions")]
        public bool ExcludeY1s
        {
            get { return _excludeY1s; }
            set
            {
                _excludeY1s = value;
                NotifyPropertyChanged(() => ExcludeY1s);
            }
        }

        /// <summary>
        /// Percent cutoff used twice in FitPredictedProfile: as a fraction (25 becomes 0.25) for
        /// the isotope predictor, and as a percent for GetIsotopesAbovePercentIntensityCutoff.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Isotopic Feature Validation")]
        [DisplayName("Relative intensity threshold")]
        public int FragmentIntensityCutoff
        {
            get { return _relativeIntensityThreshold; }
            set
            {
                _relativeIntensityThreshold = value;
                NotifyPropertyChanged(() => FragmentIntensityCutoff);
            }
        }

        /// <summary>
        /// Minimum match count: SearchRunResult compares it with distinct MIP claims,
        /// ValidateFragmentCount with distinct fragments and half of it per peptide side, and
        /// OMSSAScoreRunResult and Reprocess with observed profile counts.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [PersistentParameter]
        [Category("Spectrum Match Validation")]
        [DisplayName("Fragment Count Threshold")]
        public int FragmentCountThreshold
        {
            get { return _fragmentCountThreshold; }
            set
            {
                _fragmentCountThreshold = value;
                NotifyPropertyChanged(() => FragmentCountThreshold);
            }
        }
        #endregion

        #region stringent processing
        /// <summary>
        /// Scores one run result in place, with scoring enabled, and returns the same now-mutated
        /// instance.
        /// </summary>
        public virtual RunResult ProcessXlPeptide(BackgroundWorker bw, IRun run, ScoringCountData scd,
            RunResult rr, MSDataTools tools, IPeptideDatabaseCreator dbr)
        {
            ProcessRunResult(run, scd, tools, rr, true);

            return rr;
        }

        /// <summary>
        /// Batch path: all settings are handed to a RunResultProcessor that scores the list; only
        /// results whose status is Accepted are returned, and that filter runs as the caller
        /// enumerates the sequence.
        /// </summary>
        public virtual IEnumerable<RunResult> ProcessXlPeptides(BackgroundWorker bw, IRun run, List<RunResult> rrs,
            ElutionTimeSelector ets, MSDataTools tools, IPeptideDatabaseCreator dbr,
            ICrossLinkPeptideGenerator xlg)
        {
            // Generate the scoring object
            RunResultProcessor rrProcessor = new RunResultProcessor(bw, ets, tools, run, _relativeIntensityThreshold,
                FragmentCountThreshold, NumFragEventsAllowed, ExcludeY1s, SearchMSLevel, DenoiseSpectra, SearchNeutralLossFragments);

            IEnumerable<RunResult> pMatches = rrProcessor.Process(rrs);

            // Return
            return pMatches.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted);
        }

        /// <summary>
        /// Status is set to Accepted first, so later steps can only downgrade it. rr.Fragments must
        /// hold the generated fragments while MS2Search runs, because MS2Search reads them from the
        /// run result; it is reset to null after FinalizeRunResult so the list does not stay
        /// attached to the result.
        /// </summary>
        public RunResult ProcessRunResult( IRun run, ScoringCountData scd, MSDataTools tools, RunResult rr, bool scoreResults = true)
        {

            rr.DecisionStatus = RunResultDecisionStatus.Accepted;
            rr.Fragments = GenerateFragments(run, rr);

            // Compute the fragmentation results
            var srmMaps = MS2Search(run, scd, rr, rr.FragmentRetentionTimes.ToList(), tools, scoreResults);
            // Complete MS2 analysis, matching dataset and store the results
            FinalizeRunResult(run, tools, rr, srmMaps);
            rr.Fragments = null;
            return rr;
        }

        #endregion

        #region utility methods (common across search processors)
        /// <summary>
        /// Picks peaks from the spectrum at retention time rt. Profile-mode spectra are smoothed
        /// first when a smoother is configured; centroided ones go straight to the peak picker.
        /// Peaks below OMSSAAlgorithm.DefaultPercentIntensityCutoff percent of the tallest peak are
        /// then dropped: with a 5 percent cutoff and a tallest peak of 20000, anything under 1000
        /// is removed.
        /// </summary>
        public virtual IList<MSPeak> GetSpectrumPeaks(IRun run, MSDataTools tools, double rt)
        {
            IMassSpectrum spectrumProfile = run.Source.GetSpectrum(rt);
            if (!spectrumProfile.IsCentroid && tools.Smoother != null)
            {
                var smoothed = tools.Smoother.Execute(spectrumProfile);
                spectrumProfile = new MassSpectrum(smoothed.XValues, smoothed.YValues, spectrumProfile);
            }

            var peaks = tools.PeakPicker.Execute(spectrumProfile).ToList();
            // An empty pick list returns at once, which also keeps Max below from running on an
            // empty sequence.
            if (!peaks.Any()) return peaks;

            double maxIntensity = peaks.Max(item => item.Intensity);
            peaks = peaks.Where(peak => peak.Intensity >= (OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100.0) * maxIntensity).ToList();
            return peaks;
        }

        /// <summary>
        /// Fills the possible-fragment counts that ScoreDefault uses as denominators, each with one
        /// extra slot for the complete match. A peptide with no beta side, or a homotypic link,
        /// reuses the alpha count for beta. The overall count de-duplicates by the mass rounded to
        /// four decimals, scaled by 100000, plus the charge, so one mass at two charges counts
        /// twice.
        /// </summary>
        private void UpdateFragmentCountProperties(CrossLinkPeptide xlp, SpectrumMatchingData sd, List<CrossLinkFragment> theoreticFragments)
        {
            sd.NumPossibleFragmentsAlpha = GetAlphaFragments(theoreticFragments).Count() + 1; // Adding 1 to account for complete match
            if (xlp.BetaPeptide == null || xlp.IsHomotypicInterLink)
            {
                sd.NumPossibleFragmentsBeta = sd.NumPossibleFragmentsAlpha;
            }
            else
            {
                sd.NumPossibleFragmentsBeta = GetBetaFragments(theoreticFragments).Count() + 1; // Adding 1 to account for complete match
            }
            sd.NumPossibleFragments = theoreticFragments.DistinctBy(f => (int)(Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge)).Count() + 1; // Adding 1 to account for complete match
        }

        /// <summary>
        /// Alpha-side fragments: those flagged as alpha fragments, plus cleaved-link fragments
        /// whose alpha part is neither a parent ion nor an internal ion standing without a beta
        /// part. Duplicates by rounded mass and charge are dropped, keeping the first occurrence.
        /// </summary>
        internal IEnumerable<CrossLinkFragment> GetAlphaFragments(IEnumerable<CrossLinkFragment> theoreticFragments)
        {
            return theoreticFragments.Where(
                f => f.AlphaFragment != null && (
                         f.IsAlphaFragment || (
                             !(f.AlphaFragment.IsParentIon && f.BetaFragment == null) && !(f.AlphaFragment.IsInternalIon && f.BetaFragment == null) && (f.IsCleavedLink && f.AlphaFragment != null)
                         )))
                         .DistinctBy(f => (int)(Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge));
        }

        /// <summary>
        /// Mirror of GetAlphaFragments with the alpha and beta roles swapped.
        /// </summary>
        internal IEnumerable<CrossLinkFragment> GetBetaFragments(IEnumerable<CrossLinkFragment> theoreticFragments)
        {
            return theoreticFragments.Where(
                f => f.BetaFragment != null && (
                         f.IsBetaFragment || (
                             !(f.BetaFragment.IsParentIon && f.AlphaFragment == null) && !(f.BetaFragment.IsInternalIon && f.AlphaFragment == null) && (f.IsCleavedLink && f.BetaFragment != null)
                         )))
                         .DistinctBy(f => (int)(Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge));
        }

        /// <summary>
        /// Computes run-level possible-fragment counts from only the fragments supporting at least
        /// one of rr.CrossLinkSites (all of them when there are no sites), using a scratch
        /// SpectrumMatchingData and copying its three counts onto the run result.
        /// </summary>
        private void UpdateFragmentCountProperties(RunResult rr, List<CrossLinkFragment> theoreticFragments)
        {
            var sd = new SpectrumMatchingData();
            UpdateFragmentCountProperties(rr.LinkedPeptide, sd,
                GetSupportingSiteUnionSet(theoreticFragments, rr.CrossLinkSites).ToList());

            rr.NumPossibleFragments = sd.NumPossibleFragments;
            rr.NumPossibleFragmentsAlpha = sd.NumPossibleFragmentsAlpha;
            rr.NumPossibleFragmentsBeta = sd.NumPossibleFragmentsBeta;
        }

        /// <summary>
        /// Yields one representative per isotopic envelope: fragments are keyed by charge and by
        /// mass floored to 0.001, and only the first fragment in source order with each key is
        /// yielded. For example 500.1234 and 500.1239 at charge 2 both fall in bin 500123, so only
        /// the first is searched, while the same mass at charge 3 is kept separately.
        /// SearchSpectrum thus fits each envelope once.
        /// </summary>
        private IEnumerable<CrossLinkFragment> GetUniqueFragmentsByIsotopicEnvelope(List<CrossLinkFragment> source)
        {
            var seenMap = new Dictionary<int, HashSet<int>>();
            foreach (var f in source)
            {
                if(!seenMap.ContainsKey(f.Charge))
                {
                    seenMap[f.Charge] = new HashSet<int>();
                }

                if(seenMap[f.Charge].Add((int)Math.Floor(f.MonoIsotopicMass * 1000.0)))
                {
                    yield return f;
                }
            }
        }

        /// <summary>
        /// Reverses that grouping: source is indexed by charge and the same 0.001 mass bin, and for
        /// each matched representative a pair of it and every source fragment in its bin is
        /// yielded, the representative included. Representatives must come from the same source
        /// list, or the dictionary lookups throw.
        /// </summary>
        private IEnumerable<(CrossLinkFragment, CrossLinkFragment)> RebuildFragmentsFromUniqueIsotopicEnvelopes(List<CrossLinkFragment> source, IEnumerable<CrossLinkFragment> matchedEnvelopes)
        {
            // Create a nested dictionary: charge -> mass bin -> list of fragments
            var table = source
                .GroupBy(f => f.Charge)
                .ToDictionary(
                    g => g.Key,
                    g => g.GroupBy(f => (int)Math.Floor(f.MonoIsotopicMass * 1000))
                        .ToDictionary(gg => gg.Key, gg => gg.ToList())
                );

            foreach (var resEnv in matchedEnvelopes)
            {
                foreach (var f in table[resEnv.Charge][(int)Math.Floor(resEnv.MonoIsotopicMass * 1000)]) {
                    yield return (resEnv, f);
                }
            }
        }

        /// <summary>
        /// Filters fragments to those EvaluateForSite accepts for at least one cross-link site; a
        /// null or empty site list lets every fragment through.
        /// </summary>
        private IEnumerable<CrossLinkFragment> GetSupportingSiteUnionSet(List<CrossLinkFragment> source, List<CrossLinkSite> constraint)
        {
            if(constraint == null || constraint.Count == 0)
            {
                foreach(var f in source)
                {
                    yield return f;
                }
            } else
            {
                foreach (var f in source)
                {
                    if (constraint.Any(s => f.EvaluateForSite(s, true)))
                    {
                        yield return f;
                    }
                }
            }
        }

        /// <summary>
        /// Runs the full MS2 match for one run result: it searches only unique envelopes, sets
        /// thresholds, copies envelope results back onto every fragment sharing an envelope, then
        /// scores. rr.RTFragmentMap is the same dictionary SearchRunResult and OMSSAScoreRunResult
        /// fill, so the run result sees their changes. When no RT passes the search, the result is
        /// rejected and empty maps are returned.
        /// </summary>
        public virtual IMS2ResultMaps MS2Search(IRun run, ScoringCountData scd, RunResult rr, List<double> rts, MSDataTools tools, bool scoreResults = true)
        {
            var fragments = rr.Fragments;
            var uniqueEnvelopes = GetUniqueFragmentsByIsotopicEnvelope(fragments).ToList();

            var rtPeaks = new Dictionary<double, IList<MSPeak>>();
            var rtFragmentMap = new Dictionary<double, List<CrossLinkFragment>>();
            var rrt = new Dictionary<double, List<double>>();

            var rtNumPeakMap = new Dictionary<double, int>();
            var rtCSDMap = new Dictionary<double, SpectrumMatchingData>();

            rr.RTFragmentMap = rtFragmentMap;

            // Make sure that the run result contains a valid set of cross-link sites
            if (rr.CrossLinkSites == null || !rr.CrossLinkSites.Any()) rr.CrossLinkSites = CrossLinkProcessingUtility.GetCrossLinkSites(rr);
            // Reset here; FindOptimizedThreshold writes the chosen threshold into it once at least
            // one RT survives the search.
            rr.SpectrumSimilarity = 0;

            SearchRunResult(run, rr, rts, tools, rtFragmentMap, rtPeaks, rtNumPeakMap, uniqueEnvelopes, rtCSDMap);
            if (!rtCSDMap.Any())
            {
                rr.DecisionStatus = RunResultDecisionStatus.RejectedWithoutSpectralKeyMatches;
                return new MS2SearchResult
                {
                    RTFragmentMap = new Dictionary<double, List<CrossLinkFragment>>(),
                    RTPeakCountMap = new Dictionary<double, int>(),
                    RTReporterIonMap = new Dictionary<double, List<double>>(),
                };
            }

            // Relies on the per-RT initial thresholds and decoys gathered by FindInitialThreshold,
            // so it must follow SearchRunResult.
            FindOptimizedThreshold(rr, rtCSDMap);
            // Rebuild CSD using unique envelopes above threshold

            foreach (var csd in rtCSDMap)
            {
                // Per-spectrum possible-fragment counts come from the full fragment list, not from
                // the unique envelopes that were searched.
                UpdateFragmentCountProperties(rr.LinkedPeptide, csd.Value, fragments);

                // Keys are copied to a list because the loop below adds entries to
                // ObservedProfiles and FragmentFeatures of this same spectrum while it runs.
                var pin = csd.Value.ObservedProfiles.Keys.ToList();

                foreach (var resEnv in RebuildFragmentsFromUniqueIsotopicEnvelopes(fragments, pin))
                {
                    var o = resEnv.Item1;
                    var f = resEnv.Item2;

                    // A representative whose score is effectively zero takes the fit score, scaled
                    // intensity and O:E ratio of its spectrum feature.
                    if (o.Score < double.Epsilon)
                    {
                        o.MIPIntensity = csd.Value.FragmentFeatures[o].FitScore;
                        o.ScaledIntensity = csd.Value.FragmentFeatures[o].ScaledIntensity;
                        o.OERatio = csd.Value.FragmentFeatures[o].OERatio;
                    }

                    // When the representative scores at or above this spectrum's initial
                    // threshold, every fragment sharing its envelope inherits its feature values,
                    // observed profile and feature, and joins the claim list of the envelope's
                    // first observed peak, so scoring counts it as a match too.
                    if (!(o.Score < csd.Value.InitialThreshold))
                    {
                        f.MIPIntensity = csd.Value.FragmentFeatures[o].FitScore;
                        f.ScaledIntensity = csd.Value.FragmentFeatures[o].ScaledIntensity;
                        f.OERatio = csd.Value.FragmentFeatures[o].OERatio;

                        csd.Value.ObservedProfiles[f] = csd.Value.ObservedProfiles[o];
                        csd.Value.FragmentFeatures[f] = csd.Value.FragmentFeatures[o];
                        csd.Value.MIPClaims[csd.Value.ObservedProfiles[o][0]].Add(f);
                    }
                }
            }

            if (!rtCSDMap.Any())
            {
                rr.DecisionStatus = RunResultDecisionStatus.RejectedWithoutSpectralKeyMatches;
                return new MS2SearchResult
                {
                    RTFragmentMap = new Dictionary<double, List<CrossLinkFragment>>(),
                    RTPeakCountMap = new Dictionary<double, int>(),
                    RTReporterIonMap = new Dictionary<double, List<double>>(),
                };
            }

            // Drops RTs below the fragment count threshold, picks the best RTs and writes the
            // scores and the combined Score onto the result.
            OMSSAScoreRunResult(scd, rr, tools, rtCSDMap, rtFragmentMap, rtPeaks);

            // Run-level counts are recomputed last, after the per-spectrum counts were used for
            // scoring.
            UpdateFragmentCountProperties(rr, fragments);

            var srResult = new MS2SearchResult
            {
                RTFragmentMap = rtFragmentMap,
                RTPeakCountMap = rtNumPeakMap,
                RTReporterIonMap = rrt,
            };

            // BestFragmentRT is only taken from RTs kept by OMSSAScoreRunResult, each of which
            // still has entries in rtFragmentMap and rtCSDMap, so the lookups below find their
            // keys; fragments matched at that RT get the feature values of that spectrum.
            if (rr.DecisionStatus == RunResultDecisionStatus.Accepted)
            {
                foreach (var match in rtFragmentMap[rr.BestFragmentRT])
                {
                    match.MIPIntensity = rtCSDMap[rr.BestFragmentRT].FragmentFeatures[match].FitScore;
                    match.ScaledIntensity = rtCSDMap[rr.BestFragmentRT].FragmentFeatures[match].ScaledIntensity;
                    match.OERatio = rtCSDMap[rr.BestFragmentRT].FragmentFeatures[match].OERatio;
                }
            }
            return srResult;
        }

        /// <summary>
        /// Searches each retention time in order. Every RT gets an empty entry in rtFragmentMap
        /// even when its spectrum has no peaks. A spectrum's result is kept only when at least
        /// FragmentCountThreshold distinct first peaks were claimed and ValidateFragmentCount
        /// accepts the matched fragments; FindInitialThreshold then prunes it and sets its
        /// threshold.
        /// </summary>
        private void SearchRunResult(IRun run, RunResult rr, List<double> rts, MSDataTools tools, 
            Dictionary<double, List<CrossLinkFragment>> rtFragmentMap, 
            Dictionary<double, IList<MSPeak>> rtPeaks, 
            Dictionary<double, int> rtNumPeakMap, 
            List<CrossLinkFragment> uniqueEnvelopes, 
            Dictionary<double, SpectrumMatchingData> rtCSDMap)
        {
            foreach (var rt in rts)
            {
                rtFragmentMap.Add(rt, new List<CrossLinkFragment>());
                IList<MSPeak> spectrum = GetSpectrumPeaks(run, tools, rt);
                if (spectrum == null || !spectrum.Any()) continue;

                // Indexes the peaks by m/z for the range queries made during profile fitting.
                var idx = new HashMassIndex<MSPeak>(spectrum.Select(p => (p.MZ, p)), 0.0001);
                rtPeaks[rt] = spectrum;
                rtNumPeakMap.Add(rt, spectrum.Count);
                SpectrumMatchingData csd = SearchSpectrum(tools, rt, idx, uniqueEnvelopes);

                if (csd != null && csd.MIPClaims.Keys.Count >= FragmentCountThreshold && ValidateFragmentCount(csd.FragmentFeatures.Keys.ToList(), rr.LinkedPeptide))
                {
                    rtCSDMap[rt] = csd;
                    // Pruning happens after the count checks, so a kept spectrum can end up with
                    // fewer features than the threshold; OMSSAScoreRunResult checks the count
                    // again.
                    FindInitialThreshold(tools, csd);
                }
            }
        }

        /// <summary>
        /// Re-entry point that rebuilds spectrum matching data for an already searched result. For
        /// each fragment RT with a non-empty spectrum and stored matches in rr.RTFragmentMap, the
        /// unique envelopes of those matches are searched again, and spectra with at least
        /// FragmentCountThreshold observed profiles are kept. Fragments are then regenerated,
        /// possible counts updated, and each envelope's profile spread to all stored matches in its
        /// bin. rr.RTFragmentMap must not be null.
        /// </summary>
        public void Reprocess(IRun run, MSDataTools ms2Tools, RunResult rr)
        {
            // Checks for Cross Link Sites; this should have been done by ScoringStep, however, this is a re-entry point so we'll extend the functionality here
            if (rr.CrossLinkSites == null || !rr.CrossLinkSites.Any()) rr.CrossLinkSites = CrossLinkProcessingUtility.GetCrossLinkSites(rr);

            var rtPeaks = new Dictionary<double, IList<MSPeak>>();
            var rtNumPeakMap = new Dictionary<double, int>();
            var rtCSDMap = new Dictionary<double, SpectrumMatchingData>();
            var rts = rr.FragmentRetentionTimes.ToList();
            foreach (var rt in rts)
            {
                IList<MSPeak> spectrum = GetSpectrumPeaks(run, ms2Tools, rt);
                var idx = new HashMassIndex<MSPeak>(spectrum.Select(f => (f.MZ, f)), 0.0001);

                if (spectrum == null || !spectrum.Any()) continue;
                if (!rr.RTFragmentMap.TryGetValue(rt, out List<CrossLinkFragment> matches)) continue;
                rtPeaks[rt] = spectrum;
                rtNumPeakMap.Add(rt, spectrum.Count);

                // Search one more time at this rt to build new type of CSD
                var uniqueEnvelopes = GetUniqueFragmentsByIsotopicEnvelope(matches).ToList();
                SpectrumMatchingData csd = SearchSpectrum(ms2Tools, rt, idx, uniqueEnvelopes);

                if (csd.ObservedProfiles.Count < FragmentCountThreshold) continue;

                rtCSDMap[rt] = csd;
            }

            // Generated after the loop because only UpdateFragmentCountProperties below reads
            // them; they are cleared again at the end.
            rr.Fragments = GenerateFragments(run, rr);
            // Rebuild CSD using full fragment result and add RTFragmentMap with new CSD using unique envelopes at each optimal rt
            foreach (var csd in rtCSDMap)
            {
                UpdateFragmentCountProperties(rr.LinkedPeptide, csd.Value, rr.Fragments);
                var pin = csd.Value.ObservedProfiles.Keys.ToList();

                // Pairs come from the stored matches at this RT, the same list the unique
                // envelopes were taken from, so every bin lookup finds its key.
                foreach (var resEnv in RebuildFragmentsFromUniqueIsotopicEnvelopes(rr.RTFragmentMap[csd.Key], pin))
                {
                    var o = resEnv.Item1;
                    var f = resEnv.Item2;

                    csd.Value.ObservedProfiles[f] = csd.Value.ObservedProfiles[o];
                    csd.Value.FragmentFeatures[f] = csd.Value.FragmentFeatures[o];
                    csd.Value.MIPClaims[csd.Value.ObservedProfiles[o][0]].Add(f);
                }
            }
            rr.Fragments = null;
        }

        /// <summary>
        /// Scores every kept RT and picks the best RT per score component. RTs with fewer observed
        /// profiles than the threshold are removed from rtFragmentMap; the rest get their matched
        /// fragments as the RT's list. ScoreDefault's tuple is (ExScore, alpha EabScore, beta
        /// EabScore, flag), stored with the percent intensity inserted fourth. With nothing left,
        /// all three scores become 15 and the result is rejected.
        /// </summary>
        private void OMSSAScoreRunResult(ScoringCountData scd, RunResult rr, MSDataTools tools, Dictionary<double, SpectrumMatchingData> rtCSDMap,
            Dictionary<double, List<CrossLinkFragment>> rtFragmentMap, Dictionary<double, IList<MSPeak>> rtPeaks)
        {
            var siteUnionScores = new OMSSAMapping();
            foreach (var kvp in rtCSDMap)
            {
                var fragMaps = kvp.Value.ObservedProfiles.ToDictionary(p => p.Key, p => p.Value);
                if (!fragMaps.Any() || fragMaps.Count < FragmentCountThreshold)
                {
                    rtFragmentMap.Remove(kvp.Key);
                    continue;
                }

                rtFragmentMap[kvp.Key] = new List<CrossLinkFragment>(fragMaps.Keys);
                // fragMaps is non-empty at this point, which PercentMS2Intensity needs for its
                // First() call; it also writes each fragment's intensity shares.
                double percentIntensity = PercentMS2Intensity(kvp.Value.ObservedProfiles, rtPeaks[kvp.Key], tools);

                var score = ScoreDefault(scd, tools, rtPeaks[kvp.Key], kvp.Key, rr, kvp.Value);
                var alpha = score.Item1;
                var beta = score.Item2;
                var unionAB = score.Item3;
                var status = score.Item4;

                siteUnionScores.BestSiteUnion[kvp.Key] = (alpha, beta, unionAB, percentIntensity, status);
            }

            if (!siteUnionScores.BestSiteUnion.Any())
            {
                rr.ProbabilisticScore = 15;
                rr.ProbabilisticScoreAlpha = 15;
                rr.ProbabilisticScoreBeta = 15;
                rr.DecisionStatus = RunResultDecisionStatus.RejectedWithoutSpectralKeyMatches;
                return;
            }

            // The lowest ExScore wins: its RT becomes BestFragmentRT and supplies
            // ProbabilisticScore and PercentIntensity.
            var kvpr = siteUnionScores.BestSiteUnion.OrderBy(t => t.Value.Item1).First();

            rr.BestFragmentRT = kvpr.Key;
            rr.ProbabilisticScore = kvpr.Value.Item1;
            rr.PercentIntensity = kvpr.Value.Item4;

            kvpr = siteUnionScores.BestSiteUnion.OrderBy(t => t.Value.Item2).First();

            rr.BestAlphaRT = kvpr.Key;
            rr.ProbabilisticScoreAlpha = kvpr.Value.Item2;

            // Without a beta peptide, the beta RT and score mirror the alpha ones.
            if (rr.LinkedPeptide.BetaPeptide != null)
            {
                kvpr = siteUnionScores.BestSiteUnion.OrderBy(t => t.Value.Item3).First();

                rr.BestBetaRT = kvpr.Key;
                rr.ProbabilisticScoreBeta = kvpr.Value.Item3;
            } else
            {
                rr.BestBetaRT = rr.BestAlphaRT;
                rr.ProbabilisticScoreBeta = rr.ProbabilisticScoreAlpha;
            }

            // Combined score: best site score, plus the alpha log score for dead-ends or else the
            // smaller of the best first- and second-residue site scores, plus the smaller of the
            // two log scores, minus the natural log of ProbabilisticScore. A ProbabilisticScore of
            // 0.01 adds about 4.61 while 1 adds nothing, so lower probabilistic scores raise
            // Score.
            rr.Score = rr.BestSiteScore
                + (rr.LinkedPeptide.Type == CrossLinkType.DeadEnd ? rr.AlphaLogScore : Math.Min(rr.CrossLinkSites.Max(s => s.FirstResidueScore), rr.CrossLinkSites.Max(s => s.SecondResidueScore)))
                + Math.Min(rr.AlphaLogScore, rr.BetaLogScore)
                - Math.Log(rr.ProbabilisticScore); // Make sure we use isotope corrected scores after thresholding optimization
        }

        /// <summary>
        /// Prunes one spectrum's features and sets its initial threshold. For each feature,
        /// CLAMValidation proposes other isotope/charge explanations; ToList forces that iterator,
        /// which is also what updates the feature's ScaledIntensity (when candidates exist) before
        /// the checks below. Decoys whose first peak is already claimed by a fragment of the same
        /// charge are dropped.
        /// </summary>
        private void FindInitialThreshold(MSDataTools tools, SpectrumMatchingData csd)
        {

            foreach(var f in csd.ObservedProfiles.Keys.ToList())
            {
                var ff = csd.FragmentFeatures[f];
                var topDecoys = CLAMValidation(tools, csd.PeakIndex, ff, csd.ObservedProfiles[f], csd.MIPClaims).Where(d => !csd.MIPClaims.ContainsKey(d.Observed[0]) || csd.MIPClaims[d.Observed[0]].All(x => x.Charge != d.Charge)).ToList();

                // Features with fit below 0.3, O:E below 0.35 or scaled intensity below 0.05 are
                // removed, but their decoys are still collected below.
                if (ff.FitScore < 0.3 || ff.OERatio < 0.35 || ff.ScaledIntensity < 0.05)
                {
                    csd.FragmentFeatures.Remove(f);
                    csd.ObservedProfiles.Remove(f);
                }


                if (topDecoys.Any())
                {
                    csd.Decoys.AddRange(topDecoys);
                    // A surviving feature is also removed when some decoy scores higher and has at
                    // least a third of its intensity: a feature of 9000 loses to a higher-scoring
                    // decoy of 3000, since 0.33 × 9000 = 2970.
                    if (csd.FragmentFeatures.ContainsKey(f) && topDecoys.Any(x => ff.Score < x.Score && 0.33 * ff.Intensity <= x.Intensity))
                    {
                        csd.FragmentFeatures.Remove(f);
                        csd.ObservedProfiles.Remove(f);
                    }
                }
            }

            // The threshold is the mean of the lowest remaining feature score and the average
            // decoy score, each taken as 0 when absent: a minimum of 1.0 and a decoy mean of 0.4
            // give 0.7.
            csd.InitialThreshold = csd.FragmentFeatures.Any() ? csd.FragmentFeatures.Min(kvp => kvp.Value.Score) : 0.0;
            csd.InitialThreshold += csd.Decoys.Any() ? csd.Decoys.Average(d => d.Score) : 0.0;

            csd.InitialThreshold /= 2.0;
        }

        /// <summary>
        /// Chooses one threshold for the whole result by minimising a logistic loss. All feature
        /// scores across RTs get label +1 and all decoy scores label -1. For each candidate
        /// threshold, target scores below it and decoy scores at or above it are negated, the rest
        /// kept as they are, and the loss of those values against the labels is recorded.
        /// </summary>
        private static void FindOptimizedThreshold(RunResult rr, Dictionary<double, SpectrumMatchingData> rtCSDMap)
        {
            double spectrumSimilarity = rtCSDMap.Min(kvp => kvp.Value.InitialThreshold);
            Dictionary<double, double> complementScores = new Dictionary<double, double>();

            var preRTScores = rtCSDMap.Values.SelectMany(f => f.FragmentFeatures.Select(k => k.Value.Score)).ToList();
            var decoyScores = rtCSDMap.Values.SelectMany(f => f.Decoys.Select(k => k.Score)).ToList();
            var yFactor = preRTScores.Select(x => 1.0).Concat(decoyScores.Select(x => -1.0)).ToArray();

            // The sweep starts at the smallest per-RT initial threshold, raised to at least 0.35,
            // and steps by 0.05 while below 0.75; it stops early once every target and decoy score
            // lies below the current value.
            if (spectrumSimilarity < 0.35) spectrumSimilarity = 0.35;
            for (double t = spectrumSimilarity; t < 0.75; t += 0.05)
            {
                if (decoyScores.All(x => x < t) && preRTScores.All(x => x < t)) break;
                var transformed = preRTScores.Select(x => x < t ? -x : x).Concat(decoyScores.Select(x => x < t ? x : -x)).ToArray();
                var loss = new Accord.Math.Optimization.Losses.LogisticLoss(yFactor).Loss(transformed);
                complementScores.Add(t, loss); // Compute logloss for current threshold
            }

            // The lowest-loss threshold wins; when no step ran, the clamped starting value is
            // kept.
            if (complementScores.Any())
            {
                spectrumSimilarity = complementScores.OrderBy(kvp => kvp.Value).First().Key;
            }
            rr.SpectrumSimilarity = spectrumSimilarity;
        }

        /// <summary>
        /// Fits each fragment's predicted envelope to the indexed peaks and records the fits that
        /// succeed. A fit is kept only when its cosine score is a positive number and at least one
        /// peak matched. The peak matched to the lowest-m/z predicted isotope keys MIPClaims, so
        /// several fragments can claim one peak. Each feature starts with Score 1 and an O:E ratio
        /// of matched over expected isotopes: 3 of 4 gives 0.75.
        /// </summary>
        public virtual SpectrumMatchingData SearchSpectrum(MSDataTools tools, double rt, HashMassIndex<MSPeak> peakIdx, List<CrossLinkFragment> fragments)
        {
            var csd = new SpectrumMatchingData { PeakIndex = peakIdx };
            foreach (var fragment in fragments)
            {
                var fit = FitPredictedProfile(tools, csd.PeakIndex, fragment.MonoIsotopicMass, fragment.Charge, true);
                var score = fit.Item1; var expectedProfile = fit.Item5; var observedProfile = fit.Item6;
                if (double.IsNaN(score) || !observedProfile.Any() || score <= 0) continue;
                var mip = observedProfile[0];

                if (csd.MIPClaims.ContainsKey(mip)) csd.MIPClaims[mip].Add(fragment);
                else csd.MIPClaims[mip] = new List<CrossLinkFragment> { fragment };
                csd.ObservedProfiles.Add(fragment, observedProfile);

                FragmentFeature feat = new FragmentFeature(fragment, expectedProfile, observedProfile, score, 1.0, (double)observedProfile.Count / (double)expectedProfile.Count) { Intensity = observedProfile.Sum(p => p.Intensity), Score = 1 };
                csd.FragmentFeatures[fragment] = feat;
            }

            if (csd.FragmentFeatures.Any())
            {
                // Largest summed envelope intensity among the features; left at its default when
                // nothing matched.
                csd.MaxIntensitySum = csd.FragmentFeatures.Max(ff => ff.Value.Intensity);
            }
            return csd;
        }

        /// <summary>
        /// Queries a window of twice the tolerance on each side, keeps peaks strictly within the
        /// tolerance, and returns the closest, or null when none qualify.
        /// </summary>
        public MSPeak GetBestMsPeakForMass(double mz, double mzTolerance, HashMassIndex<MSPeak> peakIdx)
        {
            return peakIdx.GetRange(mz - 2 * mzTolerance, mz + 2*mzTolerance).Where(item => Math.Abs(item.MZ - mz) < mzTolerance).OrderBy(item => Math.Abs(item.MZ - mz)).FirstOrDefault();
        }

        /// <summary>
        /// Same window and filter as GetBestMsPeakForMass, but returns the most intense qualifying
        /// peak.
        /// </summary>
        public MSPeak GetBestMsPeakByIntensity(double mz, double mzTolerance, HashMassIndex<MSPeak> peakIdx)
        {
            return peakIdx.GetRange(mz - 2 * mzTolerance, mz + 2 * mzTolerance).Where(item => Math.Abs(item.MZ - mz) < mzTolerance).OrderByDescending(item => item.Intensity).FirstOrDefault();
        }

        /// <summary>
        /// Accepts a match set only when it has enough distinct fragments overall and, per side, at
        /// least half the threshold of non-inner, non-internal fragments; the beta check applies
        /// only to heterotypic links with a beta peptide. With a threshold of 3, each side needs 2,
        /// since 1 is below 1.5.
        /// </summary>
        public bool ValidateFragmentCount(List<CrossLinkFragment> matched, CrossLinkPeptide xlp)
        {
            if (matched.DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count() < FragmentCountThreshold) return false;
            if (matched.Where(f => f.AlphaFragment != null && !f.IsInner && !f.IsInternal && (f.BetaFragment == null || !f.AlphaFragment.IsParentIon)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count() < (FragmentCountThreshold * 0.5)) return false;
            if (xlp.BetaPeptide != null && !xlp.IsHomotypicInterLink && matched.Where(f => f.BetaFragment != null && !f.IsInner && !f.IsInternal && (f.AlphaFragment == null || !f.BetaFragment.IsParentIon)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count() < (FragmentCountThreshold * 0.5)) return false;
            return true;
        }

        /// <summary>
        /// Looks for other isotope/charge explanations of the feature's first peak. Starting points
        /// lie zero, one or two isotope spacings (divided by charge) below that peak, at every
        /// charge from 1 up to the precursor charge, skipping the feature's own charge at offset 0.
        /// Each start is fitted like a fragment and kept when at least two peaks match with a
        /// positive score. Being an iterator, nothing here runs until it is enumerated.
        /// </summary>
        public IEnumerable<DecoyFeature> CLAMValidation(MSDataTools tools, HashMassIndex<MSPeak> spectrum, FragmentFeature FoI, List<MSPeak> obsProfile, Dictionary<MSPeak, List<CrossLinkFragment>> peakClaims)
        {
            var candidates = new List<(int charge, int offset, double intensity, double fit, List<MSPeak> expected, List<MSPeak> observed)>();
            for (int offset = -2; offset < 1; offset++)
            {
                for (int z = 1; z <= FoI.Fragment.Precursor.Charge; z++)
                {
                    if (z == FoI.Fragment.Charge && offset == 0) continue;

                    double mz = obsProfile[0].MZ + offset * (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / z);
                    var fit = FitPredictedProfile(tools, spectrum, mz, z, true);
                    var score = fit.Item1; var expected = fit.Item5; var observed = fit.Item6;
                    if (double.IsNaN(score) || observed.Count < 2 || score <= 0) continue;

                    candidates.Add((z, offset, observed.Sum(p => p.Intensity), score, expected, observed));
                }
            }

            // With no candidates the iterator ends here, leaving the feature's ScaledIntensity
            // unchanged.
            if (!candidates.Any()) yield break;

            // The best alternative maximises fit × O:E. The feature's ScaledIntensity becomes the
            // share of its expected isotopes that alternative does not explain: 4 observed peaks
            // at O:E 0.8 means 5 expected, and 2 shared peaks give (4 - 2) / 5 = 0.4.
            var best = candidates.OrderByDescending(t => t.fit * ((double)t.observed.Count / (double)t.expected.Count)).FirstOrDefault();
            int intersection = obsProfile.Intersect(best.observed).Count();
            double expectedCount = obsProfile.Count / FoI.OERatio;
            FoI.ScaledIntensity = (obsProfile.Count - intersection) / expectedCount;

            double targetSumI = FoI.Intensity;
            foreach (var candidate in candidates)
            {
                double oeRatio = (double)candidate.observed.Count / (double)candidate.expected.Count;
                int candidateIntersection = obsProfile.Intersect(candidate.observed).Count();
                double scaledIntensity = (double)(candidate.observed.Count - candidateIntersection) / (double)candidate.expected.Count;
                // A candidate becomes a decoy only if it has peaks outside the feature's profile
                // and more than 20 percent of the feature's intensity: against a feature of 10000
                // it needs over 2000.
                if (scaledIntensity > 0 && candidate.intensity > 0.2 * targetSumI)
                {
                    yield return new DecoyFeature
                    {
                        FitScore = candidate.fit,
                        Charge = candidate.charge,
                        IsotopeOffset = candidate.offset,
                        ScaledIntensity = scaledIntensity,
                        Observed = candidate.observed,
                        Expected = candidate.expected,
                        OERatio = oeRatio,
                        Intensity = candidate.intensity
                    };
                }
            }
        }

        /// <summary>
        /// Predicts a Poisson isotopic envelope for the given m/z and charge, keeps isotopes above
        /// the relative intensity threshold sorted by m/z, and matches them to observed peaks in
        /// order. Returns the cosine similarity, the expected and normalised observed intensity
        /// vectors, the expected m/z values, the predicted isotopes and the matched peaks; when
        /// nothing matched, the similarity is NaN, the arrays null and the match list empty.
        /// </summary>
        public (double, double[], double[], double[], List<MSPeak>, List<MSPeak>) FitPredictedProfile(MSDataTools tools, HashMassIndex<MSPeak> peakIdx, double mz, int z, bool correction = true)
        {
            double toleranceFactor = 1.0;
            // Tolerances are widened by a factor of 1.75 when the uncharged mass exceeds 6450.
            if (PeptideUtility.GetUnchargedMass(mz, z) > 6450) toleranceFactor = 1.75;

            var theoretical = new PoissonIsotopicDistributionPredictor()
                .GetIsotopicDistribution(mz, z, _relativeIntensityThreshold / 100.0, 1)
                .GetIsotopesAbovePercentIntensityCutoff(_relativeIntensityThreshold)
                .OrderBy(p => p.MZ)
                .ToList();
            var expected = theoretical.ToList();
            var matched = new List<MSPeak>();
            double shift = 0;

            // Matching stops at the first isotope with no peak, so the matched list is always a
            // prefix of the predicted envelope. With correction on, the offset of the first
            // matched peak from mz shifts the search position of every later isotope.
            for (int i = 0; i < expected.Count; i++)
            {
                var isotope = expected[i];
                double tolerance = tools.MassSelector.GetMZToleranceForMassOneSide(isotope.MZ) * toleranceFactor;
                var peak = GetBestMsPeakForMass(isotope.MZ + shift, tolerance, peakIdx);
                if (peak == null) break;
                if (correction && i == 0) shift = peak.MZ - mz;
                matched.Add(peak);
            }

            // Second attempt for the case where nothing matched, choosing the first isotope's peak
            // by intensity rather than by closeness.
            if (matched.Count == 0)
            {
                shift = 0;
                for (int i = 0; i < expected.Count; i++)
                {
                    var isotope = expected[i];
                    double tolerance = tools.MassSelector.GetMZToleranceForMassOneSide(isotope.MZ) * toleranceFactor;
                    var peak = i == 0
                        ? GetBestMsPeakByIntensity(isotope.MZ + shift, tolerance, peakIdx)
                        : GetBestMsPeakForMass(isotope.MZ + shift, tolerance, peakIdx);
                    if (peak == null) break;
                    if (correction && i == 0) shift = peak.MZ - mz;
                    matched.Add(peak);
                }

                if (matched.Count == 0)
                {
                    return (double.NaN, null, null, null, theoretical, new List<MSPeak>());
                }
            }

            // Unmatched trailing isotopes are padded with the negated expected intensity, so
            // missing isotopes pull the cosine down instead of being ignored: a 3-isotope envelope
            // with 2 matches gets -I3 as its third observed value.
            var padded = matched.ToList();
            for (int i = padded.Count; i < expected.Count; i++)
            {
                padded.Add(new MSPeak(expected[i].MZ, -expected[i].Intensity, 0, 0, 0));
            }

            var expectedByMz = expected.GroupBy(p => p.MZ).ToDictionary(g => g.Key, g => g.Max(p => p.Intensity));

            // Both vectors get 0.1 added, and observed values are scaled so the largest is 100:
            // 5000 and 2500 become 5000.1 and 2500.1, then 100 and about 50. The two vectors pair
            // up by sorted m/z position.
            var observedIntensities = LinqExtensions.AddSIMD(
                padded.GroupBy(p => p.MZ).ToDictionary(g => g.Key, g => g.Max(p => p.Intensity))
                    .OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToArray(), 0.1);
            observedIntensities = LinqExtensions.MultiplySIMD(LinqExtensions.DivideSIMD(observedIntensities, Matrix.Max(observedIntensities)), 100.0);

            var expectedIntensities = LinqExtensions.AddSIMD(
                expectedByMz.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToArray(), 0.1);
            var expectedMzs = expectedByMz.Select(kvp => kvp.Key).OrderBy(k => k).ToArray();

            double similarity;
            // Any failure of the cosine computation scores the fit as 0.
            try
            {
                similarity = new Accord.Math.Distances.Cosine().Similarity(observedIntensities, expectedIntensities);
            }
            catch (Exception)
            {
                similarity = 0;
            }

            return (similarity, expectedIntensities, observedIntensities, expectedMzs, theoretical, matched);
        }

        /// <summary>
        /// Writes one spectrum's features and decoys as CSV. Feature rows carry 1 in the DECOY
        /// column when the precursor's IsDecoy is anything other than false, else 0; decoy rows
        /// carry 3 and fill the 24 descriptive columns with "decoy", giving the header's 32
        /// columns. ScaledIntensity goes under the Hamming heading.
        /// </summary>
        public void ExportFragments(double rt, ICollection<FragmentFeature> frags, List<DecoyFeature> decoys)
        {
            var lines = new List<string>
            {
                string.Join(",", new[]
                {
                    "DECOY", "Label", "Cosine", "Hamming", "O:E", "Score", "Fragment m/z", "Fragment z", "XLFragment Type",
                    "Ion Type 1", "AA Start 1", "AA Stop 1", "Sequence 1", "Ion Type 2", "AA Start 2", "AA Stop 2", "Sequence 2",
                    "IsFree", "IsFreeCleavedLink", "IsFreeInternal", "IsFreeInternalCleavedLink", "IsOuter", "IsInternal",
                    "H2OLoss", "NH3Loss", "HasForwardIon", "HasBackwardIon", "HasInternalIon", "IsIntactOuterInternal",
                    "IsOuterInternal", "IsInner", "IsCleavedLink"
                })
            };

            foreach (var ff in frags)
            {
                var f = ff.Fragment;
                lines.Add(string.Join(",", new[]
                {
                    string.Format("{0}", f.Precursor.IsDecoy != false ? 1 : 0),
                    f.IdentifierLabel ?? "",
                    string.Format("{0}", ff.FitScore),
                    string.Format("{0}", ff.ScaledIntensity),
                    string.Format("{0}", ff.OERatio),
                    string.Format("{0}", ff.Score),
                    string.Format("{0}", f.MonoIsotopicMass),
                    string.Format("{0}", f.Charge),
                    string.Format("{0}", f.Type),
                    f.AlphaFragment?.GetIdentifierLabel(false, true) ?? "n/a",
                    string.Format("{0}", f.AlphaFragment?.AminoAcidStart ?? -1),
                    string.Format("{0}", f.AlphaFragment?.AminoAcidStop ?? -1),
                    f.AlphaFragment?.Sequence ?? "n/a",
                    f.BetaFragment?.GetIdentifierLabel(false, true) ?? "n/a",
                    string.Format("{0}", f.BetaFragment?.AminoAcidStart ?? -1),
                    string.Format("{0}", f.BetaFragment?.AminoAcidStop ?? -1),
                    f.BetaFragment?.Sequence ?? "n/a",
                    string.Format("{0}", f.IsFree),
                    string.Format("{0}", f.IsFreeCleavedLink),
                    string.Format("{0}", f.IsFreeInternal),
                    string.Format("{0}", f.IsFreeInternalCleavedLink),
                    string.Format("{0}", f.IsOuter),
                    string.Format("{0}", f.IsInternal),
                    string.Format("{0}", f.H2OLoss),
                    string.Format("{0}", f.NH3Loss),
                    string.Format("{0}", f.HasForwardIon),
                    string.Format("{0}", f.HasBackwardIon),
                    string.Format("{0}", f.HasInternalIon),
                    string.Format("{0}", f.IsIntactOuterInternal),
                    string.Format("{0}", f.IsOuterInternal),
                    string.Format("{0}", f.IsInner),
                    string.Format("{0}", f.IsCleavedLink)
                }));
            }

            foreach (var d in decoys)
            {
                lines.Add(string.Join(",", new[]
                {
                    "3", "decoy_fragment",
                    string.Format("{0}", d.FitScore),
                    string.Format("{0}", d.ScaledIntensity),
                    string.Format("{0}", d.OERatio),
                    string.Format("{0}", d.Score),
                    string.Format("{0}", d.Observed[0].MZ),
                    string.Format("{0}", d.Charge),
                    "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy",
                    "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy",
                    "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy", "decoy"
                }));
            }

            // Writes to the first of rt_0.csv through rt_99.csv that does not yet exist in the
            // export folder; if all 100 exist, nothing is written.
            for (int i = 0; i < 100; i++)
            {
                string path = Path.Combine(CrossLinkProcessingSettings.FragmentExportFolder, string.Format("{0}_{1}.csv", rt, i));
                if (!File.Exists(path))
                {
                    File.WriteAllText(path, string.Join("\n", lines));
                    return;
                }
            }
        }

        /// <summary>
        /// Percent of non-precursor spectrum intensity explained by the matched envelopes. The
        /// precursor comes from the first observed fragment, so observed must not be empty. Peaks
        /// within tolerance of a precursor isotope above 1 percent are left out of both sums, and a
        /// peak shared by several fragments counts once in the matched sum: 30000 matched of 120000
        /// gives 25. Each fragment also gets its shares of the spectrum and matched intensity.
        /// </summary>
        public double PercentMS2Intensity(Dictionary<CrossLinkFragment, List<MSPeak>> observed, IList<MSPeak> fragmentSpectrum, MSDataTools tools)
        {
            CrossLinkPeptide precursor = observed.First().Key.Precursor;
            var precursorPeaks = new HashMassIndex<MSPeak>(precursor.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(1.0).Select(p => (p.MZ, p)), 0.0001);

            // Peaks overlapping the precursor isotopes are excluded from both sums
            Func<MSPeak, bool> notPrecursor = p =>
            {
                double tol = tools.MassSelector.GetMZToleranceForMassOneSide(p.MZ);
                return !precursorPeaks.GetRange(p.MZ - 1.1 * tol, p.MZ + 1.1 * tol).Any(x => Math.Abs(x.MZ - p.MZ) < tol);
            };

            double matchedIntensity = observed.Values.SelectMany(v => v).Distinct().Where(notPrecursor).Sum(p => p.Intensity);
            double spectrumIntensity = fragmentSpectrum.Where(notPrecursor).Sum(p => p.Intensity);

            foreach (var kvp in observed)
            {
                kvp.Key.SpectrumIntensityShare = kvp.Value.Sum(p => p.Intensity) / spectrumIntensity;
                kvp.Key.MatchedIntensityShare = kvp.Value.Sum(p => p.Intensity) / matchedIntensity;
            }

            return matchedIntensity / spectrumIntensity * 100.0;
        }

        /// <summary>
        /// Picks the most-intense-peak parameters for ExScore from how the matched first peaks (N
        /// per profile) rank. Any among the three most intense peaks gives (true, 3, 1); otherwise
        /// any among the ten most intense gives (true, 10, 3); otherwise (false, 10, 3).
        /// </summary>
        public (bool, int, int) GetDataDependentOMSSAParameters(IList<MSPeak> spectrumPeaks, Dictionary<CrossLinkFragment, List<MSPeak>> acceptedFeatures, int N = 1)
        {
            int numTopPeaks = 10;
            int numRequired = 3;
            bool mostIntenseMatched = false;

            var top10 = spectrumPeaks.OrderByDescending(p => p.Intensity).Take(10).ToList();
            var top3 = top10.OrderByDescending(p => p.Intensity).Take(3).ToList();

            int inTop3 = acceptedFeatures.Values.SelectMany(v => v.Take(N)).DistinctBy(item => item.MZ).Intersect(top3).Count();
            int inTop10 = acceptedFeatures.Values.SelectMany(v => v.Take(N)).DistinctBy(item => item.MZ).Intersect(top10).Count();

            if (inTop3 >= 1)
            {
                numTopPeaks = 3;
                numRequired = 1;
                mostIntenseMatched = true;
            }
            else if (inTop10 >= 1)
            {
                numTopPeaks = 10;
                numRequired = 3;
                mostIntenseMatched = true;
            }

            return (mostIntenseMatched, numTopPeaks, numRequired);
        }

        /// <summary>
        /// Scores a given set of observed profiles with the run result's stored possible-fragment
        /// counts and sites, returning (ExScore, alpha, beta, percent intensity, flag).
        /// </summary>
        public (double, double, double, double, bool) Score(ScoringCountData scd, MSDataTools tools, IList<MSPeak> spectrum, double rt, RunResult rr, Dictionary<CrossLinkFragment, List<MSPeak>> obsFeatures)
        {
            var sd = new SpectrumMatchingData
            {
                ObservedProfiles = obsFeatures,
                NumPossibleFragments = rr.NumPossibleFragments,
                NumPossibleFragmentsAlpha = rr.NumPossibleFragmentsAlpha,
                NumPossibleFragmentsBeta = rr.NumPossibleFragmentsBeta,
                Sites = rr.CrossLinkSites
            };

            var score = ScoreDefault(scd, tools, spectrum, rt, rr, sd);
            double percentIntensity = PercentMS2Intensity(sd.ObservedProfiles, spectrum, tools);
            return (score.Item1, score.Item2, score.Item3, percentIntensity, score.Item4);
        }

        /// <summary>
        /// Computes the OMSSA-style scores through XLinkAlgorithm, with tolerance taken at m/z 1000
        /// and a mass limit of 1200. y counts distinct first peaks of all observed profiles; the
        /// candidate count comes from scd.RTCountMap for this RT, or 5 when the RT is missing. Beta
        /// is scored separately only when a beta peptide exists, else it equals alpha. Failures
        /// surface as ArgumentException whose message lists the inputs.
        /// </summary>
        public (double, double, double, bool) ScoreDefault(ScoringCountData scd, MSDataTools tools, IList<MSPeak> spectrum, double rt, RunResult rr, SpectrumMatchingData sd)
        {
            var observed = sd.ObservedProfiles;
            double tolerance = tools.MassSelector.GetMZToleranceForMass(1000.0);
            int massLimit = 1200;
            double exScore = 100;
            double alphaScore = 100;
            double betaScore = 100;

            var omssaParameters = GetDataDependentOMSSAParameters(spectrum, observed, 1);
            bool mpf = omssaParameters.Item1;
            int n = omssaParameters.Item2;
            int l = omssaParameters.Item3;

            int y = observed.SelectMany(kvp => kvp.Value.Take(1)).DistinctBy(p => p.MZ).Count();

            int candidateCount;
            if (!scd.RTCountMap.TryGetValue(rt, out candidateCount)) candidateCount = 5;

            try
            {
                exScore = XLinkAlgorithm.ExScore(mpf, candidateCount, y, sd.NumPossibleFragments, spectrum.Count, n, l, tolerance, massLimit);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("Invalid OMSSA Parameters: mpf={0}, N={1}, y={2}, h={3}, v={4}, n={5}, l={6}",
                    mpf, candidateCount, y, sd.NumPossibleFragments, spectrum.Count, n, l));
            }

            // Alpha y counts first peaks of fragments flagged alpha, or whose alpha part is not a
            // parent ion or belongs to a cleaved link.
            y = observed.Where(kvp => kvp.Key.IsAlphaFragment || kvp.Key.AlphaFragment != null && (!kvp.Key.AlphaFragment.IsParentIon || kvp.Key.IsCleavedLink))
                .SelectMany(kvp => kvp.Value.Take(1)).DistinctBy(p => p.MZ).Count();

            try
            {
                alphaScore = XLinkAlgorithm.EabScore(mpf, candidateCount, y, sd.NumPossibleFragmentsAlpha, spectrum.Count, tolerance, massLimit);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("Invalid OMSSA Parameters: mpf={0}, N={1}, ya={2}, ha={3}, v={4}",
                    mpf, candidateCount, y, sd.NumPossibleFragmentsAlpha, spectrum.Count));
            }

            betaScore = alphaScore;
            if (rr.LinkedPeptide.BetaPeptide != null)
            {
                y = observed.Where(kvp => kvp.Key.IsBetaFragment || kvp.Key.BetaFragment != null && (!kvp.Key.BetaFragment.IsParentIon || kvp.Key.IsCleavedLink))
                    .SelectMany(kvp => kvp.Value.Take(1)).DistinctBy(p => p.MZ).Count();

                try
                {
                    betaScore = XLinkAlgorithm.EabScore(mpf, candidateCount, y, sd.NumPossibleFragmentsBeta, spectrum.Count, tolerance, massLimit);
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format("Invalid OMSSA Parameters: mpf={0}, N={1}, yb={2}, hb={3}, v={4}",
                        mpf, candidateCount, y, sd.NumPossibleFragmentsBeta, spectrum.Count));
                }
            }

            return (exScore, alphaScore, betaScore, mpf);
        }

        /// <summary>
        /// Variant of ScoreDefault whose counts are term-frequency weighted: y, h and v are sums of
        /// inverse occurrence counts truncated to integers. Ten peaks each matching 4 entries in
        /// the fragment count map give v = 10 × 0.25 = 2.5, truncated to 2. rr.Fragments must be
        /// set, since the possible counts are summed over it. Returns the three scores, the
        /// untruncated matched sums and the flag.
        /// </summary>
        public (double, double, double, double, double, double, bool) ScoreWithTermFrequency(ScoringCountData scd, MSDataTools tools, IList<MSPeak> spectrum, double rt, RunResult rr, SpectrumMatchingData sd)
        {
            var observed = sd.ObservedProfiles;
            double tolerance = tools.MassSelector.GetMZToleranceForMass(1000.0);
            int massLimit = 1200;
            double exScore = 100;
            double alphaScore = 100;
            double betaScore = 100;
            double matchedTF = 0;
            double matchedAlphaTF = 0;
            double matchedBetaTF = 0;

            var omssaParameters = GetDataDependentOMSSAParameters(spectrum, observed, 1);
            bool mpf = omssaParameters.Item1;
            int n = omssaParameters.Item2;
            int l = omssaParameters.Item3;

            int candidateCount;
            if (!scd.RTCountMap.TryGetValue(rt, out candidateCount)) candidateCount = 5;

            int v = (int)GetTermFrequencyForPeaks(spectrum, tools);

            matchedTF = GetFragmentTFSum(observed.Select(item => item.Key), tools);
            double possibleTF = GetFragmentTFSum(rr.Fragments, tools);
            int y = (int)matchedTF;
            int h = (int)possibleTF;
            try
            {
                exScore = XLinkAlgorithm.ExScore(mpf, candidateCount, y, h, v, n, l, tolerance, massLimit);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("Invalid OMSSA(TF) Parameters: mpf={0}, N={1}, y={2}({3:F4}), h={4}({5:F4}), v={6}, n={7}, l={8}",
                    mpf, candidateCount, y, matchedTF, sd.NumPossibleFragments, possibleTF, spectrum.Count, n, l));
            }

            matchedAlphaTF = GetFragmentTFSum(GetAlphaFragments(observed.Select(item => item.Key)), tools);
            double possibleAlphaTF = GetFragmentTFSum(GetAlphaFragments(rr.Fragments), tools);
            int ya = (int)matchedAlphaTF;
            int ha = (int)possibleAlphaTF;
            try
            {
                alphaScore = XLinkAlgorithm.EabScore(mpf, candidateCount, ya, ha, v, tolerance, massLimit);
            }
            catch (Exception)
            {
                throw new ArgumentException(string.Format("Invalid OMSSA(TF) Parameters: mpf={0}, N={1}, ya={2}({3:F4}), ha={4}({5:F4}), v={6}",
                    mpf, candidateCount, ya, matchedAlphaTF, sd.NumPossibleFragmentsAlpha, possibleAlphaTF, spectrum.Count));
            }

            betaScore = alphaScore;
            if (rr.LinkedPeptide.BetaPeptide != null)
            {
                matchedBetaTF = GetFragmentTFSum(GetBetaFragments(observed.Select(item => item.Key)), tools);
                double possibleBetaTF = GetFragmentTFSum(GetBetaFragments(rr.Fragments), tools);
                int yb = (int)matchedBetaTF;
                int hb = (int)possibleBetaTF;
                try
                {
                    betaScore = XLinkAlgorithm.EabScore(mpf, candidateCount, yb, hb, v, tolerance, massLimit);
                }
                catch (Exception)
                {
                    throw new ArgumentException(string.Format("Invalid OMSSA(TF) Parameters: mpf={0}, N={1}, yb={2}({3:F4}), hb={4}({5:F4}), v={6}",
                        mpf, candidateCount, yb, matchedBetaTF, sd.NumPossibleFragmentsBeta, possibleBetaTF, spectrum.Count));
                }
            }

            return (exScore, alphaScore, betaScore, matchedTF, matchedAlphaTF, matchedBetaTF, mpf);
        }

        /// <summary>
        /// Sums the term frequencies of each fragment's alpha and beta parts, each first converted
        /// to its singly charged mass; parent-ion parts are looked up in the precursor index,
        /// others in the fragment index.
        /// </summary>
        internal double GetFragmentTFSum(IEnumerable<CrossLinkFragment> frags, MSDataTools tools)
        {
            double sum = 0;
            foreach (var f in frags)
            {
                double alphaTF = 0;
                double betaTF = 0;
                if (f.AlphaFragment != null)
                {
                    double mass = PeptideUtility.GetChargedMassFromDifferentCharge(f.AlphaFragment.MonoIsotopicMass, f.AlphaFragment.Charge, 1);
                    alphaTF = GetTermFrequency(mass, f.AlphaFragment.IsParentIon, tools);
                }
                if (f.BetaFragment != null)
                {
                    double mass = PeptideUtility.GetChargedMassFromDifferentCharge(f.BetaFragment.MonoIsotopicMass, f.BetaFragment.Charge, 1);
                    betaTF = GetTermFrequency(mass, f.BetaFragment.IsParentIon, tools);
                }
                sum += alphaTF + betaTF;
            }
            return sum;
        }

        /// <summary>
        /// Uses each peak's m/z as it is, always against the fragment index.
        /// </summary>
        internal double GetTermFrequencyForPeaks(IEnumerable<MSPeak> peaks, MSDataTools tools)
        {
            double sum = 0;
            foreach (var peak in peaks)
            {
                sum += GetTermFrequency(peak.MZ, false, tools);
            }
            return sum;
        }

        /// <summary>
        /// Returns 1 divided by the number of indexed masses within tolerance, or 1 when there are
        /// none: a mass seen 4 times gives 0.25. The chosen map must be present in Context.Cache.
        /// </summary>
        internal double GetTermFrequency(double mass, bool isParent, MSDataTools tools)
        {
            string cacheKey = isParent ? "PrecursorCountMap" : "FragmentCountMap";
            var countMap = (IMassCountIndex)Context.Cache[cacheKey];
            double tolerance = tools.MassSelector.GetMZToleranceForMassOneSide(mass);
            int count = countMap.Count(mass, tolerance);
            if (count <= 0) return 1.0;
            return 1.0 / count;
        }
        #endregion

        #region data extraction
        /// <summary>
        /// Copies final data onto accepted results. It returns untouched when no best RT was set,
        /// the result is not accepted, or its RT map lacks the best RT. Missing spectrum info or a
        /// zero scan number rejects it with a note. Otherwise it records the scan number, takes the
        /// maps from the search and sets the precursor error to the smallest signed ppm across
        /// fragment RTs.
        /// </summary>
        public void FinalizeRunResult(IRun run, MSDataTools tools, RunResult rr, IMS2ResultMaps srMaps)
        {
            if (rr.BestFragmentRT < 0.001 || rr.DecisionStatus != RunResultDecisionStatus.Accepted || rr.RTFragmentMap == null || !rr.RTFragmentMap.ContainsKey(rr.BestFragmentRT))
            {
                return;
            }

            IMassSpectrum spectrum = run.Source.GetSpectrumInfo(rr.BestFragmentRT);

            if (spectrum == null || spectrum.StartScanNumber == 0)
            {
                rr.DecisionStatus = RunResultDecisionStatus.RejectedWithoutSpectralKeyMatches;
                rr.Notes += "Rejected: No MSMS spectrum info found";
                return;
            }

            rr.SelectedFragmentScanNumber = spectrum.StartScanNumber;


            rr.RTFragmentMap = srMaps.RTFragmentMap;
            rr.RTReporterIonMap = srMaps.RTReporterIonMap;

            rr.PrecursorPeakObservedPPM = rr.RTFragmentMap.Keys.Min(rt =>
            {
                IMassSpectrum scanInfo = run.Source.GetSpectrumInfo(rt);
                return PrecursorPPM(rr, scanInfo);
            });
        }

        /// <summary>
        /// The parent ion is the peptide ion prior to fragmentation.
        /// </summary>
        public static double PrecursorPPM(RunResult rr, IMassSpectrum msmsSpectrumInfo)
        {
            // Without spectrum info the error is double.MaxValue, so in FinalizeRunResult that RT
            // only gives the minimum when every RT lacks info.
            if (msmsSpectrumInfo == null)
            {
                return Double.MaxValue;
            }

            double precursorMz = msmsSpectrumInfo.PrecursorMass;

            // Compares against the closest theoretical isotope: a precursor at 800.4040 against an
            // isotope at 800.4000 gives 0.004 / 800.4 × 1e6, about 5.0 ppm. NaN when the profile
            // has no peaks.
            MSPeak peak = rr.LinkedPeptide.TheoreticalIsotopicProfile.Peaks.OrderBy(p => Math.Abs(p.MZ - precursorMz)).FirstOrDefault();

            if (peak == null) return Double.NaN;
            double errAsPPM = ((precursorMz - peak.MZ) / peak.MZ) * 1e6;
            return errAsPPM;
        }

        /// <summary>
        /// Scores the same observed profiles once per cross-link site, changing only the
        /// denominators: each site's possible counts come from the fragments that support it, or
        /// with conjugate set, from those that do not. sd's counts are overwritten on each pass and
        /// keep the last site's values afterwards. Fragments already on the result are reused when
        /// present, else generated from rr.Run.
        /// </summary>
        public Dictionary<CrossLinkSite, ValueTuple<double, double, double, double, bool>> ScoreSpectrumSites(RunResult rr, ScoringCountData sitesSCD, SpectrumMatchingData sd, IList<MSPeak> spectrum, double rt, MSDataTools tools, bool conjugate = false)
        {
            if (!rr.CrossLinkSites.Any()) return new Dictionary<CrossLinkSite, (double, double, double, double, bool)>();

            var scores = new Dictionary<CrossLinkSite, (double, double, double, double, bool)>();

            var allFrags = rr.Fragments?.Any() ?? false ? rr.Fragments: GenerateFragments(rr.Run, rr);

            foreach (var site in rr.CrossLinkSites)
            {
                var frags = allFrags.Where(f => conjugate ? !f.EvaluateForSite(site, true) : f.EvaluateForSite(site, true) ).ToList();
                var expectedCounts = ExpectedCounts(frags, rr.LinkedPeptide.BetaPeptide != null, true);
                sd.NumPossibleFragments = expectedCounts.Item1;
                sd.NumPossibleFragmentsAlpha = expectedCounts.Item2;
                sd.NumPossibleFragmentsBeta = expectedCounts.Item3;

                var percentIntensity = PercentMS2Intensity(sd.ObservedProfiles, spectrum, tools);

                var score = ScoreDefault(sitesSCD, tools, spectrum, rt, rr, sd);
                var alpha = score.Item1;
                var beta = score.Item2;
                var unionAB = score.Item3;
                var status = score.Item4;

                scores.Add(site, (alpha, beta, unionAB, percentIntensity, status));
            }

            return scores;
        }

        /// <summary>
        /// Returns the total, alpha and beta possible-fragment counts; with separateBeta false, the
        /// beta count repeats the alpha count.
        /// </summary>
        public (int m, int i, int j) ExpectedCounts(List<CrossLinkFragment> frags, bool separateBeta, bool chargeDifferentation)
        {
            var m = 0;
            var i = 0;
            var j = 0;
            if(chargeDifferentation)
            {
                // When charges are told apart, the key adds the charge; alpha and beta take the
                // same fragments as below.
                m = frags.DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count();
                i = frags.Where(f => f.AlphaFragment != null && (!f.AlphaFragment.IsParentIon || f.IsCleavedLink)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count();
                j = separateBeta ? frags.Where(f => f.BetaFragment != null && (!f.BetaFragment.IsParentIon || f.IsCleavedLink)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 100000 + f.Charge).Count() : i;
            } else
            {
                // Without charge differentiation the key is the mass alone, so one mass seen at
                // several charges counts once.
                m =  frags.DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 10000).Count();
                i =  frags.Where(f => f.AlphaFragment != null && (!f.AlphaFragment.IsParentIon || f.IsCleavedLink)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 10000).Count();
                j = separateBeta
                    ? frags.Where(f => f.BetaFragment != null && (!f.BetaFragment.IsParentIon || f.IsCleavedLink)).DistinctBy(f => (int)Math.Round(f.MonoIsotopicMass, 4) * 10000).Count()
                    : i;
            }

            return (m, i, j);
        }
        #endregion

        #region fragment generation
        /// <summary>
        /// Fragments for a run result, built with the fragmentation event, denoising and
        /// neutral-loss settings.
        /// </summary>
        public virtual List<CrossLinkFragment> GenerateFragments(IRun r, RunResult rr)
        {

            return ExperimentalCrossLinkUtility.GenerateFragments(rr, NumFragEventsAllowed, DenoiseSpectra, SearchNeutralLossFragments);
        }

        /// <summary>
        /// Fragments for a bare cross-linked peptide; only the fragmentation event count is passed.
        /// </summary>
        public virtual List<CrossLinkFragment> GenerateFragments(IRun r, CrossLinkPeptide xlp)
        {
            return ExperimentalCrossLinkUtility.GenerateFragments(r, xlp, NumFragEventsAllowed);
        }
        #endregion

        #region stump stuff
        /// <summary>
        /// Publishes text through the event aggregator's OutputEvent.
        /// </summary>
        public void OutputText(string text)
        {
            EventAggregator.GetEvent<OutputEvent>().Publish(text);
        }

        /// <summary>
        /// Persists this step by wrapping it in a PersistedProcessingStep.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this);
        }
        #endregion

        /// <summary>
        /// Interns peptide objects across run results. All alpha and beta peptides are grouped by
        /// modified sequence, and each result's peptides are replaced by the first peptide of their
        /// group, so equal sequences share one instance. Results are then grouped by charged
        /// peptide key and, in parallel per group, every result points at the first result's linked
        /// peptide; each group writes only to its own results.
        /// </summary>
        public static void InternXLsAndAssignIDs(List<RunResult> rrs, System.Threading.Tasks.ParallelOptions po = null)
        {
            var uniqStrings = rrs.SelectMany(rr => new Peptide[] { rr.LinkedPeptide.AlphaPeptide, rr.LinkedPeptide.BetaPeptide }).Where(x => x != null).ParallelGroupByToDictionary(x => x.ModifiedSequence, po);

            var nextID = 1;
            foreach(var rr in rrs)
            {
                var seq = rr.LinkedPeptide.AlphaPeptide.ModifiedSequence;
                if (!uniqStrings.ContainsKey(seq))
                {
                    uniqStrings[seq] = new List<Peptide>(){rr.LinkedPeptide.AlphaPeptide};
                    rr.LinkedPeptide.AlphaPeptide.Id = nextID;
                    nextID++;
                }
                rr.LinkedPeptide.UpdateAlphaPeptideReference(uniqStrings[seq].First());
                if (rr.LinkedPeptide.BetaPeptide != null)
                {
                    seq = rr.LinkedPeptide.BetaPeptide.ModifiedSequence;
                    if (!uniqStrings.ContainsKey(seq))
                    {
                        uniqStrings[seq] = new List<Peptide>(){rr.LinkedPeptide.BetaPeptide};
                        rr.LinkedPeptide.BetaPeptide.Id = nextID;
                        nextID++;
                    }
                    rr.LinkedPeptide.UpdateBetaPeptideReference(uniqStrings[rr.LinkedPeptide.BetaPeptide.ModifiedSequence].First());
                }
            }

            // When no options are given, the parallel loop uses
            // GlobalPerformanceSettings.Default.PForOptions.
            Parallel.ForEach(rrs.ParallelGroupByToDictionary(rr => rr.LinkedPeptide.ChargedPeptideKey(true)).Enumerate(), po ?? GlobalPerformanceSettings.Default.PForOptions, (t) =>
            {
                var unique = t.Item2.Value.First().LinkedPeptide;
                foreach (var rr in t.Item2.Value)
                {
                    rr.LinkedPeptide = unique;
                }
            });

        }

        /// <summary>
        /// Instance entry point for interning; it passes no parallel options.
        /// </summary>
        public virtual void InternCrossLinkPeptides(List<RunResult> newRunResults)
        {
            InternXLsAndAssignIDs(newRunResults, null);
        }

        /// <summary>
        ///
        /// Interns the AlphaPeptide and BetaPeptide references, and the LinkedPeptide reference.
        /// Assigns the IDs for the AlphaPeptide and BetaPeptide references that are instantiated within this method.
        ///
        /// <see cref="InternXLsAndAssignIDs"/>
        ///
        /// </summary>
        /// <param name="mixedBag"></param>
        /// <param name="po"></param>
        public static void CollapseReferencesAndIDs(List<RunResult> mixedBag, System.Threading.Tasks.ParallelOptions po = null)
        {
            InternXLsAndAssignIDs(mixedBag, po);
        }
    }
}
