/*
 * Builds crosslinked-peptide search candidates for a run by matching scored peptide masses against
 * the precursor m/z and charge of fragment spectra. Peptides are matched either singly, carrying
 * free, dead-end or cleaved linker mass (SearchMonomers), or as alpha/partner pairs joined by a
 * bound linker mass. Scored peptides are first grouped per retention time into alpha and beta mass
 * indexes, over the whole run or per protein. Each index entry is then removed and searched by
 * PairSpectrumCrosslinks, which narrows partners with CoarselyValidateMassPairs, builds peptides
 * with StepCrossLinks and keeps those passing a precursor mass check. Matches accumulate in
 * concurrent maps from crosslink to the retention times that explained it, which are converted to
 * run results and optionally checked against MS1. The peptide map handed in is pruned and, when it
 * already is a ConcurrentDictionary, cleared, and the indexes are emptied as they are searched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using Microsoft.Practices.ServiceLocation;
using System.Diagnostics;
using System.Numerics;
using System.Linq.Expressions;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    /// <summary>
    /// This approach is similar in intent to UltraScan's pairing generator.
    /// It first identifies the NxN iterations of mass combinations for all MS2 spectra, then
    /// instead of iterating through MS2 spectra to search for possible pairings, iterate
    /// through those NxN mass pairings pairing spectra that can generate them.
    /// 
    /// The identifying example is whether peptides can generate a crosslinked pair of peptides
    /// where the total mass is X. For example, if peptide A has mass 1500 and B has mass 1000
    /// with a crosslink mass of 500, we identify this as a valid crosslinked combination,
    /// whereas if the crosslink mass is not present we can eliminate it as a possibility early in the
    /// process. By building an index of valid combinations instead of spectra-peptides, we are less
    /// constrained in the number of parallel chunks we can include in this step and memory consumption
    /// is reduced because we do not waste compute keeping xl-psms mass combinations in a required state.
    /// We here construct an index of NxN peptides where each peptide representing the
    /// (-) and (+) mass of the XL.
    /// 
    /// For example, [MostIntenseSpectrumRT/z=3, 
    ///         Index: a1+b2 = Mass(a1+b2), Mass(a1+b2-[xlink-mass])
    ///                a3+b2 = Mass(a3+b2), Mass(a3+b2-[xlink-mass])
    ///          ...,   a1+b3 = Mass(a1+b3), Mass(a1+b3-[xlink-mass])]
    /// </summary>
    [Export]
    [Export(typeof(ICrossLinkPeptideGenerator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class RTIterativeMassGroupedPairing: RTIterativePairing
    {
        /// <summary>
        /// Hashes and compares crosslinks by ChargedPeptideKey(true) only, so two separately built
        /// CrossLinkPeptide objects with the same key land on one map entry and their
        /// retention-time lists merge; every crosslink-keyed map created in this class except the
        /// one in SearchMonomers uses it.
        /// </summary>
        protected GenericIEqualityComparer<CrossLinkPeptide> XLEqualityComparer = new GenericIEqualityComparer<CrossLinkPeptide>(x => x.ChargedPeptideKey(true).GetHashCode(), (a, b) => a.ChargedPeptideKey(true) == b.ChargedPeptideKey(true));

        /// <summary>
        /// Backing fields for the two source-loss switches; besides gating loss variants in the
        /// monomer search they add H2O and NH3 loss variants to pair generation and extra offsets
        /// to the coarse pair filter.
        /// </summary>
        private bool _includeNH3LossPrecursors;
        private bool _includeH2OLossPrecursors;

        /// <summary>
        /// Constructor used by MEF composition; the locator is handed to the base generator.
        /// </summary>
        [ImportingConstructor]
        public RTIterativeMassGroupedPairing(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            Name = "Cross-linked Peptide DB Creation";
        }

        /// <summary>
        /// Builds this generator from an existing one through the base constructor, then sets the
        /// same display name as the other constructor.
        /// </summary>
        public RTIterativeMassGroupedPairing(CrossLinkPeptideGeneratorBase cpg) : base(cpg)
        {
            Name = "Cross-linked Peptide DB Creation";
        }

        /// <summary>
        /// Markdown help text for the step's settings; the two source neutral-loss entries
        /// correspond to IncludeH2OLossPrecursors and IncludeNH3LossPrecursors below.
        /// </summary>
        public override string TooltipMarkdown => @"
*Settings for generating crosslinked peptides and validating precursors (MS1).*

---

### **Minimum m/z:** ###
The minimum m/z acquired/expected.

### **Maximum m/z:** ###
The maximum m/z acquired/expected.

### **Negative Isolation Window Size (Th):** ###
The one-sided isolation window size, i.e. how many Th to the left/negative direction of the precursor m/z are isolated for MS2 fragmentation.

### **Positive Isolation Window Size (Th):** ###
The one-sided isolation window size, i.e. how many Th to the right/positive direction of the precursor m/z are isolated for MS2 fragmentation.

### **Minimum Charge:** ###
The maximum z for candidates (crosslinked peptide pairs or single peptides).

### **Maximum Charge:** ###
The maximum z for candidates (crosslinked peptide pairs or single peptides).

### **[Advanced] Alpha % E-Threshold (% Library Size):** ###
The percent E-value threshold (E-alpha - linear score during reduction) for the stronger (better fragmented) crosslinking partner at each RT. We recommend constraining this between 0.01 (for dense MS2 data) to 25 (for most cases). The lower the value, the more selective the selection process for quality alpha peptides.

### **[Advanced] Top N:** ###
The number of similar-scoring groups of peptides (sorted by E score) that will undergo pairing after E-alpha and E-beta selection. We recommend a value less than 20 to avoid entrapment with too many poor-quality peptides. On the flip side, a really small value (less than 5) will severely impact sensitivity.

### **[Advanced] Search product ions:** ###
Whether to allow for in-source fragmentation of a labile crosslink. When enabled, this option will create peptides where the linker is cleaved off in MS1 at either binding site.

### **[Advanced] Generate Source -H2O Precursors:** ###
Whether search for neutral losses (-H2O) as a result of in source fragmentation (MS1).

### **[Advanced] Generate Source -NH3 Precursors:** ###
Whether search for neutral losses (-NH3) as a result of in source fragmentation (MS1).

### **[Advanced] Use reported charge:** ###
Whether to restrict charge checks to those reported by the instrument for each MS2 Spectrum. Disabling this option will search for other possible charges of candidates that can produce the same MS2 spectrum. Disabling this option will also increase search time.

### **[Advanced] Minimum Raw Peak Intensity:** ###
The minimum absolute intensity for a precursor (MS1).

### **[Advanced] Precursor Peak % Intensity Threshold (theoretical peaks to check):** ###
The minimum relative (%) intensity for checking precursor peaks (MS1).
";

        #region Custom Properties

        /// <summary>
        /// Hidden from property grids by Browsable(false); when true, NH3 loss is tried as a
        /// separate tertiary modification in monomer search, pair generation and the coarse pair
        /// filter.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [DisplayName("Generate Source -NH3 Precursors")]
        [PersistentParameter]
        public bool IncludeNH3LossPrecursors
        {
            get { return _includeNH3LossPrecursors; }
            // Raises a change notification on every assignment, including one that writes the same
            // value.
            set { _includeNH3LossPrecursors = value; NotifyPropertyChanged(() => IncludeNH3LossPrecursors); }
        }

        /// <summary>
        /// Counterpart of IncludeNH3LossPrecursors for water loss; with both on, candidates are
        /// built without loss, with H2O loss and with NH3 loss as separate variants.
        /// </summary>
        [Browsable(false)]
        [AdvancedProcessingParameter]
        [DisplayName("Generate Source -H2O Precursors")]
        [PersistentParameter]
        public bool IncludeH2OLossPrecursors
        {
            get { return _includeH2OLossPrecursors; }
            set { _includeH2OLossPrecursors = value; NotifyPropertyChanged(() => IncludeH2OLossPrecursors); }
        }

        #endregion

        #region CrossLinkPeptideGeneratorAPI

        /// <returns>
        /// [0] = run results, [1] = rt-psms count, [2] = rt to number of CSMS from RT search results map
        /// the count and rt-numResults map are important for the SupervisedCrossLinkPeptidePPolisher 
        /// to know how many peptides to expect in the XICs generated from the target-decoy dbs
        /// </returns>
        public override (List<RunResult> RunResults, int NumAugmentedResults, IDictionary<double, int> RTNumResults)
            GenerateSearchCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector elutionTimeSelector, MSDataTools msTools)
        {
            // Times only candidate generation; it is read for the log line and then restarted.
            var timer = Stopwatch.StartNew();
            // Produces inter-protein pair candidates only; intra and obligate candidates come from
            // GenerateIntraObligateCandidates.
            var results = GenerateInterProteinCandidates(bw, run, xlinker, finalPeptidesMap, elutionTimeSelector, msTools);
            if (bw.CancellationPending)
            {
                // On cancellation the tuple carries nulls and a zero count, so callers must check
                // for null before using the results or the map.
                return (null, 0, null);
            }
            else
            {
                // NumAugmentedResults is simply the number of run results produced here.
                int numResults = results.Count;
                // Per-retention-time result counts from the base class, returned as the third
                // tuple element.
                var rtNumMap = BuildRTNumResultsMap(results);

                // Logging is optional; each entry is a comma-separated line of source file name,
                // stage, result count, elapsed seconds and a label.
                if (Log != null)
                {
                    Log.AppendLine($"{run.Source.FileName},Create Candidates,{results.Count},{timer.Elapsed.TotalSeconds},RunResults");
                    timer.Restart();
                }

                return (results, numResults, rtNumMap);
            }
        }

        /// <summary>
        /// Runs the inter-protein path: counts linkable sites, prunes peptides that cannot link,
        /// builds a per-RT alpha/beta index, drops the peptide map and pairs. The order matters
        /// because CreatePairingIndex must see the pruned map and HeteroInterPairing consumes the
        /// index it builds.
        /// </summary>
        public virtual List<RunResult> GenerateInterProteinCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector elutionTimeSelector, MSDataTools msTools)
        {
            // Per-peptide site counts for this linker from the base class;
            // RemoveUnlinkablePeptides uses them to drop peptides before indexing.
            var requiredCounts = CacheSiteUnionCounts(finalPeptidesMap.Values.Select(t => t.Peptide), xlinker);
            var candidateMap = new ConcurrentDictionary<CrossLinkPeptide, IList<double>>(XLEqualityComparer);
            // Retention times of precursor-level scans, taken with an unbounded precursor
            // tolerance; they are passed to precursor validation at the end of pairing.
            var msRTs = run.Source.GetRetentionTimes(new DataExtractionSettings()
            {
                MSLevel = PrecursorMSLevel,
                PrecursorMassTolerance = double.MaxValue
            });
            var results = new List<RunResult>();

            // Modify the map before converting to pairing index
            RemoveUnlinkablePeptides(finalPeptidesMap, requiredCounts);

            // if we have an interface (not our more precise ConcurrentDictionary),
            // we need to load the values into a usable structure
            finalPeptidesMap = finalPeptidesMap as ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>
                ?? new ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>(finalPeptidesMap);

            // At some RT, there should be N precursors that can be grouped.
            // Each group will have M peptides that fall within that group of
            // precursor masses. If we use 1 RT to
            // represent those peptides, we have M/N peptides that would need to be paired
            // at a time (at least inter-link pairs)
            var rtMap = CreatePairingIndex(run, finalPeptidesMap);
            
            // Release finalPeptidesMap
            finalPeptidesMap.Clear();
            // The Clear above also empties the caller's dictionary when it was passed in as a
            // ConcurrentDictionary, because the cast reuses that instance; nulling the locals lets
            // the collection below reclaim them.
            finalPeptidesMap = null;
            requiredCounts.Clear();
            requiredCounts = null;
            candidateMap.Clear();
            candidateMap = null;
            // Forces a full garbage collection before the memory-heavy pairing pass.
            GC.Collect(); // Why not

            // Pair only inters given that intras would be captured singly later on with intra-specific method
            results.AddRange(HeteroInterPairing(bw, xlinker, run, elutionTimeSelector, msTools, msRTs, rtMap));

            return results;
        }
        #endregion

        /// <summary>
        /// Generate a list of crosslinked peptides paired (pre-validated), made from the RTPairingIndex
        /// </summary>
        public IEnumerable<RunResult>
            HeteroInterPairing(BackgroundWorker bw, CrossLinker xlinker, IRun run, ElutionTimeSelector ets,
                MSDataTools tools, IList<double> msRTs, ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)> rtMap)
        {
            // Pairs alpha and partner masses at each indexed retention time in parallel, keeps
            // inter-protein non-homotypic matches, turns them into run results, interns them and
            // validates them against MS1. Entries are removed from rtMap as they are paired, so
            // rtMap is empty on return.
            var rtsOrdered = rtMap.Keys.ToList();
            // Keyed with XLEqualityComparer so a crosslink explained at several retention times
            // accumulates one list of those times.
            var candidateMap = new ConcurrentDictionary<CrossLinkPeptide, List<double>>(XLEqualityComparer);
            var results = new List<RunResult>();

            // An empty index gives no iterations, so the percent division below never runs with a
            // zero denominator.
            var finish = rtsOrdered.Count;
            int prog = 0;

            // Each iteration handles one retention time; iterations share only candidateMap, whose
            // per-key lists are locked in PairInterLinks.
            Parallel.ForEach(rtsOrdered, GlobalPerformanceSettings.Default.PForOptions, (rt, state) =>
            {
                if (bw.CancellationPending)
                {
                    // Stop prevents new iterations; matches already collected still flow into
                    // CSMTransform and validation below.
                    state.Stop();
                    return;
                }

                // Percent done is the shared counter over the number of retention times, e.g. 50
                // of 200 gives 25; BackgroundWorker.ReportProgress throws unless
                // WorkerReportsProgress is enabled.
                bw.ReportProgress((int)((++prog * 100.0) / finish),
                    $"Finding CSM Candidates ({prog}/{finish})");

                // Each key appears once in the snapshot, so removal fails only if the entry
                // vanished some other way; the exception surfaces from Parallel.ForEach inside an
                // AggregateException. Removing the entry also releases that spectrum's peptide
                // lists once paired.
                if (!rtMap.TryRemove(rt, out (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex) psms))
                {
                    throw new Exception("There was a race to remove an rt-psms kvp from the rtMap during pairing.");
                }

                // The retention time is the spectrum key; that spectrum's precursor m/z and
                // reported charge become the target the pairs must explain.
                var rtScan = run.Source.GetSpectrumInfo(rt);

                PairInterLinks(xlinker, tools, psms, rtScan.PrecursorMass, rtScan.PrecursorCharge, candidateMap, rt);
            });

            // CSMTransform from the base class turns each crosslink and its retention-time list
            // into run results using the elution-time selector.
            var results2 = CSMTransform(candidateMap, run, ets);
            
            // Interning and ID assignment run on the full set of pair results before any are
            // filtered by validation.
            CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(results2, GlobalPerformanceSettings.Default.PForOptions);

            // Only candidates that pass ValidateCandidatePrecursors against the MS1 retention
            // times reach the returned list.
            foreach (var c in ValidateCandidatePrecursors(bw, run, results2, msRTs, ets, tools.MassSelector,
                tools.Smoother, tools.Extractor, tools.PeakPicker, true).ToList())
            {
                results.Add(c);
                candidateMap.TryAdd(c.LinkedPeptide ,new List<double>());
            }

            GC.Collect(); // Why not

            return results;
        }

        /// <summary>
        /// Find hetero, homo, inter, and intra CSMs matching rtMass/z given two spectra alpha and beta dictionaries. CSMs are added to the running candidateMap, which tabulates all CSMs culled from all spectra.
        /// </summary>
        private void PairInterLinks(CrossLinker xlinker, MSDataTools tools,
            (Dictionary<double, List<Peptide>> psmsAlpha, Dictionary<double, List<Peptide>> psmsBeta) psms,
            double specMZ, int specZ, ConcurrentDictionary<CrossLinkPeptide, List<double>> candidateMap, double rt)
        {
            // Pairs every alpha mass in this spectrum's index with candidate partners and keeps
            // only crosslinks that report themselves as inter-protein and not homotypic.
            foreach (var match in PairSpectrumCrosslinks(tools.MassSelector, xlinker, psms.psmsAlpha, psms.psmsBeta, specMZ, specZ))
            {
                if (match.InterProteinStatus && !match.IsHomotypicInterLink)
                {
                    // GetOrAdd with a value allocates a new list on each call but stores only one
                    // per key; the lock is taken on the stored list because List<double> is not
                    // thread-safe and several spectra can reach the same crosslink at once.
                    var candidateList = candidateMap.GetOrAdd(match, new List<double>());
                    lock (candidateList)
                    {
                        candidateList.Add(rt);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps exactly the matches PairInterLinks drops (not inter-protein, or homotypic) plus
        /// any match with no beta peptide, recording each under rt in candidateMap with the same
        /// per-list locking.
        /// </summary>
        private void PairIntraObligateLinks(CrossLinker xlinker, MSDataTools tools,
            (Dictionary<double, List<Peptide>> psmsAlpha, Dictionary<double, List<Peptide>> psmsBeta) psms,
            double specMZ, int specZ, ConcurrentDictionary<CrossLinkPeptide, List<double>> candidateMap, double rt)
        {
            foreach (var match in PairSpectrumCrosslinks(tools.MassSelector, xlinker, psms.psmsAlpha, psms.psmsBeta, specMZ, specZ))
            {
                if (match.BetaPeptide == null || !match.InterProteinStatus || match.IsHomotypicInterLink)
                {
                    var candidateList = candidateMap.GetOrAdd(match, new List<double>());
                    lock (candidateList)
                    {
                        candidateList.Add(rt);
                    }
                }
            }
        }

        /// <summary>
        /// Searches monomers against fragment-spectrum precursors over the full peptide map, then
        /// prunes unlinkable peptides, builds one pairing index per protein group and appends the
        /// pairs found within each group. When validatePrecursors is false, both monomer and pair
        /// results skip MS1 validation.
        /// </summary>
        public override IEnumerable<RunResult> GenerateIntraObligateCandidates(
            BackgroundWorker bw, IRun run, CrossLinker xlinker, 
            IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap,
            ElutionTimeSelector ets,
            MSDataTools msTools,
            bool validatePrecursors = false)
        {
            // Precursor-level retention times, only read when validatePrecursors is true.
            var msRTs = run.Source.GetRetentionTimes(new DataExtractionSettings()
            {
                MSLevel = PrecursorMSLevel,
            });

            // Retention time to precursor m/z and charge for fragment spectra; SearchMonomers
            // looks up every PSM retention time in it.
            var rtPrecursors = MakePrecursorWithChargesMap(run, FragmentMSLevel);
            var siteCounts = CacheSiteUnionCounts(finalPeptidesMap.Values.Select(t => t.Peptide), xlinker);

            // Runs before RemoveUnlinkablePeptides, so peptides that cannot take part in a pair
            // can still yield free, dead-end or cleaved monomer candidates.
            var candidateMap = SearchMonomers(bw, xlinker, msTools.MassSelector, rtPrecursors, siteCounts, finalPeptidesMap);
            var results = CSMTransform(candidateMap, run, ets);
            // Monomer results are interned and given IDs before the pair results are appended.
            CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(results, GlobalPerformanceSettings.Default.PForOptions);

            if (validatePrecursors)
            {
                results = ValidateCandidatePrecursors(bw, run, results, msRTs, ets, msTools.MassSelector,
                    msTools.Smoother, msTools.Extractor, msTools.PeakPicker, true).ToList();
            }

            // Pruning after the monomer search narrows only the pairing stage.
            RemoveUnlinkablePeptides(finalPeptidesMap, siteCounts);
            finalPeptidesMap = finalPeptidesMap as ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> ??
                               new ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>(finalPeptidesMap);

            // Peptides are grouped by the absolute value of their protein Id, and pairing never
            // crosses groups.
            var proteinSpecificRTMaps = CreateIntraObligateProteinPairingIndex(finalPeptidesMap);

            // Release finalPeptidesMap
            finalPeptidesMap.Clear();
            // siteCounts and candidateMap are no longer read once the monomer results exist; the
            // Clear above empties the caller's map when it was already a ConcurrentDictionary.
            siteCounts.Clear();
            candidateMap.Clear();
            
            // Pair results follow the monomer results in the returned list.
            foreach (var xl in SingleShotIntraObligateCrossLinkPairing(bw, xlinker, run, ets, msTools, msRTs,
                proteinSpecificRTMaps, validatePrecursors))
            {
                results.Add(xl);
            }

            return results;
        }

        /// <summary>
        /// Pairs peptides within each protein group: groups run in parallel, and each group's
        /// retention times run in sequence inside its task. Unlike HeteroInterPairing, every match
        /// is kept, with no inter/intra or homotypic filter.
        /// </summary>
        public IEnumerable<RunResult>
            SingleShotIntraObligateCrossLinkPairing(BackgroundWorker bw, CrossLinker xlinker, IRun run,
                ElutionTimeSelector ets,
                MSDataTools tools, IList<double> msRTs,
                ConcurrentDictionary<int, ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>> proteinSpecificRTMaps, bool validatePrecursors=false)
        {
            // Progress here counts protein groups, not retention times.
            var finish = proteinSpecificRTMaps.Count;
            var progress = 0;
            var candidates = new ConcurrentDictionary<CrossLinkPeptide, List<double>>(XLEqualityComparer);
            var results = new List<RunResult>();

            // On cancellation, only the groups processed so far contribute to the results below.
            Parallel.ForEach(proteinSpecificRTMaps.Values, GlobalPerformanceSettings.Default.PForOptions, (rtMap, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                bw.ReportProgress((int) ((++progress * 100.0) / finish),
                    $"[{progress}/{finish}] Finding CSM Candidates ({progress}/{finish})");

                // Keys are snapshotted so entries can be removed while iterating; only this task
                // touches this group's map.
                foreach (var rt in rtMap.Keys.ToList())
                {
                    // Same removal guard as the inter pass; a failure here aborts the whole
                    // parallel loop.
                    if (!rtMap.TryRemove(rt, out (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex) psms))
                    {
                        throw new Exception("There was a race to remove an rt-psms kvp from the rtMap during pairing.");
                    }

                    // Fragment spectrum at this retention time, supplying the precursor m/z and
                    // charge to match.
                    var spec = run.Source.GetSpectrumInfo(rt);
                    
                    foreach (var xl in PairSpectrumCrosslinks(tools.MassSelector, xlinker, psms.AlphaPeptideIndex, psms.BetaPeptideIndex, spec.PrecursorMass, spec.PrecursorCharge))
                    {
                        // The candidates map spans all groups, so the same crosslink key from
                        // different tasks merges into one locked list.
                        var candidateList = candidates.GetOrAdd(xl, new List<double>());
                        lock (candidateList)
                        {
                            candidateList.Add(rt);
                        }
                    }
                }

            });

            // Conversion and interning wait until every group has been paired.
            var results2 = CSMTransform(candidates, run, ets);
            CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(results2, GlobalPerformanceSettings.Default.PForOptions);

            // Pair results are validated against their precursors only when validatePrecursors is
            // true, as the monomer results above are.
            foreach (var c in !validatePrecursors ? results2 : ValidateCandidatePrecursors(bw, run, results2, msRTs, ets, tools.MassSelector, tools.Smoother, tools.Extractor, tools.PeakPicker, true).ToList())
            {
                results.Add(c);
            }

            return results;
        }

        /// <summary>
        /// Moves the retention-time runs that nextRT has already closed into a new map and leaves
        /// open tails behind; candidateMap and its lists are changed in place. Example with
        /// ElutionWidth 1.0, list [10.0, 10.2, 11.0] and nextRT 11.2: at i=1 the next value 11.0
        /// exceeds 10.2+0.5, so [10.0, 10.2] moves; at i=2 nextRT 11.2 does not exceed 11.5, so
        /// [11.0] stays.
        /// </summary>
        public ConcurrentDictionary<CrossLinkPeptide, List<double>> ExtractMergeableCandidates(
            ConcurrentDictionary<CrossLinkPeptide, List<double>> candidateMap,
            ElutionTimeSelector ets,
            double nextRT)
        {
            // A non-positive nextRT returns the same map instance unchanged; nothing is split or
            // removed.
            if (nextRT <= 0)
            {
                return candidateMap;
            }

            // Keyed with XLEqualityComparer so moved entries merge the same way as the pairing
            // maps.
            var mergeable = new ConcurrentDictionary<CrossLinkPeptide, List<double>>(XLEqualityComparer);
            // Keys are snapshotted because entries are removed during the loop; each key is
            // handled by a single iteration, so its list and its mergeable entry are touched by
            // one thread.
            Parallel.ForEach(candidateMap.Keys.ToList(),
                GlobalPerformanceSettings.Default.PForOptions,
                (xl, state) =>
            {
                // A key from the snapshot must still be present, since only its own iteration
                // removes it.
                if (!candidateMap.TryGetValue(xl, out var candidateList))
                {
                    throw new Exception(
                        "A crosslink key was missing from the candidate map when retrieved... this is an unrecoverable error. Race? equality comparer failure?");
                }

                // Empty lists stay in candidateMap untouched.
                if (candidateList.Count == 0)
                {
                    // nothing to be done.
                    return;
                }

                //  There is only one value here and the next RT falls past the elution width.
                if (candidateList.Count == 1 && nextRT > candidateList[0] + ets.ElutionWidth)
                {
                    // The same list instance moves to mergeable. Example: [10.0] with ElutionWidth
                    // 1.0 and nextRT 11.5 moves, since 11.5 > 11.0; with nextRT 10.8 the loop
                    // below does nothing and the entry stays.
                    mergeable.TryAdd(xl, candidateList);
                    candidateMap.TryRemove(xl, out List<double> _);
                    return;
                }

                // Sorting in place makes run detection walk ascending retention times and leaves
                // the retained tail sorted.
                candidateList.Sort();
                bool keepAll = false;
                int firstValidIndex = 0;
                // Starting at 1 means index 0 is never a split point, so the first two RTs always
                // move together. A run ends at i when the next RT, or nextRT after the last one,
                // is more than half an elution width later. The moved range is
                // [firstValidIndex, i], so the element at i closes the run.
                for (int i = 1; i < candidateList.Count; i++)
                {
                    // The last element is compared with nextRT instead of a following list value.
                    var _rt = i + 1 == candidateList.Count ? nextRT : candidateList[i + 1];
                    

                    if (_rt > candidateList[i] + (ets.ElutionWidth / 2))
                    {
                        // we have a candidate we can keep
                        keepAll = true;

                        // Runs closed within one list accumulate into a single mergeable list in
                        // ascending order.
                        var keepList = mergeable.GetOrAdd(xl, new List<double>());
                        keepList.AddRange(candidateList.GetRange(firstValidIndex, i + 1 - firstValidIndex));
                        firstValidIndex = i + 1;
                    }
                }

                // When every element moved, the key leaves candidateMap; otherwise the moved
                // prefix is cut so only the open tail remains. With no closed run firstValidIndex
                // is 0 and nothing is removed.
                if (keepAll && firstValidIndex == candidateList.Count)
                {
                    candidateList.Clear();
                    candidateMap.TryRemove(xl, out List<double> _);
                }
                else
                {
                    candidateList.RemoveRange(0, firstValidIndex);
                }
            });

            return mergeable;
        }

        /// <summary>
        /// Runs monomer search and whole-run pairing, with no protein grouping and no inter/intra
        /// filter, and returns the combined crosslink-to-retention-times map without building run
        /// results. Monomer and pair entries share the map SearchMonomers created.
        /// </summary>
        public override IDictionary<CrossLinkPeptide, IList<double>> GenerateCrossLinksAndGetRts(BackgroundWorker bw,
            CrossLinker xlinker, IRun run, ElutionTimeSelector ets, AccurateMassSelector ms1Selector,
            IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            // Uses the base MakePrecursorMap, where GenerateIntraObligateCandidates uses
            // MakePrecursorWithChargesMap; either supplies the precursor m/z and charge per
            // retention time that SearchMonomers reads.
            var rtPrecursors = MakePrecursorMap(run, FragmentMSLevel);
            var siteCounts = CacheSiteUnionCounts(finalPeptidesMap.Values.Select(t => t.Peptide), xlinker);
            var candidateMap = SearchMonomers(bw, xlinker, ms1Selector, rtPrecursors, siteCounts,
                finalPeptidesMap);

            // modify the map before converting to pairing index
            RemoveUnlinkablePeptides(finalPeptidesMap, siteCounts);

            // if we have an interface (not our more precise ConcurrentDictionary),
            // we need to load the values into a usable structure
            finalPeptidesMap = finalPeptidesMap as ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>
                ?? new ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>(finalPeptidesMap);

            // Built from the pruned map; the peptide map is not read after this.
            var rtMap = CreatePairingIndex(run, finalPeptidesMap);

            // Release finalPeptidesMap
            finalPeptidesMap.Clear();
            finalPeptidesMap = null;
            siteCounts.Clear();
            siteCounts = null;

            GC.Collect();

            // Progress counts retention times in the index.
            var finish = rtMap.Count;
            var progress = 0;

            // Pair Inter Links
            Parallel.ForEach(rtMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, (rt, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                bw.ReportProgress((int)((++progress * 100.0) / finish),
                    $"Finding CSM Candidates ({progress}/{finish})");

                // Each spectrum's alpha/beta index is removed as it is paired, so rtMap ends
                // empty.
                if (!rtMap.TryRemove(rt, out (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex) psms))
                {
                    throw new Exception("There was a race to remove an rt-psms kvp from the rtMap during pairing.");
                }

                var rtScan = run.Source.GetSpectrumInfo(rt);

                // Find any cross-links that we can that match the rt/specZ.
                foreach (var match in PairSpectrumCrosslinks(ms1Selector, xlinker, psms.AlphaPeptideIndex, psms.BetaPeptideIndex, rtScan.PrecursorMass, rtScan.PrecursorCharge))
                {
                    // Monomer and pair keys go into the same map; concurrent appends to one key's
                    // list are serialized by the lock.
                    var candidateList = candidateMap.GetOrAdd(match, new List<double>());
                    lock (candidateList)
                    {
                        candidateList.Add(rt);
                    }
                }
            });

            return candidateMap;
        }

        /// <summary>
        /// For each peptide in parallel, tests it at each charge from 1 to MaxCharge as a free
        /// monomer and, for peptides in siteCounts, with each dead-end mass, each cleaved tag when
        /// InSourceFragmentation is on, and each bound mass when it has two or more sites,
        /// recording the fragment-spectrum retention times it explains. Explained precursor tuples
        /// leave that peptide's working list unless keepAllRTMassTuples is set, and the peptide
        /// stops once none remain.
        /// </summary>
        public ConcurrentDictionary<CrossLinkPeptide, List<double>> SearchMonomers(BackgroundWorker bw,            
            CrossLinker xlinker,
            AccurateMassSelector ms1Selector,
            IDictionary<double, (double cursorMZ, int precursorZ)> rtPrecursors, 
            Dictionary<Peptide, int> siteCounts,
            IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            // No XLEqualityComparer here, so keys use CrossLinkPeptide's own equality; TryAdd
            // below keeps the first list stored for a repeated key.
            var candidateMap = new ConcurrentDictionary<CrossLinkPeptide, List<double>>();

            // When true, matched precursor tuples stay in each peptide's working list, so one
            // spectrum can explain several modification types of the same peptide.
            var keepAllRTMassTuples = false;

            //  add any other desired tertiary mass loss to the ms1 tolerance overshoot below
            var tertiaryMass = ((IncludeNH3LossPrecursors) ? MassModification.NH3Loss.MonoisotopicMass : 0) +
                               ((IncludeH2OLossPrecursors) ? MassModification.H2OLoss.MonoisotopicMass : 0);

            //  this is probably redundant with the apex RT method of the same purpose
            var candidateMasses = xlinker.BoundMasses.Concat(xlinker.DeadEndMasses);
            // Cleaved tag masses join the comparison only with in-source fragmentation on.
            if (InSourceFragmentation)
            {
                candidateMasses = candidateMasses.Concat(xlinker.GetAllCleavedTagsMassModifications());
            }
            
            // Sets keepAllRTMassTuples when any candidate mass differs from any candidate mass,
            // itself included, by the summed loss mass within the one-sided tolerance at mass
            // 1000. With neither loss flag set the summed loss is 0 and each mass matches itself,
            // so the flag turns on whenever there is a candidate mass and the tolerance is
            // positive.
            foreach (var modMass in candidateMasses)
            {
                if (candidateMasses.Any(m => Math.Abs(m.MonoisotopicMass - modMass.MonoisotopicMass - tertiaryMass) < ms1Selector.GetMZToleranceForMassOneSide(1000)))
                {
                    keepAllRTMassTuples = true;
                    break;
                }
            }

            // Offsets passed down to ExtricateCandidateRTs, where they are divided by the
            // candidate charge to bracket how far from the candidate a precursor may sit; at
            // charge 2 they give about 1.0 and 3.0 plus tolerance.
            double lowerMZThreshold = 2.0;   // these empirical thresholds will always be a bit arbitrary, but can over time only be shored up by experiment.
            double upperMZThreshold = 6.0;

            int progress = 0;
            var progressFinish = finalPeptidesMap.Count;

            // Parallelism is capped at the configured usable core count instead of the shared
            // PForOptions.
            Parallel.ForEach(finalPeptidesMap.Values, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (psms, state) =>
            {
                // For each peptide a working list is built from its PSMs with E-value below
                // AlphaPercentEThreshold, each retention time looked up in rtPrecursors, where a
                // missing key throws. The slots named E, Rt, Index and Intensity hold the
                // retention time, precursor m/z, precursor charge and E-value, and the list is
                // sorted by precursor m/z, which ExtricateCandidateRTs relies on.
                var p1 = psms.Peptide;

                // Progress is reported before the cancellation check, so a cancelled iteration
                // still reports.
                bw.ReportProgress((int) (100.0*(++progress)/progressFinish),
                    $"Identifying PSM Candidates ({progress}/{progressFinish})");

                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                //  keep precursors within the alpha threshold, sorted by precursor m/z
                var remainingRTMassTuples = finalPeptidesMap[p1.Id].PSMs
                    .Where(t => t.Item2 < AlphaPercentEThreshold)
                    .Select(tpl => (
                        E: tpl.Item1,
                        Rt: rtPrecursors[tpl.Item1].cursorMZ,
                        Index: rtPrecursors[tpl.Item1].precursorZ,
                        Intensity: tpl.Item2))
                    .OrderBy(t => t.Rt)
                    .ToList();

                // only look for peptides up to the maximum charge
                for (var z = 1; z <= MaxCharge && remainingRTMassTuples.Count > 0; z++)
                {
                    // Free monomers come first at each charge, so they claim precursor tuples
                    // before any modified form.
                    foreach (var c in GenerateValidXLMonomersForTypeAndMod(p1, z, CrossLinkType.Free,
                            null, xlinker, ms1Selector, lowerMZThreshold, upperMZThreshold, ref remainingRTMassTuples, keepAllRTMassTuples))
                    {
                        // Only non-empty retention-time lists come back; a repeated key keeps its
                        // first list.
                        candidateMap.TryAdd(c.XL, c.Candidates);
                    }
                    // Stops raising the charge once every precursor tuple has been explained.
                    if (remainingRTMassTuples.Count < 1)
                    {
                        break;
                    }

                    // only need to check this for peptides with more than 1 site
                    if (siteCounts.ContainsKey(p1))
                    {
                        // Dead-end masses are tried for any peptide present in siteCounts, each
                        // consuming tuples in turn.
                        foreach (var deXL in xlinker.DeadEndMasses)
                        {
                            if (remainingRTMassTuples.Count < 1)
                            {
                                break;
                            }
                            foreach (var c in GenerateValidXLMonomersForTypeAndMod(p1, z, CrossLinkType.DeadEnd,
                                    deXL, xlinker, ms1Selector, lowerMZThreshold, upperMZThreshold, ref remainingRTMassTuples, keepAllRTMassTuples))
                            {
                                candidateMap.TryAdd(c.XL, c.Candidates);
                            }
                        }
                        // Cleaved tag masses are tried with the CleavedCrossLink type only when
                        // in-source fragmentation is enabled.
                        if (InSourceFragmentation)
                        {
                            foreach (var cleavedMass in xlinker.GetAllCleavedTagsMassModifications())
                            {
                                if (remainingRTMassTuples.Count < 1)
                                {
                                    break;
                                }
                                foreach (var c in GenerateValidXLMonomersForTypeAndMod(p1, z, CrossLinkType.CleavedCrossLink,
                                    cleavedMass, xlinker, ms1Selector, lowerMZThreshold, upperMZThreshold, ref remainingRTMassTuples, keepAllRTMassTuples))
                                {
                                    candidateMap.TryAdd(c.XL, c.Candidates);
                                }
                            }
                        }
                        // Bound linker masses are tried only for peptides with at least two sites,
                        // and are built with the DeadEnd type.
                        if (siteCounts[p1] >= 2)
                        {
                            foreach (var boundMass in xlinker.BoundMasses)
                            {
                                if (remainingRTMassTuples.Count < 1)
                                {
                                    break;
                                }
                                foreach (var c in GenerateValidXLMonomersForTypeAndMod(p1, z, CrossLinkType.DeadEnd,
                                    boundMass, xlinker, ms1Selector, lowerMZThreshold, upperMZThreshold, ref remainingRTMassTuples, keepAllRTMassTuples))
                                {
                                    candidateMap.TryAdd(c.XL, c.Candidates);
                                }
                            }
                        }
                    }
                }
            });

            return candidateMap;
        }

        /// <summary>
        /// For one peptide, charge, type and modification, tries the form without loss and then
        /// each enabled loss variant, keeping those within MinMassRange..MaxMassRange and
        /// collecting the retention times each explains. remainingRTMassTuples is replaced after
        /// each variant, so later variants and later calls see only tuples still unexplained,
        /// unless keepAllRTMassTuples keeps them all.
        /// </summary>
        public IList<(CrossLinkPeptide XL, List<double> Candidates)> GenerateValidXLMonomersForTypeAndMod(
            Peptide peptide,
            int z,
            CrossLinkType type,
            MassModification massMod,
            CrossLinker xlinker,            
            AccurateMassSelector ms1Selector, 
            double lowerMZThreshold, double upperMZThreshold,
            ref List<(double E, double Rt, int Index, double Intensity)> remainingRTMassTuples, bool keepAllRTMassTuples)
        {
            IList<(CrossLinkPeptide XL, List<double>)> result = new List<(CrossLinkPeptide XL, List<double>)>();

            List<double> rts;

            // null stands for no tertiary modification and is tried first.
            var tertiaryMods = new List<MassModification> {null};
            if (IncludeH2OLossPrecursors)
            {
                tertiaryMods.Add(MassModification.H2OLoss);
            }
            if (IncludeNH3LossPrecursors)
            {
                tertiaryMods.Add(MassModification.NH3Loss);
            }

            foreach (var tertiaryMod in tertiaryMods) {

                // Also guards ExtricateCandidateRTs, which reads the first and last tuple and
                // needs a non-empty list.
                if (remainingRTMassTuples.Count < 1)
                {
                    break;
                }

                // Alpha only, no beta peptide; the linker, modification, tertiary loss and charge
                // set its mass.
                var xlc = new CrossLinkPeptide(peptide, null, xlinker, massMod, null, tertiaryMod, z, type);

                if (xlc.MonoIsotopicMass >= MinMassRange && xlc.MonoIsotopicMass <= MaxMassRange)
                {
                    // Free monomers use the threshold divided by 100, so with
                    // AlphaPercentEThreshold 5 a PSM needs E at most 0.05; modified forms use 5 as
                    // is.
                    var dividedE = type == CrossLinkType.Free ? AlphaPercentEThreshold / 100.0 : AlphaPercentEThreshold;
                    // Tuples explained by this variant are gone from the list handed to the next
                    // variant.
                    var (singleLinksRTs, remainingCandidates) = ExtricateCandidateRTs(ms1Selector, xlc, remainingRTMassTuples, lowerMZThreshold, upperMZThreshold, dividedE, keepAllRTMassTuples);
                    rts = singleLinksRTs;
                    remainingRTMassTuples = remainingCandidates;

                    // Variants that explain no spectrum are not returned.
                    if (rts.Any())
                    {
                        result.Add((xlc, rts));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Return a list of rts and keepable tuples after extracting valid CSMs from acquired MS2 spectra.
        /// </summary>
        /// <param name="mzSortedTuples">Precursor tuples sorted by ascending precursor m/z</param>
        /// <param name="xl">CLP to match to a precursor in mzSorted, or those outside mzSorted's range</param>
        public (List<double> Rt, List<(double E, double Rt, int Index, double Intensity)> remainingCandidateMasses) ExtricateCandidateRTs(
            AccurateMassSelector mztSelector, 
            CrossLinkPeptide xl,
            List<(double E, double Rt, int Index, double Intensity)> mzSortedTuples,
            double lowerMZThreshold, double upperMZThreshold,
            double percentEThreshold, bool keepAllTuples = false)
        {
            // Returns the retention times of precursor tuples the candidate explains plus the
            // tuples left for later candidates. mzSortedTuples must be non-empty and sorted by
            // ascending precursor m/z, because First and Last give the range bounds. The tolerance
            // taken here, at the candidate's mass, is used for the range and window checks.
            var mzTolerance = mztSelector.GetMZToleranceForMassOneSide(xl.MonoIsotopicMass);

            //  I guess this covers the very probable case where the theorized lower bracket of this peptide's MS2 acquisition
            //  range fall outside the range of precursors possible for a linked peptide
            if (xl.MonoIsotopicMass > mzSortedTuples.Last().Rt + mzTolerance || xl.MonoIsotopicMass < mzSortedTuples.First().Rt - mzTolerance)
            {
                // Out of range: nothing explained and the input list is returned as is.
                return (new List<double>(), mzSortedTuples);
            }

            //  bracket where the top of the isolation window might be, based on lower and upper bounds plus
            //  precursor mass
            var arbitraryMargin = lowerMZThreshold / xl.Charge + mzTolerance;
            var xlMonoMass = xl.MonoIsotopicMass;
            // Within arbitraryMargin of the candidate any precursor is tested; beyond it only
            // precursors above the candidate up to xlUpperBracket are. At charge 2 with tolerance
            // 0.01 and thresholds 2.0 and 6.0, margin is 1.01 and bracket 3.01, so for a candidate
            // at 800.0 precursors at 799.0 and 802.5 are tested while 798.0 and 804.0 are kept for
            // later.
            var xlUpperBracket = upperMZThreshold / xl.Charge + mzTolerance;

            var rts = new List<double>();
            var keepRange = new List<(double E, double Rt, int Index, double Intensity)>();

            for (var i = 0; i < mzSortedTuples.Count; i++)
            {
                var (specE, specMz, specZ, specIntensity) = mzSortedTuples[i];

                // avoid too many P.S.M. 
                if (specIntensity > percentEThreshold)
                {
                    // Tuples above the E threshold are skipped without entering keepRange, so
                    // unless keepAllTuples they leave the working list.
                    continue;
                }

                // With UseReportedCharge on, a tuple whose reported charge is below the candidate
                // charge is skipped and likewise not carried forward.
                if (UseReportedCharge && xl.Charge > specZ)
                {
                    // skip precursors whose reported charge is below the charge of the xl
                    continue;      
                }

                // check if we're being low-balled by the isolation window
                // problem: this threshold will probably be way too small for any window that crosses two integers, no matter how we
                // pad with the arbitrary formula above (about 0.05 m/z values in tight isolation windows, depending on
                // how the instrument handles thresholds at submilliunit tolerance...)
                mzTolerance = mztSelector.GetMZToleranceForMassOneSide(specMz);
                // mzTolerance was just recomputed at the precursor m/z for the ValidatePrecursorMZ
                // check; the window bounds still use the values computed at the candidate mass.
                if (Math.Abs(xl.MonoIsotopicMass - specMz) > arbitraryMargin)
                {
                    if (specMz < xl.MonoIsotopicMass || Math.Abs(xlMonoMass - specMz) > xlUpperBracket)
                    {
                        // Outside the window the tuple stays available for other candidates.
                        keepRange.Add(mzSortedTuples[i]);
                        continue;
                    }
                }

                //  can any of the identified (mz, z) pairs from the survey scan be explained by xl?
                if (!CompletePairingGenerator.ValidatePrecursorMZ(mzTolerance, xl, specMz))
                {
                    // Inside the window but rejected by
                    // CompletePairingGenerator.ValidatePrecursorMZ, the tuple is also kept for
                    // other candidates.
                    keepRange.Add(mzSortedTuples[i]);
                    continue;
                }

                //  OK, it does explain the precursor.
                rts.Add(specE);
            }

            // Explained tuples are in neither list, so they are consumed unless keepAllTuples
            // returns the original list unchanged.
            return (rts, keepAllTuples ? mzSortedTuples : keepRange);
        }

        /// <summary>
        /// given the bracketing established by the mass tolerance, check the alpha/partner mass combinations
        /// and return the crosslinked peptides whose mass matches the precursor mass.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> PairSpectrumCrosslinks(AccurateMassSelector ms1Selector,
            CrossLinker xlinker, IDictionary<double, List<Peptide>> alphaIndex,
            IDictionary<double, List<Peptide>> betaIndex, double rtMass, int rtZ)
        {
            // For each alpha mass the partners are every alpha mass at or below it plus every beta
            // mass, so each alpha-alpha pair, including a mass with itself, is tried once.
            // Example: alpha keys 1000 and 1500 with beta key 800 give partners 1000 and 800 for
            // alpha 1000, and 1000, 1500 and 800 for alpha 1500. Results are yielded lazily.
            foreach (var alphaMass in alphaIndex.Select(b => b.Key))
            {
                // Distinct turns a mass present in both indexes into one partner slot;
                // StepCrossLinks still pairs it with peptides from both indexes.
                var beta = alphaIndex.Select(b => b.Key).Where(mz => mz <= alphaMass)
                     .Concat(betaIndex.Select(b => b.Key)).Distinct().ToArray();

                // ValidCrossLinks overwrites this array's entries as partners are consumed; a
                // fresh array is built for each alpha mass.
                var xlMatches = ValidCrossLinks(ms1Selector, xlinker, alphaIndex, betaIndex, alphaMass, beta, rtMass,
                    rtZ);

                foreach (var xl in xlMatches)
                {
                    yield return xl;
                }
            }
        }

        /// <summary>
        /// For each bound linker mass, coarse-filters partners at the reported charge, builds
        /// crosslinks and keeps those passing RTIterativePairing.ValidatePrecursorMass; with
        /// UseReportedCharge off it repeats for each other charge from MinCharge to MaxCharge
        /// against the same precursor m/z. A partner is used by at most one bound mass and charge,
        /// because StepCrossLinks marks it -1 and it is filtered out before the next try.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> ValidCrossLinks(AccurateMassSelector ms1Selector,
            CrossLinker xlinker, IDictionary<double, List<Peptide>> alphaIndex,
            IDictionary<double, List<Peptide>> betaIndex, double alpha, double[] partnerMasses, double rtMass,
            int rtZ)
        {

            foreach (var bm in xlinker.BoundMasses)
            {
                // Indexes into partnerMasses of partners whose combined m/z with alpha lies near
                // rtMass at charge rtZ.
                var matchedPartners = CoarselyValidateMassPairs(ms1Selector, alpha, partnerMasses, bm, rtMass, rtZ);
                
                // Lazy: partner marking happens while the foreach below enumerates this sequence,
                // so filtering consumed masses must come after that loop finishes.
                var crosslinks = StepCrossLinks(alphaIndex, betaIndex, rtZ, alpha, partnerMasses, matchedPartners, xlinker, bm);

                // A consumed partner stays consumed even when the exact precursor check rejects
                // every crosslink built from it.
                foreach (var xl in crosslinks
                        .Where(xl => RTIterativePairing.ValidatePrecursorMass(ms1Selector, xl, rtMass, 0.001)))
                {
                    yield return xl;
                }
                // Drops the -1 markers; the reassigned array leaves later charges and bound masses
                // with only unused partners.
                partnerMasses = partnerMasses.Where(mz => mz > 0).ToArray();

                // With every partner consumed, no other bound mass or charge can match.
                if (!partnerMasses.Any())
                {
                    break;
                }

                if (!UseReportedCharge)
                {
                    // Crosslinks built here carry charge z, not the reported charge, but are
                    // checked against the same rtMass.
                    for (var z = MinCharge; z <= MaxCharge; z++)
                    {
                        if (z == rtZ)
                        {
                            continue;
                        }

                        // Same filter at the alternative charge over the remaining partners.
                        matchedPartners = CoarselyValidateMassPairs(ms1Selector, alpha, partnerMasses, bm, rtMass, z);

                        crosslinks = StepCrossLinks(alphaIndex, betaIndex, z, alpha, partnerMasses, matchedPartners, xlinker, bm);

                        foreach (var xl in crosslinks
                            .Where(xl => RTIterativePairing.ValidatePrecursorMass(ms1Selector, xl, rtMass, 0.001)))
                        {
                            yield return xl;
                        }
                        partnerMasses = partnerMasses.Where(mz => mz > 0).ToArray();

                        if (!partnerMasses.Any())
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds CrossLinked peptides for alpha and each matched partner index: every alpha
        /// peptide at that mass is paired with every peptide at the partner mass in the beta index
        /// and in the alpha index, and each pair also yields H2O and NH3 loss variants when
        /// enabled, so one pair can give up to three crosslinks. Each consumed partner slot is
        /// overwritten with -1 in the caller's array.
        /// </summary>
        protected IEnumerable<CrossLinkPeptide> StepCrossLinks(
            IDictionary<double, List<Peptide>> alphaIndex,
            IDictionary<double, List<Peptide>> betaIndex, 
            int z, double alpha,
            double[] partnerMasses,
            IEnumerable<int> matchedPartners,
            CrossLinker xlinker, 
            MassModification bm)
        {
            // When called from PairSpectrumCrosslinks, alpha is one of alphaIndex's keys.
            if (!alphaIndex.ContainsKey(alpha))
            {
                throw new ArgumentException("Could not find alpha mass key in alpha index");
            }

            var alphaPeptides = alphaIndex[alpha];

            // step through the partner array to find any values whose mass combinations with alpha result in
            // the + [crosslink mass]
            foreach(var matchedPartner in matchedPartners)
            {
                // Read before marking so the real mass is used for the index lookups.
                double p2Mass = partnerMasses[matchedPartner];

                // flag consumed values
                partnerMasses[matchedPartner] = -1;

                // A partner mass may be a key in both indexes; both branches then run and pair
                // alpha with peptides from each.
                if (betaIndex.ContainsKey(p2Mass))
                {
                    foreach (var p1 in alphaPeptides)
                    {
                        foreach (var p2 in betaIndex[p2Mass])
                        {
                            // p1 is the alpha peptide of the crosslink; z is the charge under
                            // test, not necessarily the reported one.
                            var xl = new CrossLinkPeptide(p1, p2, xlinker, bm, z, CrossLinkType.CrossLinked);
                            yield return xl;
                            if (IncludeH2OLossPrecursors)
                            {
                                yield return GenerateTertiaryModdedPeptide(xl, MassModification.H2OLoss);
                            }

                            if (IncludeNH3LossPrecursors)
                            {
                                yield return GenerateTertiaryModdedPeptide(xl, MassModification.NH3Loss);
                            }
                        }
                    }
                }

                // Alpha-alpha pairs include a peptide paired with itself when the partner mass
                // equals alpha.
                if (alphaIndex.ContainsKey(p2Mass))
                {
                    foreach (var p1 in alphaPeptides)
                    {
                        foreach (var p2 in alphaIndex[p2Mass])
                        {
                            var xl = new CrossLinkPeptide(p1, p2, xlinker, bm, z, CrossLinkType.CrossLinked);
                            yield return xl;
                            if (IncludeH2OLossPrecursors)
                            {
                                yield return GenerateTertiaryModdedPeptide(xl, MassModification.H2OLoss);
                            }

                            if (IncludeNH3LossPrecursors)
                            {
                                yield return GenerateTertiaryModdedPeptide(xl, MassModification.NH3Loss);
                            }
                        }
                    }
                }
            }
        }

        /// <param name="run">IRun to extract MS1 scans from</param>
        /// <param name="finalPeptidesMap">The scores/intensities for the peptides that scored well enough to be paired</param>
        protected ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>
            CreatePairingIndex(IRun run, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            // Builds, per retention time, an alpha index and a beta index keyed by exact peptide
            // monoisotopic mass. Empty input gives an empty map, and each retention time is
            // handled in its own parallel iteration that writes only its own key.
            if (!finalPeptidesMap.Any())
            {
                return new ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>();
            }

            // Grab only the top N scores grouped by mass.
            var rtPSM = MakeFinalRTPSMMap(finalPeptidesMap);
            
            // build inter-peptide pairing index
            var finalRtMap =
                new ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>();
            // MakeFinalRTPSMMap from the base class supplies, per retention time, the peptides and
            // E-values this loop partitions.
            Parallel.ForEach(rtPSM, GlobalPerformanceSettings.Default.PForOptions, (kvp) =>
            {
                var rt = kvp.Key;
                var setsAndPeps = kvp.Value;
                var alphaPeptides = new Dictionary<double, List<Peptide>>();
                var betaPeptides = new Dictionary<double, List<Peptide>>();

                // Reduction applies only when TopN is positive and there are more than TopN
                // peptides. Peptides are grouped by the integer part of ln(E/10000): E=1 gives -9,
                // E=100 gives -4, E=10000 gives 0. Groups sort ascending, so lowest-E groups come
                // first, and TopN counts groups, not peptides, so more than TopN peptides can
                // remain.
                if (TopN > 0 && setsAndPeps.Count > TopN)
                {
                    //  group by score order class
                    var peps = setsAndPeps
                        .GroupBy(g => (int)Math.Log(g.Item2 / 10000.0))
                        .OrderBy(o => o.Key)
                        // take members of top group, then next to top group, ... until the count is reached
                        .Take(TopN)
                        .SelectMany(g => g)
                        .DistinctBy(p => p.Item1.Id)
                        .ToList();
                    setsAndPeps = peps;
                }

                // The alpha index takes peptides with E below AlphaPercentEThreshold; all others,
                // including those exactly at it, go to beta.
                foreach (var t in setsAndPeps)
                {
                    var peptide = t.Item1;
                    if (t.Item2 < AlphaPercentEThreshold)
                    {
                        if (alphaPeptides.ContainsKey(peptide.MonoIsotopicMass))
                        {
                            alphaPeptides[peptide.MonoIsotopicMass].Add(peptide);
                        }
                        else
                        {
                            alphaPeptides[peptide.MonoIsotopicMass] = new List<Peptide>() { peptide };
                        }
                    }
                    else
                    {
                        if (betaPeptides.ContainsKey(peptide.MonoIsotopicMass))
                        {
                            betaPeptides[peptide.MonoIsotopicMass].Add(peptide);
                        }
                        else
                        {
                            betaPeptides[peptide.MonoIsotopicMass] = new List<Peptide>() { peptide };
                        }
                    }
                }

                // Peptides repeated by Id are removed within each mass list; peptides with equal
                // masses share one list.
                finalRtMap.TryAdd(rt, (AlphaPeptideIndex: alphaPeptides.ToDictionary(x => x.Key, x => x.Value.DistinctBy(p => p.Id).ToList()),
                    BetaPeptideIndex: betaPeptides.ToDictionary(x => x.Key, x => x.Value.DistinctBy(p => p.Id).ToList())));
            });

            return finalRtMap;
        }

        /// <summary>
        /// create an elegant data structure which can be used to efficiently do computations on a race-free collection of PSMs object
        /// </summary>
        protected ConcurrentDictionary<int, ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>>
            CreateIntraObligateProteinPairingIndex(IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            // this data structure is created for intra-links because they involve self pairings,
            // although we release this flexibility only for the obligate xl

            // create a collection of PSMs concurrent dictionaries, corresponding to each priority protein
            // (alpha lhs sequence) we have values for.
            var proteinPeptidesMap = new ConcurrentDictionary<int, ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>>();

            // Groups peptides by the absolute value of their protein Id, then builds a pairing
            // index per group with the same TopN reduction and alpha/beta split as
            // CreatePairingIndex. Ids differing only in sign share a group, e.g. -5 and 5 both go
            // under 5.
            Parallel.ForEach(finalPeptidesMap, GlobalPerformanceSettings.Default.PForOptions, kvp => {

                // Keys of finalPeptidesMap are unique and each entry joins a single group, so a
                // failed TryAdd throws instead of silently dropping a peptide.
                if (!proteinPeptidesMap.GetOrAdd(Math.Abs(kvp.Value.Peptide.Protein.Id), new ConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)>()).TryAdd(kvp.Key, kvp.Value))
                {
                    throw new Exception("Could not add psm map entry because there was a peptide ID collision!");
                }                
            });

            var proteinRtPairingIndex =
                new ConcurrentDictionary<int, ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex
                    , Dictionary<double, List<Peptide>> BetaPeptideIndex)>>();

            // Groups are indexed one after another; the parallel loop inside spreads each group's
            // retention times.
            foreach (var kvp in proteinPeptidesMap)
            {
                {
                    // build inter-peptide pairing index
                    var rtPSM = MakeFinalRTPSMMap(kvp.Value);

                    var finalRtMap =
                        new ConcurrentDictionary<double, (Dictionary<double, List<Peptide>> AlphaPeptideIndex, Dictionary<double, List<Peptide>> BetaPeptideIndex)>();
                    Parallel.ForEach(rtPSM, GlobalPerformanceSettings.Default.PForOptions, (kvp2) =>
                    {
                        var rt = kvp2.Key;
                        var setsAndPeps = kvp2.Value;
                        var alphaPeptides = new Dictionary<double, List<Peptide>>();
                        var betaPeptides = new Dictionary<double, List<Peptide>>();

                        // Same reduction as CreatePairingIndex, applied per group, so each protein
                        // keeps its own top groups.
                        if (TopN > 0 && setsAndPeps.Count > TopN)
                        {
                            //  group by score order class
                            var peps = setsAndPeps
                                .GroupBy(g => (int)Math.Log(g.Item2 / 10000.0))
                                .OrderBy(o => o.Key)
                                // take members of top group, then next to top group, ... until the count is reached
                                .Take(TopN)
                                .SelectMany(g => g)
                                .DistinctBy(p => p.Item1.Id)
                                .ToList();
                            setsAndPeps = peps;
                        }

                        foreach (var t in setsAndPeps)
                        {
                            var peptide = t.Item1;
                            if (t.Item2 < AlphaPercentEThreshold)
                            {
                                if (alphaPeptides.ContainsKey(peptide.MonoIsotopicMass))
                                {
                                    alphaPeptides[peptide.MonoIsotopicMass].Add(peptide);
                                }
                                else
                                {
                                    alphaPeptides[peptide.MonoIsotopicMass] = new List<Peptide>() { peptide };
                                }
                            }
                            else
                            {
                                if (betaPeptides.ContainsKey(peptide.MonoIsotopicMass))
                                {
                                    betaPeptides[peptide.MonoIsotopicMass].Add(peptide);
                                }
                                else
                                {
                                    betaPeptides[peptide.MonoIsotopicMass] = new List<Peptide>() { peptide };
                                }
                            }
                        }

                        finalRtMap.TryAdd(rt, (AlphaPeptideIndex: alphaPeptides.ToDictionary(x => x.Key, x => x.Value.DistinctBy(p => p.Id).ToList()),
                            BetaPeptideIndex: betaPeptides.ToDictionary(x => x.Key, x => x.Value.DistinctBy(p => p.Id).ToList())));
                    });

                    proteinRtPairingIndex.TryAdd(kvp.Key, finalRtMap);
                }
            }

            return proteinRtPairingIndex;
        }

        #region Helpers

        /// <summary>
        /// Yields indexes of partner masses whose crosslinked m/z with alpha and bound mass bm at
        /// charge rtCharge lies near rtMass: within the test tolerance on either side, or within
        /// the wider tuple tolerance when the precursor lies above the candidate. Each enabled loss
        /// shifts the candidate m/z by its mass over the charge. The body runs on first enumeration
        /// and reads betaMasses at that point.
        /// </summary>
        protected IEnumerable<int> CoarselyValidateMassPairs(AccurateMassSelector ms1Selector, double alphaMass, double[] betaMasses, MassModification bm, double rtMass, int rtCharge)
        {
            // Holds rtCharge for a passing partner and 0 otherwise; the final loop selects entries
            // at or above rtCharge.
            var zMask = new long[betaMasses.Length];

            // Both tolerances shrink with charge; at charge 3 the tuple tolerance is 5.75/3, about
            // 1.92, before the per-mass tolerance is added.
            var rtTestTolerance = BiggerMassToleranceModififer / rtCharge;
            var rtTupleTolerance = 5.75 / rtCharge;

            // we cannot easily do dictionary lookups via SIMD, so we precompute the possible tolerances
            var chargedMasses = GetChargedXLinkMassArray(alphaMass, betaMasses, rtCharge, bm.MonoisotopicMass, 0, 1);
            // Offsets of 0, the H2O loss and the NH3 loss, each tested separately.
            var tertiaryMods = new List<double> { 0 };
            if (IncludeH2OLossPrecursors)
            {
                tertiaryMods.Add(MassModification.H2OLoss.MonoisotopicMass);
            }
            if (IncludeNH3LossPrecursors)
            {
                tertiaryMods.Add(MassModification.NH3Loss.MonoisotopicMass);
            }
            // Per-partner m/z tolerances from the base class, doubled.
            var mzTolerances = GetMZToleranceArray(ms1Selector, chargedMasses).MultiplySIMD(2);

            var i = 0;
            // The SIMD path runs only with hardware acceleration and more partners than a vector
            // holds, and its strict bound leaves at least one partner to the scalar loop. With 4
            // lanes, 9 partners are done as 0-3 and 4-7 in vectors and 8 in scalar; 8 partners as
            // 0-3 in a vector and 4-7 in scalar.
            if (Vector.IsHardwareAccelerated && betaMasses.Length > Vector<double>.Count)
            {
                var vecSize = Vector<double>.Count;

                for (; i < betaMasses.Length - vecSize; i += vecSize)
                {
                    var vecMzTol = new Vector<double>(rtTestTolerance) + new Vector<double>(mzTolerances, i);
                    var vecTupleTol = new Vector<double>(rtTupleTolerance) + new Vector<double>(mzTolerances, i);
                    var vecRtMass = new Vector<double>(rtMass);

                    var vecLess = Vector<long>.Zero;
                    var vecGreater = Vector<long>.Zero;
                    foreach (var tert in tertiaryMods)
                    {
                        var vecMass = new Vector<double>(chargedMasses, i) + new Vector<double>(tert / rtCharge);
                        var absDiff = Vector.Abs(vecMass - vecRtMass);
                        vecLess |= Vector.LessThan(absDiff, vecMzTol);
                        // A lane passes if any loss offset puts it within the test tolerance, or
                        // puts the precursor above it within the tuple tolerance; results are
                        // OR-ed across offsets.
                        vecGreater |= Vector.GreaterThan(vecRtMass, vecMass) & Vector.LessThan(absDiff, vecTupleTol);
                    }

                    // Writes rtCharge or 0 into zMask for every lane of this block.
                    Vector.ConditionalSelect(vecLess | vecGreater, new Vector<long>(rtCharge), Vector<long>.Zero).CopyTo(zMask, i);
                }
            }

            // Scalar tail, or the whole array when the SIMD path is not taken.
            for (; i < betaMasses.Length; i++)
            {
                var mzTolerance = rtTestTolerance + mzTolerances[i];
                var mzTupleTolerance = rtTupleTolerance + mzTolerances[i];
                foreach (var tert in tertiaryMods)
                {
                    // Once a partner passes, the remaining offsets are skipped.
                    if (zMask[i] == rtCharge)
                    {
                        break;
                    }

                    var beta = chargedMasses[i] + tert / rtCharge;

                    // At charge 2 with tuple tolerance 2.875 and a per-mass tolerance of 0.02, a
                    // candidate at 700.0 passes for a precursor at 702.0, since the precursor is
                    // above and 2.0 < 2.895; a precursor at 698.0 must instead be within the test
                    // tolerance.
                    if (Math.Abs(beta - rtMass) < mzTolerance || (rtMass > beta && Math.Abs(beta - rtMass) < mzTupleTolerance))
                    {
                        zMask[i] = rtCharge;
                    }
                }
            }

            // Indexes are yielded in ascending order.
            for (int j = 0; j < betaMasses.Length; j++)
            {
                if (zMask[j] >= rtCharge)
                {
                    yield return j;
                }
            }
        }

        /// <summary>
        /// Builds a new CrossLinkPeptide with every field of the input except the tertiary
        /// modification, which is replaced; the input is not changed.
        /// </summary>
        protected CrossLinkPeptide GenerateTertiaryModdedPeptide(CrossLinkPeptide peptide, MassModification tertiaryMod)
        {
            return new CrossLinkPeptide(peptide.AlphaPeptide, peptide.BetaPeptide, peptide.CrossLinker,
                peptide.MassModification, peptide.SecondaryMassModification, tertiaryMod, peptide.Charge, peptide.Type);
        }

        #endregion
    }
}
