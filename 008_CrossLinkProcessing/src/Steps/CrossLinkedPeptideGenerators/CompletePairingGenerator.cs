/*
 * Builds cross-link search candidates for one run by pairing identified peptides that share
 * retention times. Each candidate is kept only at the retention times where the observed precursor
 * value matches its mass or a nearby isotope peak. GenerateSearchCandidates drives the main flow:
 * GenerateCrossLinksAndGetRts maps each candidate to its retention times,
 * CreateRunResultsFromCandidates turns the map into RunResult objects, and
 * ValidateCandidatePrecursors checks them against the run's MS1 scans. SearchMonomers is a
 * separate path for single-peptide forms; there, ExtricateCandidateRTs hands each precursor tuple
 * to the first candidate whose isotope test in ValidatePrecursorMZ accepts it.
 * AlphaPercentEThreshold decides which PSMs are strong enough to seed pairings and self-links.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using Newtonsoft.Json;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    public class CompletePairingGenerator : CrossLinkPeptideGeneratorBase
    {
        /// <summary>
        /// Guards the PSM map while RemoveUnlinkablePeptides reads and removes entries from several
        /// threads at once.
        /// </summary>
        private readonly object __finalPeptidesMapLock = new object();
        /// <summary>
        /// Percent E-value cut-off compared against PSM E-values; a PSM below it can seed pairings
        /// and self-links. It starts at 25, the property setter keeps it within 0 to 100, and the
        /// copy constructor copies it from a source whose value was already clamped.
        /// </summary>
        private double _alphaPercentEvalueThreshold = 25;


        /// <summary>
        /// Isotope offsets per charge for charges 1 to 11, with 64 entries each. Index 1+k holds
        /// the offset of the k-th isotope, with k starting at -1. Any charge outside 1 to 11 makes
        /// ValidatePrecursorMZ throw KeyNotFoundException on lookup.
        /// </summary>
        private static readonly Dictionary<int, double[]> _isotopicShiftArrayByCharge = BuildIsotopicShiftsByChargeArraysMap();
        [ImportingConstructor]
        public CompletePairingGenerator(IServiceLocator serviceLocator)
            : base(serviceLocator)
        {
            Name = "Single-shot Complete Pairing";
        }
        public CompletePairingGenerator(CrossLinkPeptideGeneratorBase cpg)
            : base(cpg)
        {
            Name = "Single-shot Complete Pairing";
            // Only a source of the same type carries an alpha threshold; copying from any other
            // generator leaves the default of 25.
            if (cpg is CompletePairingGenerator)
            {
                var c = (CompletePairingGenerator)cpg;
                _alphaPercentEvalueThreshold = c.AlphaPercentEThreshold;
            }
        }


        [Browsable(false)]
        public string CandidateMapSaveDirectory { get; set; } = null;

        [Browsable(false)]
        [AdvancedProcessingParameter]
        [Category("Complexity Constraints")]
        [DisplayName("Alpha % E-Threshold (% Library Size)")]
        [PersistentParameter]
        public virtual double AlphaPercentEThreshold {
            get => _alphaPercentEvalueThreshold;
            set {
                // Out-of-range values are clamped, not rejected: 150 is stored as 100 and -5 as 0.
                // The change notice fires only after clamping, so listeners see the stored value.
                _alphaPercentEvalueThreshold = value;
                if (_alphaPercentEvalueThreshold < 0)
                {
                    _alphaPercentEvalueThreshold = 0;
                }
                if (_alphaPercentEvalueThreshold > 100)
                {
                    _alphaPercentEvalueThreshold = 100;
                }
                NotifyPropertyChanged(() => AlphaPercentEThreshold);
            }
        }



        public override PersistedProcessingStep BuildSerializableParameterList() => new PersistedProcessingStep(this, false);

        public override IEnumerable<RunResult> GenerateIntraObligateCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector ets, MSDataTools msTools, bool validatePrecursors = false)
        {
            throw new NotImplementedException("RT Iterative MZG Pairing required");
        }

        /// <summary>
        /// Searches all pairings of final peptides against the finest granularity of MS1 scans (no smoothing or peak picking is longer required). Results returned directly as RunResult instances
        /// </summary>
        public override (List<RunResult> RunResults, int NumAugmentedResults, IDictionary<double, int> RTNumResults) GenerateSearchCandidates(BackgroundWorker bw, IRun run, CrossLinker xlinker, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap, ElutionTimeSelector elutionTimeSelector, MSDataTools msTools)
        {
            // One stopwatch times every stage; it is restarted after each log line so that each
            // entry reports only its own stage.
            var totsw = Stopwatch.StartNew();

            var candidateMap = GenerateCrossLinksAndGetRts(bw, xlinker, run, elutionTimeSelector, msTools.MassSelector, finalPeptidesMap);
            // Cancellation is checked after each long stage. A cancelled run returns nulls and
            // zero instead of partial results.
            if (bw.CancellationPending)
            {
                return (null, 0, null);
            }

            totsw.Stop();
            if(Log != null)
            {
                // Log lines are comma-separated: file name, stage, item count, elapsed seconds,
                // and what was counted.
                Log.AppendLine($"{run.Source.FileName},XL DB Creation,{candidateMap.Count},{totsw.Elapsed.TotalSeconds},Candidate CSMs");
            }
            totsw.Restart();

            // The candidate map becomes RunResult objects here, before any check against MS1
            // scans.
            var rrs0 = CreateRunResultsFromCandidates(run, elutionTimeSelector, candidateMap);
            if (bw.CancellationPending)
            {
                return (null, 0, null);
            }

            if (bw.CancellationPending)
            {
                return (null, 0, null);
            }

            // These MS1 retention times are what the validator checks candidates against. A run
            // with none returns the same null tuple as a cancellation.
            var ms1Rts = run.Source.GetRetentionTimes(new DataExtractionSettings()
            {
                MSLevel = "1"
            });
            if(ms1Rts == null || ms1Rts.Count == 0)
            {
                return (null, 0, null);
            }

            // ToList materialises the validated results once, so the count and the RT map below
            // see the same items.
            var rrs = ValidateCandidatePrecursors(bw, run, rrs0, ms1Rts, elutionTimeSelector, msTools.MassSelector, msTools.Smoother, msTools.Extractor, msTools.PeakPicker, true).ToList();

            // Counts results per retention time for the returned RTNumResults map.
            var rtMap = BuildRTNumResultsMap(rrs);

            // The NumAugmentedResults slot of the returned tuple carries the number of validated
            // results.
            var searchRTs = rrs.Count;

            if (Log != null)
            {
                // This entry logs the candidate count before validation (rrs0.Count), not the
                // validated count, with the time spent validating.
                Log.AppendLine($"{run.Source.FileName},Validate XLDB Precursors,{rrs0.Count},{totsw.Elapsed.TotalSeconds},RunResults");
                totsw.Restart();
            }


            return (rrs.ToList(), searchRTs, rtMap);
        }




        /// <summary>
        /// Searches monomers, dead-ends and loop-links of the final peptides against their precursors.
        /// </summary>
        /// <param name="xlinker">The crosslinker entity to be used.</param>
        public override ConcurrentDictionary<CrossLinkPeptide, IList<double>> SearchMonomers(BackgroundWorker bw, CrossLinker xlinker, AccurateMassSelector ms1Selector, IDictionary<double, double> rtPrecursors, Dictionary<Peptide, int> siteCounts, IDictionary<int, (Peptide, List<(double, double)>)> finalPeptidesMap)
        {
            // Shared across worker threads. TryAdd keeps the first entry when two peptides yield
            // an equal candidate, so the later one's retention times are not merged in.
            var candidateMap = new ConcurrentDictionary<CrossLinkPeptide, IList<double>>();


            int progress = 0;
            int progressFinish = finalPeptidesMap.Count;
            // Each iteration handles one peptide. The body reads its PSMs through
            // finalPeptidesMap[peptide.Id], so each entry must be keyed by its own peptide's Id.
            Parallel.ForEach(finalPeptidesMap.Values, new ParallelOptions() { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (psms, state) =>
            {
                var peptide = psms.Item1;

                // The counter is shared and bumped atomically. The percentage is taken after the
                // bump, so with N peptides it runs from 100/N up to 100.
                Interlocked.Increment(ref progress);

                bw.ReportProgress((int)((100.0 * (double)progress) / progressFinish), $"Identifying PSM Candidates ({progress}/{progressFinish})");

                if (bw.CancellationPending)
                {
                    // Stop keeps new iterations from starting; peptides already in progress run to
                    // their end.
                    state.Stop();
                    return;
                }

                // remember to sort by rtPrecursors NOT by RTs



                var mzSortedTuples = finalPeptidesMap[peptide.Id].Item2.Select(tpl => (tpl.Item1, rtPrecursors[tpl.Item1])).OrderBy(tpl => tpl.Item2).ToList();

                // A peptide with at least one PSM whose E-value is below the alpha threshold may
                // form self-linked candidates further down.
                var singlePairing = finalPeptidesMap[peptide.Id].Item2.Any(t => t.Item2 < AlphaPercentEThreshold);


                // Charges are tried from 1 upward, and the loop ends once no tuples remain.
                // Matched tuples are removed, so each retention time goes to the first form and
                // lowest charge that fits it.
                for (var z = 1; z <= MaxCharge && mzSortedTuples.Count > 0; ++z)
                {
                    //Monomer
                    var mono = new CrossLinkPeptide(peptide, null, null, null, z, CrossLinkType.Free);

                    if (!(mono.MonoIsotopicMass < MinMassRange || mono.MonoIsotopicMass > MaxMassRange))
                    {
                        // Only unmatched tuples pass to the next candidate. For example, with 5
                        // tuples where 2 match the monomer at charge 1, the dead-ends see just the
                        // other 3.
                        var (mids, trips) = ExtricateCandidateRTs(ms1Selector, mono, mzSortedTuples, 2, 6);
                        mzSortedTuples = trips;

                        if (mids.Any())
                        {
                            candidateMap.TryAdd(mono, mids);
                        }
                    }


                    //Dead End
                    if (mzSortedTuples.Count < 1)
                    {
                        break;
                    }

                    // Dead-ends and self-links are tried only for peptides present in siteCounts;
                    // any other peptide yields monomers only.
                    if (siteCounts.ContainsKey(peptide))
                    {
                        // Every dead-end mass of the linker is tried here, decoy or not. The loop
                        // breaks once all tuples are used up.
                        foreach (var dm in xlinker.DeadEndMasses)
                        {
                            if (mzSortedTuples.Count < 1)
                            {
                                break;
                            }
                            var de = new CrossLinkPeptide(peptide, null, xlinker, dm, z, CrossLinkType.DeadEnd);
                            if (!(de.MonoIsotopicMass < MinMassRange || de.MonoIsotopicMass > MaxMassRange))
                            {
                                var (deeds, hmm) = ExtricateCandidateRTs(ms1Selector, de, mzSortedTuples, 2, 6);
                                mzSortedTuples = hmm;
                                if (deeds.Any())
                                {
                                    candidateMap.TryAdd(de, deeds);
                                }
                            }
                        }

                        //Bound
                        if (singlePairing && siteCounts[peptide] >= 2)
                        {
                            foreach (var bm in xlinker.BoundMasses)
                            {
                                if (mzSortedTuples.Count < 1)
                                {
                                    break;
                                }
                                var lt = new CrossLinkPeptide(peptide, null, xlinker, bm, z, CrossLinkType.SelfLinked);
                                if (!(lt.MonoIsotopicMass < MinMassRange || lt.MonoIsotopicMass > MaxMassRange))
                                {
                                    var (loops, hmm) = ExtricateCandidateRTs(ms1Selector, lt, mzSortedTuples, 2, 6);
                                    mzSortedTuples = hmm;
                                    if (loops.Any())
                                    {
                                        candidateMap.TryAdd(lt, loops);
                                    }
                                }
                            }
                        }
                    }
                }
            });

            return candidateMap;
        }

        /// <summary>
        /// Given a cross-linked peptide and a list of (RT, precursor m/z) tuples, splits them into the RTs whose
        /// precursor matches the peptide and the tuples that remain for later
        /// </summary>
        /// <param name="mztSelector"></param>
        /// <param name="xl"></param>
        /// <param name="mzSortedTuples"></param>
        /// <param name="lowerMZThreshold"></param>
        /// <param name="upperMZThreshold"></param>
        /// <returns></returns>
        public (List<double>, List<(double, double)>) ExtricateCandidateRTs(AccurateMassSelector mztSelector, CrossLinkPeptide xl, List<(double, double)> mzSortedTuples, double lowerMZThreshold = 2, double upperMZThreshold = 6)
        {
            // One-sided tolerance at the candidate's mass. It widens the range tests below and is
            // then replaced for each tuple inside the loop.
            var tolMassOneSide = mztSelector.GetMZToleranceForMassOneSide(xl.MonoIsotopicMass);
            // This is a quick reject when the peptide mass lies outside the whole sorted precursor
            // range, widened by the tolerance and, below, by the upper isotope window. It depends on the tuples being sorted ascending by
            // Item2 and non-empty; First()/Last() throw on an empty list.
            if (xl.MonoIsotopicMass > mzSortedTuples.Last().Item2 + tolMassOneSide || xl.MonoIsotopicMass < mzSortedTuples.First().Item2 - upperMZThreshold / xl.Charge - tolMassOneSide)
            {
                return (new List<double>(), mzSortedTuples);
            }

            // A tuple moves on to the isotope check when it lies within lowerThreshold of the
            // candidate on either side, or above it by at most deltaMZ. For charge 2 with the
            // defaults and a tolerance of 0.01, lowerThreshold is 1.01 and deltaMZ is 3.01, so
            // values from M-1.01 to M+3.01 are checked.
            var lowerThreshold = lowerMZThreshold / xl.Charge;
            lowerThreshold += tolMassOneSide;

            //have to use double instead of list for abs tol
            var deltaMZ = upperMZThreshold / xl.Charge;
            deltaMZ += tolMassOneSide;

            var mmDoubled = lowerThreshold;

            var rts = new List<double>();
            var runsForLater = new List<(double, double)>();

            //For the remaining ones
            for (var hatIdx = 0; hatIdx < mzSortedTuples.Count; ++hatIdx)
            {
                (double rt, double mzg) = mzSortedTuples[hatIdx];
                // The tolerance is recomputed at each tuple's own value for the isotope check. The
                // window bounds above still use the tolerance taken at the candidate's mass.
                tolMassOneSide = mztSelector.GetMZToleranceForMassOneSide(mzg);
                if (Math.Abs(xl.MonoIsotopicMass - mzg) > mmDoubled && (mzg < xl.MonoIsotopicMass || Math.Abs(xl.MonoIsotopicMass - mzg) > deltaMZ))
                {
                    runsForLater.Add((rt, mzg));
                    continue;
                }

                // Tuples inside the window that fail the isotope test are also returned for later
                // candidates, so they stay available.
                if (!ValidatePrecursorMZ(tolMassOneSide, xl, mzg))
                {
                    runsForLater.Add((rt, mzg));
                    continue;
                }

                rts.Add(rt);
            }
            // Both lists keep the input order, so the leftover tuples stay sorted for the next
            // call.
            return (rts, runsForLater);
        }




        /// <summary>
        /// Pairs the final peptides into cross-linked candidates and keeps those whose
        /// precursor m/z matches at the retention times they share
        /// </summary>
        /// <param name="xlinker">The crosslinker entity to be used.</param>
        /// <returns></returns>
        public virtual IDictionary<CrossLinkPeptide, IList<double>> GenerateCrossLinksAndGetRts(BackgroundWorker bw, CrossLinker xlinker,
            IRun run, ElutionTimeSelector ets, AccurateMassSelector ms1Selector, IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            // Maps each retention time to the peptides with a PSM there and their E-values; used
            // below to find partners that elute together.
            var finalRtMap = MakeFinalRTPSMMap(finalPeptidesMap);

            // Precursor value for each retention time at the fragment MS level; every PSM time
            // looked up later must be a key here.
            var rtPrecursors = MakePrecursorMap(run, FragmentMSLevel);

            // Decoy masses are left out of both the dead-end and bound lists, but hasBoundMasses
            // still counts decoys. A linker whose only bound masses are decoys therefore enters
            // the pairing block but builds no cross-links in it.
            var deMasses = xlinker.DeadEndMasses.Where(m => !m.IsDecoy).ToArray();

            var hasBoundMasses = xlinker.BoundMasses.Any();
            var boundMasses = xlinker.BoundMasses.Where(m => !m.IsDecoy).ToArray();

            var progress = 0;
            var progressFinish = finalPeptidesMap.Count;
            // Each worker fills its own dictionary and adds it to this bag only when it finishes,
            // so no locking is needed while candidates are built.
            var candidates = new ConcurrentBag<Dictionary<CrossLinkPeptide, IList<double>>>();

            // localInit creates one accumulator per worker; the body returns it after each
            // peptide, and localFinally adds it to the bag.
            Parallel.ForEach(finalPeptidesMap.Values, new ParallelOptions() { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, () => new Dictionary<CrossLinkPeptide, IList<double>>(), (psms, state, acc) =>
            {
                var peptide = psms.Item1;

                Interlocked.Increment(ref progress);

                bw.ReportProgress((int)((100.0 * (double)progress) / progressFinish), $"Generating Cross-Links ({progress}/{progressFinish})");

                if (bw.CancellationPending)
                {
                    // Break still lets lower-indexed iterations run. The partial accumulator is
                    // kept, and the caller checks CancellationPending afterwards.
                    state.Break();
                    return acc;
                }

                // remember to sort by rtPrecursors NOT by RTs



                var sortedRtPrecursorList = finalPeptidesMap[peptide.Id].Item2.Select(rt => rt.Item1).ToDictionary(rt => rt, rt => rtPrecursors[rt]).OrderBy(i => i.Value).Select(rt => new KeyValuePair<double, double>(rt.Key, rt.Value)).ToList();

                // Site residues are collected from every position except the last. Each list holds
                // one residue letter per matching position, repeats included.
                var possibleBoundSites1 = peptide.Sequence.Substring(0, peptide.Sequence.Length - 1).Where(c => xlinker.BindingSites1.Contains(c)).ToList();
                var possibleDeBoundSites1 = peptide.Sequence.Substring(0, peptide.Sequence.Length - 1).Where(c => xlinker.BindingSites2.Contains(c)).ToList();

                // Keyed by binding-site string. The second key is added only when the two site
                // strings differ, since Add throws on a repeated key.
                var possibleDeBoundSites = new Dictionary<string, IList<char>>()
                {
                    { xlinker.BindingSites1, possibleBoundSites1 },
                };
                if (xlinker.BindingSites1 != xlinker.BindingSites2)
                {
                    possibleDeBoundSites.Add(xlinker.BindingSites2, possibleDeBoundSites1);
                }

                // Union yields distinct letters, so this only asks whether any site residue
                // exists. A peptide with none gets no dead-ends, self-links or pairings, but still
                // gets monomers below.
                if (possibleBoundSites1.Union(possibleDeBoundSites1).Any())
                {
                    // Dead-ends first, we may choose to exclude the remaining xl-peptides from the search
                    for (int z = 1; z <= MaxCharge; ++z)
                    {
                        foreach (var dm in deMasses)
                        {
                            var de = new CrossLinkPeptide(peptide, null, xlinker, dm, z, CrossLinkType.DeadEnd);
                            // Candidates outside the mass range are never checked against
                            // precursors.
                            if (de.MonoIsotopicMass >= MinMassRange && de.MonoIsotopicMass <= MaxMassRange)
                            {
                                var rts = GetValidRetentionTimesByCheckingPrecursors(de, sortedRtPrecursorList, ms1Selector);
                                if (rts.Any())
                                {
                                    acc.Add(de, rts);
                                }
                            }
                        }

                        // Self-links are limited to peptides that CrossLinkUtility.CanSelfLink
                        // accepts, at the same charges as the dead-ends.
                        if (CrossLinkUtility.CanSelfLink(peptide, xlinker))
                        {
                            foreach (var bm in boundMasses)
                            {
                                var lt = new CrossLinkPeptide(peptide, null, xlinker, bm, z, CrossLinkType.SelfLinked);
                                if (lt.MonoIsotopicMass >= MinMassRange && lt.MonoIsotopicMass <= MaxMassRange)
                                {
                                    var rts = GetValidRetentionTimesByCheckingPrecursors(lt, sortedRtPrecursorList, ms1Selector);
                                    if (rts.Any())
                                    {
                                        acc.Add(lt, rts);
                                    }
                                }
                            }
                        }
                    }

                    // Partners are sought only when the linker lists any bound mass.
                    if (hasBoundMasses)
                    {
                        // Middle
                        var peptides2 = new HashSet<Peptide>();
                        // A partner qualifies when it shares a retention time with this peptide
                        // and either PSM at that time is below the alpha threshold. The set
                        // collapses repeats across times.
                        foreach (var (time, percentE) in finalPeptidesMap[peptide.Id].Item2)
                        {
                            // finalRtMap must hold an entry for every PSM time of this peptide, or
                            // the indexer throws.
                            foreach (var p2 in finalRtMap[time].Where(p2 => (percentE < AlphaPercentEThreshold || p2.Item2 < AlphaPercentEThreshold) && !peptides2.Contains(p2.Item1)))
                            { 
                                peptides2.Add(p2.Item1);
                            }
                        }

                        foreach (var peptide2 in peptides2)
                        {
                            // The partner's site residues are collected the same way, with its
                            // last residue excluded.
                            var possibleBoundSites2 = peptide2.Sequence.Substring(0, peptide2.Sequence.Length - 1).Where(c => xlinker.BindingSites1.Contains(c)).ToList();

                            var possibleDeBoundSites2 = peptide2.Sequence.Substring(0, peptide2.Sequence.Length - 1).Where(c => xlinker.BindingSites2.Contains(c)).ToList();

                            // check if they have valid site pairings first
                            if (possibleBoundSites2.Union(possibleDeBoundSites2).Any())
                            {
                                // && binds tighter than ||, so the pair passes in three cases:
                                // both site strings are equal; peptide one has a BindingSites1
                                // residue and peptide two a BindingSites2 residue; or the reverse.
                                if (xlinker.BindingSites1 == xlinker.BindingSites2 
                                        || possibleDeBoundSites[xlinker.BindingSites1].Any() 
                                            && possibleDeBoundSites2.Any()
                                        || possibleDeBoundSites[xlinker.BindingSites2].Any() 
                                            && possibleBoundSites2.Any())
                                {
                                    // Bound
                                    var mPrecursorRts = finalPeptidesMap[peptide.Id].Item2
                                            .Select(rt => rt.Item1)
                                            .Intersect(finalPeptidesMap[peptide2.Id].Item2.Select(rt => rt.Item1))
                                            .Select(rt => new KeyValuePair<double, double>(rt, rtPrecursors[rt]))
                                            .OrderBy(rt => rt.Value)
                                            .ToList();

                                    // Cross-links are checked only at retention times both
                                    // peptides share, ordered by precursor value. They start at
                                    // MinCharge, whereas single-peptide forms start at 1.
                                    for (int z = MinCharge; z <= MaxCharge; ++z)
                                    {
                                        for (int bMNum = 0; bMNum < boundMasses.Length; ++bMNum)
                                        {
                                            var bM = boundMasses[bMNum];
                                            // One cross-link candidate per charge and non-decoy
                                            // bound mass.
                                            var pl = new CrossLinkPeptide(peptide, peptide2, xlinker, bM, z, CrossLinkType.CrossLinked);
                                            if (pl.MonoIsotopicMass >= MinMassRange && pl.MonoIsotopicMass <= MaxMassRange)
                                            {
                                                var rts = GetValidRetentionTimesByCheckingPrecursors(pl, mPrecursorRts, ms1Selector);
                                                if (rts.Any())
                                                {
                                                    acc.Add(pl, rts);
                                                }
                                            }
                                            // Adding a dead-end on top of the link needs a second
                                            // site on either peptide. The test counts distinct
                                            // site letters: a peptide whose only site letter is K
                                            // counts 1, however many K residues it has.
                                            if (possibleBoundSites1.Union(possibleDeBoundSites1).Count() >= 2
                                                    || possibleBoundSites2.Union(possibleDeBoundSites2).Count() >= 2)
                                            {
                                                // Each dead-end mass is combined with the current
                                                // bound mass, so B bound and D dead-end masses give
                                                // up to B times D such candidates per charge.
                                                for (int qMNum = 0; qMNum < deMasses.Length; ++qMNum)
                                                {
                                                    var qM = deMasses[qMNum];
                                                    var q1 = new CrossLinkPeptide(peptide, peptide2, xlinker, bM, qM, z, CrossLinkType.CrossLinkedPlusDeadEnd);
                                                    if (q1.MonoIsotopicMass >= MinMassRange && q1.MonoIsotopicMass <= MaxMassRange)
                                                    {
                                                        var rts = GetValidRetentionTimesByCheckingPrecursors(q1, mPrecursorRts, ms1Selector);
                                                        if (rts.Any())
                                                        {
                                                            acc.Add(q1, rts);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Then do monomers
                for (int z = 1; z <= MaxCharge; ++z)
                {
                    // Monomers are built for every peptide, including one without site residues,
                    // at charges 1 to MaxCharge.
                    var m = new CrossLinkPeptide(peptide, null, null, null, z, CrossLinkType.Free);
                    if (m.MonoIsotopicMass >= MinMassRange && m.MonoIsotopicMass <= MaxMassRange)
                    {
                        var rts = GetValidRetentionTimesByCheckingPrecursors(m, sortedRtPrecursorList, ms1Selector);
                        if (rts.Any())
                        {
                            acc.Add(m, rts);
                        }
                    }
                }

                return acc;
            }, (acc) =>
            {
                // Runs once per worker with its finished accumulator.
                candidates.Add(acc);
            });

            // Candidates from different workers are grouped by key, and their retention times are
            // merged without repeats. For example, one worker with 10.2, 11.0 and another with
            // 11.0, 12.4 for the same candidate give 10.2, 11.0, 12.4.
            var final = RemoveMany(candidates).GroupBy(kvp => kvp.Key).ToDictionary(g => g.Key, g => (IList<double>)g.SelectMany(kvp => kvp.Value).Distinct().ToList());
            return final;

        }
        protected void SaveCandidatesJSON(Run run, IDictionary<CrossLinkPeptide, IList<double>> map)
        {
            // Each missing input is reported as an ArgumentException before any file is touched.
            if (run == null)
            {
                throw new ArgumentException("Cannot write reduction map: Run was null");
            }
            if (map == null)
            {
                throw new ArgumentException("Cannot write reduction map: reduction map was null");
            }

            if (run.Sample == null)
            {
                throw new ArgumentException("Cannot write reduction map: run.Sample was null");
            }

            if(string.IsNullOrEmpty(run.Sample.FileName))
            {
                throw new ArgumentException("Cannot read reduction map: run.Sample.FileName was null|empty");
            }
            // The file name is the sample file name without its extension plus _candidateXLs.json,
            // so A.raw becomes A_candidateXLs.json inside CandidateMapSaveDirectory. CreateText
            // replaces any existing file of that name.
            using (var sw = System.IO.File.CreateText(System.IO.Path.Combine(CandidateMapSaveDirectory, System.IO.Path.GetFileNameWithoutExtension(run.Sample.FileName)) + "_candidateXLs.json"))
            {
                // Json.NET writes the dictionary as a JSON object, so each CrossLinkPeptide key
                // becomes a property-name string.
                new JsonSerializer().Serialize(sw, map);
            }
        }

        /// <summary>
        /// Checks whether the target m/z matches the cross-link's precursor m/z or one of its isotope peaks within the tolerance
        /// </summary>
        /// <param name="mzt"></param>
        /// <param name="xl"></param>
        /// <param name="targetMZ"></param>
        /// <returns></returns>
        public static bool ValidatePrecursorMZ(double mzt, CrossLinkPeptide xl, double targetMZ)
        {
            // Estimated index of the tallest isotope peak. The test covers offsets from one below
            // the monoisotopic peak up to two past this index; with an index of 1, offsets -1, 0,
            // 1, 2 and 3 are checked.
            var approxMostCountedC = IsotopicProfile.ApproximateIndexOfHighestIsotope(xl.MonoIsotopicMass, xl.Charge, true);
            int j = -1;
            // oneOverZC[1+k] is k isotope spacings divided by the charge, so for charge 2 index 2
            // lies half a spacing above. A charge outside 1 to 11 throws here.
            var oneOverZC = _isotopicShiftArrayByCharge[xl.Charge];

            var precursorMZ = xl.MonoIsotopicMass;
            // Both branches test the same offsets with the same strict tolerance; the vector
            // branch compares Vector<double>.Count offsets per step.
            if (Vector.IsHardwareAccelerated)
            {
                var delta = Vector<double>.Count;
                var vMZT = new Vector<double>(mzt);
                var vConstantMass = new Vector<double>(precursorMZ);
                var vTargetMass = new Vector<double>(targetMZ);

                // The loop runs while a full vector still fits inside the offset range. With 4
                // lanes and an index of 1, the step at j = -1 covers offsets -1 to 2, and the
                // scalar loop below finishes offset 3.
                for (; j < approxMostCountedC + 3 - delta; j += delta)
                {
                    // Reads Count consecutive table entries starting at index 1+j. The 64-entry
                    // table limits how high the isotope index can go before this read passes the
                    // end.
                    var cV = new Vector<double>(oneOverZC, 1 + j);
                    var check = Vector.Abs(cV + vConstantMass - vTargetMass);
                    // This is just inlining a for-loop. The idea is to check 2 (Vector.count) to see if it belongs, thus verifying
                    if (Vector.LessThanAny(check, vMZT))
                    {
                        return true;
                    }
                }

                // Handles the offsets left over after the last full vector, one at a time.
                for (; j < approxMostCountedC + 3; ++j)
                {
                    if (Math.Abs(precursorMZ + oneOverZC[1 + j] - targetMZ) < mzt)
                    {
                        return true;
                    }
                }
                return false;
            }


            // The scalar branch tries the monoisotopic peak, then one isotope above and one below,
            // before the higher offsets, so the likeliest matches return first.
            if (Math.Abs(precursorMZ - targetMZ) < mzt)
            {
                return true;
            }
            if (Math.Abs(precursorMZ + oneOverZC[2] - targetMZ) < mzt)
            {
                return true;
            }
            if (Math.Abs(precursorMZ + oneOverZC[0] - targetMZ) < mzt)
            {
                return true;
            }

            // Here z is an isotope offset, not a charge: table indices 3 up to index+3 cover
            // offsets 2 to index+2.
            for (int z = 2; z <= approxMostCountedC + 2; ++z)
            {
                if (Math.Abs(precursorMZ + oneOverZC[1 + z] - targetMZ) < mzt)
                {
                    return true;
                }
            }

            return false;
        }

        public static bool ValidatePrecursorMZ(double mzt, double precursorMZ, int precursorZ, double candidateMZ, int candidateZ)
        {
            // When the charges differ, the candidate value is first re-expressed at the
            // precursor's charge. The same isotope test then runs with the precursor as base and
            // the candidate as target.
            if (precursorZ != candidateZ)
            {
                candidateMZ = PeptideUtility.GetChargedMassFromDifferentCharge(candidateMZ, candidateZ, precursorZ);
                candidateZ = precursorZ;
            }

            // The isotope index here is estimated from precursorMZ at precursorZ; the rest mirrors
            // the CrossLinkPeptide overload step for step.
            var approxMostCountedC = IsotopicProfile.ApproximateIndexOfHighestIsotope(precursorMZ, precursorZ, true);
            int j = -1;
            var oneOverZC = _isotopicShiftArrayByCharge[precursorZ];

            if (Vector.IsHardwareAccelerated)
            {
                var delta = Vector<double>.Count;
                var vMZT = new Vector<double>(mzt);
                var vConstantMass = new Vector<double>(precursorMZ);
                var vTargetMass = new Vector<double>(candidateMZ);

                for (; j < approxMostCountedC + 3 - delta; j += delta)
                {
                    var cV = new Vector<double>(oneOverZC, 1 + j);
                    var check = Vector.Abs(cV + vConstantMass - vTargetMass);
                    if (Vector.LessThanAny(check, vMZT))
                    {
                        return true;
                    }
                }

                for (; j < approxMostCountedC + 3; ++j)
                {
                    if (Math.Abs(precursorMZ + oneOverZC[1 + j] - candidateMZ) < mzt)
                    {
                        return true;
                    }
                }
                return false;
            }


            if (Math.Abs(precursorMZ - candidateMZ) < mzt)
            {
                return true;
            }
            if (Math.Abs(precursorMZ + oneOverZC[2] - candidateMZ) < mzt)
            {
                return true;
            }
            if (Math.Abs(precursorMZ + oneOverZC[0] - candidateMZ) < mzt)
            {
                return true;
            }

            for (int z = 2; z <= approxMostCountedC + 2; ++z)
            {
                if (Math.Abs(precursorMZ + oneOverZC[1 + z] - candidateMZ) < mzt)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Drops every entry whose peptide is missing from the site-count index or has a count
        /// below 1. The map is changed in place, and only peptides with at least one counted site
        /// stay.
        /// </summary>
        protected void RemoveUnlinkablePeptides(IDictionary<int, (Peptide, List<(double, double)>)> psmsMap, Dictionary<Peptide, int> siteCountIndex)
        {
            // Keys are copied to a list first, so removing entries does not change the collection
            // being enumerated. The lock serialises reads and Remove because IDictionary is not assumed to
            // be thread-safe.
            Parallel.ForEach(psmsMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, (pid) => {
                Peptide pep;
                lock (__finalPeptidesMapLock)
                {
                    pep = psmsMap[pid].Item1;
                }
                // An absent key and a count of 0 are treated alike.
                if (!siteCountIndex.ContainsKey(pep) || siteCountIndex[pep] < 1)
                {
                    lock (__finalPeptidesMapLock)
                    {
                        psmsMap.Remove(pid);
                    }
                }
            });
        }

        /// <summary>
        /// Building this at first use instead of on program load reduces wasted time on systems that don't use this. 
        /// </summary>
        /// <returns></returns>
        static Dictionary<int, double[]> BuildIsotopicShiftsByChargeArraysMap()
        {
            var map = new Dictionary<int, double[]>();
            // Builds charges 1 to 11. Entry j is (j-1) times the average isotope spacing divided
            // by the charge, so for charge 2, entries 0, 1 and 2 hold minus half a spacing, zero
            // and half a spacing.
            for (int i = 1; i < 12; ++i)
            {
                // 64 entries leave room for the highest isotope offsets and the whole-vector reads
                // in ValidatePrecursorMZ.
                var arr = new double[64];
                for (var j = 0; j < arr.Length; j++)
                {
                    arr[j] = (j - 1) * (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / i);
                }
                map[i] = arr;
            }
            return map;
        }
    }
}
