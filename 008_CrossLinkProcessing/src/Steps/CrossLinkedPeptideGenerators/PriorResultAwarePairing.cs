/*
 * Builds a mass index of cross-linked peptides from earlier results and combines hits from it with
 * a fresh monomer search and a pairwise dimer search over one run. CreatePriorIndex and
 * AddPriorMonomersToIndex fill Prior with entries spaced by isotope steps and copied across
 * charges. GenerateCrossLinksAndGetRts then searches monomers and looks up MS2 precursors in Prior
 * through SearchPriors. It then drops Prior, merges all candidate maps and pairs peptides that
 * share MS2 scans. Pairs already held as dimers in Prior are skipped through the skip index, so
 * Prior must be filled before that call.
 */
namespace CrossLink.Processing.Steps.CrossLinkedPeptideGenerators
{
    using System;
    using System.Linq;
    using System.Numerics;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using CoreMath = System.Math;

    using Accord.Statistics.Distributions.Univariate;

    using ObriRia.Core.Domain;
    using ObriRia.Core.Utility;

    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Extensions;
    using SelvaTor.Core.Indexing;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Performance;
    using SelvaTor.Processing.Steps;

    using CrossLink.Core.Domain;
    using CrossLink.Core.Utility;

    using Microsoft.Practices.ServiceLocation;

    using Accord.Math;
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// Extends CompletePairingGenerator; MakePrecursorMap, CacheSiteUnionCounts,
    /// RemoveUnlinkablePeptides, MakeFinalRTPSMMap and ExtricateCandidateRTs used below are
    /// inherited helpers.
    /// </summary>
    public class PriorResultAwarePairing : CompletePairingGenerator
    {
        private readonly object __finalPeptidesMapLock = new object();
        [ImportingConstructor]
        public PriorResultAwarePairing(IServiceLocator serviceLocator) : base(serviceLocator)
        {
            this.Name = "Cross-linked Peptide DB Creation";
        }

        /// <summary>
        /// Copy constructor: besides what the base copies, it carries SearchXLDE over only when the
        /// source is an RTIterativePairing or another PriorResultAwarePairing; for any other source
        /// it keeps its default of false.
        /// </summary>
        public PriorResultAwarePairing(CrossLinkPeptideGeneratorBase cpg) : base(cpg)
        {
            this.Name = "Cross-linked Peptide DB Creation";
            if (cpg is RTIterativePairing rtip)
            {
                this.SearchXLDE = rtip.SearchXLDE;
            }

            if (cpg is PriorResultAwarePairing prap)
            {
                this.SearchXLDE = prap.SearchXLDE;
            }
        }

        /// <summary>
        /// Index of prior candidates looked up by mass range; null or empty means no prior search
        /// is done, and GenerateCrossLinksAndGetRts sets it to null once it has been searched.
        /// </summary>
        [Browsable(false)]
        public HashMassIndex<CrossLinkPeptide> Prior { get; set; }

        private bool _searchXLDE = false;

        /// <summary>
        /// When true, pairs with enough sites also get cross-linked-plus-dead-end forms, both when
        /// the prior index is built and in the dimer search; the setter raises a change
        /// notification.
        /// </summary>
        [Browsable(false)]
        [PersistentParameter]
        [Category("Space Restrictions")]
        [DisplayName("Include XL+DE")]
        public bool SearchXLDE
        {
            get => _searchXLDE;
            set
            {
                _searchXLDE = value;
                NotifyPropertyChanged(() => SearchXLDE);
            }
        }

        /// <summary>
        /// Takes the linked peptides and the cross-linker from a whole result.
        /// </summary>
        public void CreatePriorIndex(Result res)
        {
            this.CreatePriorIndex(res.RunResults, res.Experiment.CrossLinker);
        }

        public void CreatePriorIndex(List<RunResult> prior, CrossLinker xlinker)
        {
            this.CreatePriorIndex(prior.Select(rr => rr.LinkedPeptide).ToList(), xlinker);
        }

        /// <summary>
        /// Guards Prior while parallel loops add or remove entries, and the shared list of
        /// per-thread maps in SearchPriors.
        /// </summary>
        protected readonly object __SyncRoot = new object();

        /// <summary>
        /// Replaces Prior with a new index built from dimers only, meaning entries with a beta
        /// peptide; monomers in the input are ignored here and go in through
        /// AddPriorMonomersToIndex. Dimers are grouped by beta peptide before AddPriorDimers
        /// expands them.
        /// </summary>
        public void CreatePriorIndex(List<CrossLinkPeptide> prior, CrossLinker xlinker)
        {
            this.Prior = new HashMassIndex<CrossLinkPeptide>(0.0001);
            var byPep = prior.Where(xl => xl.BetaPeptide != null)
                             .GroupBy(xl => xl.BetaPeptide)
                             .ToDictionary(g => g.Key, g => g.ToList());

            var bmap = new ConcurrentDictionary<Peptide, List<CrossLinkPeptide>>();
            Parallel.ForEach(
                prior.Where(xl => xl.BetaPeptide != null),
                new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                xl =>
                {
                    if (!bmap.TryAdd(xl.BetaPeptide, new List<CrossLinkPeptide> { xl }))
                    {
                        if (!bmap.TryGetValue(xl.BetaPeptide, out List<CrossLinkPeptide> list))
                        {
                            throw new Exception("TryAdd failed, but no value was found in bmap. In other words, a race has occurred.");
                        }

                        lock (list)
                            list.Add(xl);
                    }
                });
            AddPriorDimers(xlinker, byPep);
        }

        /// <summary>
        /// For each beta peptide, groups its dimers by alpha peptide and then by link type, and
        /// indexes every given entry plus copies at the charges it lacks. When a pair has one type
        /// only, the other type is created. Any type other than XL+DE gets XL+DE forms for every
        /// bound × dead-end mass. An XL+DE gets plain cross-links for every bound mass. Example: 2
        /// bound and 3 dead-end masses give 6 XL+DE templates, each expanded over the charge range.
        /// </summary>
        protected virtual void AddPriorDimers(CrossLinker xlinker, Dictionary<Peptide, List<CrossLinkPeptide>> betaPeptideMap)
        {
            Parallel.ForEach(
                 betaPeptideMap,
                 new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                kvp =>
                {
                    var byPep = kvp.Value.GroupBy(xl => xl.AlphaPeptide).ToList();
                    foreach (var alpha_g in byPep)
                    {
                        var list = alpha_g.ToList();
                        var byType = list.GroupBy(xl => xl.Type).ToList();

                        foreach (var type_g in byType)
                        {
                            var subList = type_g.ToList();
                            foreach (var xl in subList.Concat(this.CreateAcrossCharges(subList)))
                            {
                                this.AddPriorIndexIsotopeEntries(xl);
                            }
                        }

                        // Only pairs seen with exactly one link type get the complementary type;
                        // pairs already seen with several types are left as they are.
                        if (byType.Count == 1)
                        {
                            var xl = byType[0].First();
                            var newXLs = new List<CrossLinkPeptide>();
                            if (byType[0].Key != CrossLinkType.CrossLinkedPlusDeadEnd)
                            {
                                // XL+DE forms need SearchXLDE, at least two sites on each peptide
                                // and both peptides able to self-link; otherwise continue moves on
                                // to the next alpha peptide.
                                if (!this.SearchXLDE
                                    || CrossLinkUtility.CountSites(xl.AlphaPeptide, xlinker) < 2
                                    || CrossLinkUtility.CountSites(xl.BetaPeptide, xlinker) < 2
                                    || !CrossLinkUtility.CanSelfLink(xl.AlphaPeptide, xlinker)
                                    || !CrossLinkUtility.CanSelfLink(xl.BetaPeptide, xlinker))
                                    continue;
                                foreach (var b in xlinker.BoundMasses)
                                {
                                    foreach (var d in xlinker.DeadEndMasses)
                                    {
                                        newXLs.Add(new CrossLinkPeptide(xl.AlphaPeptide, xl.BetaPeptide, xl.CrossLinker, b, d, 0, CrossLinkType.CrossLinkedPlusDeadEnd));
                                    }
                                }
                            }
                            else
                            {
                                foreach (var tuple in xlinker.BoundMasses)
                                {
                                    newXLs.Add(new CrossLinkPeptide(xl.AlphaPeptide, xl.BetaPeptide, xl.CrossLinker, tuple, 0, CrossLinkType.CrossLinked));
                                }
                            }
                            // Templates carry charge 0, so CreateAcrossCharges skips only charge 0
                            // and yields every charge from MinCharge to MaxCharge; the charge-0
                            // templates themselves are never indexed.
                            foreach (var _xl in newXLs.SelectMany(n => CreateAcrossCharges(new List<CrossLinkPeptide> { n })))
                            {
                                this.AddPriorIndexIsotopeEntries(_xl);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// Adds xl under several masses spaced by the average isotope spacing divided by its
        /// charge, from one step below the monoisotopic mass to two steps past the approximate
        /// highest isotope, so a lookup on any of those peaks finds it. Example: highest = 2 gives
        /// i = -1 to 4, six entries. Each Add takes __SyncRoot because callers run in parallel.
        /// </summary>
        internal void AddPriorIndexIsotopeEntries(CrossLinkPeptide xl)
        {
            double avgIsoDist = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / xl.Charge;
            int highest = ObriRia.Core.Utility.PeptideUtility.ApproximateIndexOfHighestIsotope(xl.MonoIsotopicMass, xl.Charge);

            for (int i = -1; i < highest + 3; i++)
            {
                lock (__SyncRoot)
                    this.Prior.Add(xl.MonoIsotopicMass + i * avgIsoDist, xl);
            }
        }

        /// <summary>
        /// Computes the same masses as AddPriorIndexIsotopeEntries, so the two loops must stay in
        /// step for removal to hit the added positions; comparer is passed through to RemoveEntry.
        /// </summary>
        internal void RemovePriorIndexIsotopeEntries(CrossLinkPeptide xl, IComparer<CrossLinkPeptide> comparer = null)
        {
            double avgIsoDist = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / xl.Charge;
            int highest = ObriRia.Core.Utility.PeptideUtility.ApproximateIndexOfHighestIsotope(xl.MonoIsotopicMass, xl.Charge);

            for (int i = -1; i < highest + 3; i++)
            {
                lock (__SyncRoot)
                    this.Prior.RemoveEntry(xl.MonoIsotopicMass + i * avgIsoDist, xl, comparer);
            }
        }

        /// <summary>
        /// Charge range for copies: MinCharge to MaxCharge for dimers, 1 to MaxCharge for monomers.
        /// Requires existing to be non-empty, and only its first element is checked.
        /// </summary>
        protected virtual IEnumerable<CrossLinkPeptide> CreateAcrossCharges(List<CrossLinkPeptide> existing)
        {
            return
                this.CreateAcrossCharges(existing,
                                         existing[0].BetaPeptide != null
                                             ? this.MinCharge
                                             : 1,
                                         this.MaxCharge);
        }

        /// <summary>
        /// Lazily yields copies of existing[0] at each charge in [minZ, maxZ] not already held by
        /// some element of existing. Example: elements at charges 2 and 3 with range 1–4 give
        /// charges 1 and 4. All fields but the charge come from existing[0], so callers pass
        /// entries of a single pair and type.
        /// </summary>
        protected virtual IEnumerable<CrossLinkPeptide> CreateAcrossCharges(List<CrossLinkPeptide> existing, int minZ, int maxZ)
        {
            var skip = new List<int>(existing.Select(xl => xl.Charge));
            for (int z = minZ; z <= maxZ; z++)
            {
                if (skip.Contains(z))
                    continue;

                yield return new CrossLinkPeptide(existing[0].AlphaPeptide, existing[0].BetaPeptide, existing[0].CrossLinker,
                                                  existing[0].MassModification, existing[0].SecondaryMassModification, existing[0].TertiaryMassModification,
                                                  z, existing[0].Type);
            }
        }

        /// <summary>
        /// Yields the alpha peptide, then the beta peptide if there is one, so one or two items.
        /// </summary>
        protected IEnumerable<Peptide> ConstituentPeptides(CrossLinkPeptide xl)
        {
            yield return xl.AlphaPeptide;
            if (xl.BetaPeptide != null)
                yield return xl.BetaPeptide;
        }

        /// <summary>
        /// For each MS2 retention time, looks up the scan's precursor in Prior within twice the
        /// one-sided MS1 tolerance on each side, and collects, per prior candidate, the retention
        /// times that hit it. Returns an empty map when Prior is null or empty. msmsRTs defaults to
        /// every MS2 retention time of the run.
        /// </summary>
        public ConcurrentDictionary<CrossLinkPeptide, IList<double>> Search(BackgroundWorker bw, IRun run, AccurateMassSelector ms1Selector, IList<double> msmsRTs = null)
        {
            var candidates = new ConcurrentDictionary<CrossLinkPeptide, IList<double>>();
            if (this.Prior == null || !this.Prior.Bins.Any())
                return candidates;

            if (msmsRTs == null)
                msmsRTs = run.Source.GetRetentionTimes(new DataExtractionSettings()
                {
                    MSLevel = "2",
                    PrecursorMassTolerance = double.MaxValue,
                });

            int progress = 0;
            int progressFinish = msmsRTs.Count;
            Parallel.ForEach(
                msmsRTs,
                new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (rt, state) =>
                {
                    bw.ReportProgress((int)(100.0 * (++progress) / progressFinish), $"Searching Cached Crosslinks ({progress}/{progressFinish})");
                    var spectrum = run.Source.GetSpectrumInfo(rt);
                    double tolerance = ms1Selector.GetMZToleranceForMassOneSide(spectrum.PrecursorMass) * 2.0;
                    foreach (var xl in this.Prior.GetRange(spectrum.PrecursorMass - tolerance, spectrum.PrecursorMass + tolerance))
                    {
                        // GetOrAdd can build a spare list when another thread wins, but the stored
                        // list is the one returned and locked, so all times for one candidate land
                        // in one list.
                        var list = candidates.GetOrAdd(xl, new List<double>());
                        lock (list)
                            list.Add(rt);
                    }
                });

            return candidates;
        }

        /// <summary>
        /// Order matters: monomer search, then pruning, then the prior search, after which Prior is
        /// dropped. The merged map then receives dimers from pairing peptides whose PSMs share
        /// scans. When the cross-linker has no bound masses, only monomer and prior hits are
        /// returned.
        /// </summary>
        public override IDictionary<CrossLinkPeptide, IList<double>> GenerateCrossLinksAndGetRts(
            BackgroundWorker bw, CrossLinker xlinker,
            IRun run, ElutionTimeSelector ets, AccurateMassSelector ms1Selector,
            IDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> finalPeptidesMap)
        {
            var rtPrecursors = this.MakePrecursorMap(run, this.FragmentMSLevel);
            var siteMaps = CacheSiteUnionCounts(finalPeptidesMap.Values.Select(t => t.Item1), xlinker);

            var monomerMap = this.SearchMonomers(bw, xlinker, ms1Selector, rtPrecursors, siteMaps, finalPeptidesMap);
            RemoveUnlinkablePeptides(finalPeptidesMap, siteMaps);
            // The skip index is built inside SearchPriors while Prior is still set; after Prior is
            // cleared here it is the only trace of the prior dimers in the pairing loop.
            var (candidateMaps, skipPairs) = this.SearchPriors(bw, run, ms1Selector);
            this.Prior = null;

            // The monomer map is merged with the per-thread prior maps; AggregateCandidateMaps
            // empties each input map as it goes.
            candidateMaps.Add(monomerMap);
            var candidateMap = this.AggregateCandidateMaps(candidateMaps);

            candidateMaps = null;

            // Without bound masses no dimer can be formed, so the pairing below is skipped.
            if (!(xlinker.BoundMasses?.Any() ?? false))
                return candidateMap;

            System.GC.Collect();
            // rtMap is indexed by retention time and gives (peptide, percentE) pairs, as used
            // below.
            var rtMap = this.MakeFinalRTPSMMap(finalPeptidesMap);
            var boundMasses = xlinker.BoundMasses.ToArray();
            var deMasses = xlinker.DeadEndMasses.ToArray();
            int progress = 0;
            int progressFinish = finalPeptidesMap.Count;

            Parallel.ForEach(
                finalPeptidesMap.Values,
                GlobalPerformanceSettings.Default.PForOptions,
                (psms, state) =>
            {
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                bw.ReportProgress((int)(100.0 * (++progress) / progressFinish), $"Generating Cross-Links ({progress}/{progressFinish})");
                var p1 = psms.Item1;
                // Retention times of p1's PSMs; a partner's scans are later intersected with
                // these.
                var others1stStage = psms.Item2.Select(tpl => tpl.Item1).ToList();
                var secondaryCandidates = new HashSet<Peptide>();
                foreach (var (rt, percentE) in psms.Item2)
                {
                    // A partner p2 qualifies at a retention time when either its PSM or p1's beats
                    // AlphaPercentEThreshold and the pair is not already a dimer in Prior. The set
                    // keeps each partner once across all of p1's scans.
                    foreach (var p2 in rtMap[rt].Where(tpl => (tpl.Item2 < this.AlphaPercentEThreshold || percentE < this.AlphaPercentEThreshold) && !this.SkipPair(p1, tpl.Item1, skipPairs)).Select(tpl => tpl.Item1))
                    {
                        secondaryCandidates.Add(p2);
                    }
                }

                foreach (var p2 in secondaryCandidates)
                {
                    // Candidate scans are those where both peptides have PSMs, or all of p1's
                    // scans when p1 == p2. They are sorted by precursor value so the charge loop
                    // can stop early.
                    var others2Stage = (p1 != p2) ? others1stStage.Intersect(finalPeptidesMap[p2.Id].Item2.Select(t => t.Item1))
                                                  : others1stStage;
                    var others = others2Stage
                                    .Select(rt => (rt, rtPrecursors[rt]))
                                    .OrderBy(t => t.Item2)
                                    .ToList();

                    // XL+DE forms are tried only with SearchXLDE and when either peptide has more
                    // than two sites.
                    bool searchDE = this.SearchXLDE
                                    && (siteMaps[p1] > 2
                                        || siteMaps[p2] > 2);

                    int charge = this.MinCharge;

                    double priorMax = 0, priorMin = 0;

                    // Charges run upward from MinCharge. Each bound mass, and each dead-end mass
                    // under it when searchDE is set, makes one candidate. ExtricateCandidateRTs
                    // returns its matching times together with the list that replaces others.
                    for (int i = charge; i <= this.MaxCharge; i++)
                    {
                        for (int j = 0; j < boundMasses.Length; j++)
                        {
                            var x = boundMasses[j];
                            var xl = new CrossLinkPeptide(p1, p2, xlinker, x, i, CrossLinkType.CrossLinked);

                            List<double> candidates;
                            (candidates, others) = this.ExtricateCandidateRTs(ms1Selector, xl, others);

                            // priorMax keeps the largest mass built for this pair so far, for the
                            // stop test after each charge.
                            priorMax = CoreMath.Max(priorMax, xl.MonoIsotopicMass);
                            priorMin = CoreMath.Min(priorMin, xl.MonoIsotopicMass);

                            // TryAdd leaves an entry already in the merged map untouched, whether
                            // it came from the prior search or from another thread, so the times
                            // found here for it are not added.
                            if (candidates.Any())
                                candidateMap.TryAdd(xl, candidates);

                            if (searchDE)
                            {
                                for (int k = 0; k < deMasses.Length; k++)
                                {
                                    var x_De = deMasses[k];
                                    var xlDE = new CrossLinkPeptide(p1, p2, xlinker, x, x_De, i, CrossLinkType.CrossLinkedPlusDeadEnd);

                                    List<double> candidatesDE;
                                    (candidatesDE, others) = this.ExtricateCandidateRTs(ms1Selector, xlDE, others);

                                    priorMax = CoreMath.Max(priorMax, xlDE.MonoIsotopicMass);
                                    priorMin = CoreMath.Min(priorMin, xlDE.MonoIsotopicMass);

                                    if (candidatesDE.Any())
                                        candidateMap.TryAdd(xlDE, candidatesDE);
                                }
                            }
                        }

                        // Stops climbing charges when no scans remain, or when priorMax converted
                        // to the next charge, plus a margin of 2, is still below the lowest
                        // remaining precursor less its tolerance; others is sorted ascending, so
                        // its first element is that lowest value.
                        if (i < this.MaxCharge)
                        {
                            double calcPrecursor = PeptideUtility.GetChargedMassFromDifferentCharge(priorMax, i, i + 1);
                            if (!others.Any() || (calcPrecursor + 2) < others.First().Item2 - ms1Selector.GetMZToleranceForMassOneSide(priorMax))
                                break;
                        }
                    }
                }
            });

            // Drops the references to the large maps and to Prior once pairing ends.
            rtMap = null;

            finalPeptidesMap = null;
            this.Prior = null;
            return candidateMap;
        }

        /// <summary>
        /// True when p2 is listed as a known partner of p1 by peptide Id; BuildSkipIndex records
        /// both directions, so argument order does not matter.
        /// </summary>
        protected bool SkipPair(Peptide p1, Peptide p2, Dictionary<int, HashSet<int>> skipPairs)
        {
            return skipPairs.ContainsKey(p1.Id) && skipPairs[p1.Id].Contains(p2.Id);
        }

        /// <summary>
        /// Merges maps by candidate: the first map to add a key keeps its own list object, and
        /// later lists are appended to it under a lock on that list. Each key is removed from its
        /// source map once merged, so the inputs end up empty. Example: {A:[1.0]} and {A:[2.0],
        /// B:[3.0]} give A with both times, in thread-dependent order, and B:[3.0].
        /// </summary>
        public ConcurrentDictionary<CrossLinkPeptide, IList<double>> AggregateCandidateMaps(List<IDictionary<CrossLinkPeptide, IList<double>>> candidateMaps)
        {
            if (candidateMaps.Count < 1)
                return new ConcurrentDictionary<CrossLinkPeptide, IList<double>>();


            var map = new ConcurrentDictionary<CrossLinkPeptide, IList<double>>();
            Parallel.ForEach(candidateMaps, GlobalPerformanceSettings.Default.PForOptions, subMap =>
            {
                foreach (var xl in subMap.Keys.ToList())
                {
                    var candidates = subMap[xl];
                    if (!map.TryAdd(xl, candidates))
                    {
                        if (!map.TryGetValue(xl, out IList<double> list))
                        {
                            throw new Exception("Could not retrieve, nor add, a key to a concurrent dictionary.");
                        }
                        foreach (var c in candidates)
                        {
                            lock (list)
                                list.Add(c);
                        }
                    }
                    subMap.Remove(xl);
                }
            });
            return map;
        }
        /// <summary>
        /// Like Search, but each worker thread fills its own dictionary without locks and hands it
        /// over once, under __SyncRoot, when it finishes. The result is therefore one map per
        /// thread, left for AggregateCandidateMaps to merge. Also returns the skip index from the
        /// current Prior. With no Prior, both results are empty.
        /// </summary>
        public virtual (List<IDictionary<CrossLinkPeptide, IList<double>>>, Dictionary<int, HashSet<int>>) SearchPriors(BackgroundWorker bw, IRun run, AccurateMassSelector ms1Selector)
        {
            var candidates = new List<IDictionary<CrossLinkPeptide, IList<double>>>();
            if (this.Prior == null || !this.Prior.Bins.Any())
                return (candidates, new Dictionary<int, HashSet<int>>());

            var msmsRTs = run.Source.GetRetentionTimes(new DataExtractionSettings()
            {
                MSLevel = "2",
                PrecursorMassTolerance = double.MaxValue,
            });

            int progress = 0;
            int progressFinish = msmsRTs.Count;
            Parallel.ForEach(
                msmsRTs,
                new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                () => new Dictionary<CrossLinkPeptide, IList<double>>(),
                (rt, state, acc) =>
                {
                    bw.ReportProgress((int)(100.0 * (++progress) / progressFinish), $"Searching Cached Crosslinks ({progress}/{progressFinish})");
                    var spectrum = run.Source.GetSpectrumInfo(rt);
                    double tolerance = ms1Selector.GetMZToleranceForMassOneSide(spectrum.PrecursorMass) * 2.0;
                    foreach (var xl in this.Prior.GetRange(spectrum.PrecursorMass - tolerance, spectrum.PrecursorMass + tolerance))
                    {
                        if (!acc.ContainsKey(xl))
                            acc.Add(xl, new List<double>() { rt });
                        else
                            acc[xl].Add(rt);
                    }
                    return acc;
                },
                acc =>
                {
                    lock (__SyncRoot)
                    {
                        candidates.Add(acc);
                    }
                });

            return (candidates, BuildSkipIndex());
        }

        /// <summary>
        /// Builds a symmetric partner table, keyed by peptide Id, from the dimers in Prior. The
        /// sets keep each partner once however often a pair appears. Example: a dimer of Ids 5 and
        /// 9 gives skipMap[5] = {9} and skipMap[9] = {5}.
        /// </summary>
        protected Dictionary<int, HashSet<int>> BuildSkipIndex()
        {
            var skipMap = new Dictionary<int, HashSet<int>>();

            if (this.Prior == null)
                return skipMap;

            var classICandidates = this.Prior
                                       .Flatten()
                                       .Where(xl => xl.BetaPeptide != null);
            foreach (var xl in classICandidates)
            {
                if (!skipMap.ContainsKey(xl.AlphaPeptide.Id))
                    skipMap.Add(xl.AlphaPeptide.Id, new HashSet<int>());
                skipMap[xl.AlphaPeptide.Id].Add(xl.BetaPeptide.Id);

                if (!skipMap.ContainsKey(xl.BetaPeptide.Id))
                    skipMap.Add(xl.BetaPeptide.Id, new HashSet<int>());
                skipMap[xl.BetaPeptide.Id].Add(xl.AlphaPeptide.Id);
            }

            return skipMap;
        }

        /// <summary>
        /// Adds monomer forms built from the peptides of prior results to Prior without clearing
        /// it, so it adds to whatever CreatePriorIndex built; Prior must be non-null. Free gives
        /// one unmodified form. DeadEnd gives one form per dead-end mass if the peptide has a site.
        /// SelfLinked gives one form per bound mass if the peptide can self-link. Other types add
        /// nothing.
        /// </summary>
        public void AddPriorMonomersToIndex(CrossLinker xlinker, IEnumerable<CrossLinkPeptide> prior)
        {
            // One map per type, keyed by peptide Id, so each peptide is expanded at most once per
            // type even when it appears in many prior results or as both alpha and beta.
            var de = new ConcurrentDictionary<int, Peptide>();
            var self = new ConcurrentDictionary<int, Peptide>();
            var free = new ConcurrentDictionary<int, Peptide>();

            Parallel.ForEach(
                prior,
                GlobalPerformanceSettings.Default.PForOptions,
                xl =>
                {
                    foreach (var p in this.ConstituentPeptides(xl))
                    {
                        var newXLs = new List<CrossLinkPeptide>();
                        switch (xl.Type)
                        {
                            case CrossLinkType.Free:
                                if (free.TryAdd(p.Id, p))
                                {
                                    newXLs.Add(new CrossLinkPeptide(p, null, null, null, 0, CrossLinkType.Free));
                                }
                                break;
                            case CrossLinkType.DeadEnd:
                                // TryAdd runs before the site check, so a peptide without sites is
                                // still recorded and is not checked again.
                                if (de.TryAdd(p.Id, p) && CrossLinkUtility.CountSites(p, xlinker) > 0)
                                {
                                    foreach (var m in xlinker.DeadEndMasses)
                                    {
                                        newXLs.Add(new CrossLinkPeptide(p, null, xlinker, m, null, 0, CrossLinkType.DeadEnd));
                                    }
                                }
                                break;
                            case CrossLinkType.SelfLinked:
                                if (self.TryAdd(p.Id, p) && CrossLinkUtility.CanSelfLink(p, xlinker))
                                {
                                    foreach (var m in xlinker.BoundMasses)
                                    {
                                        newXLs.Add(new CrossLinkPeptide(p, null, xlinker, m, null, 0, CrossLinkType.SelfLinked));
                                    }
                                }
                                break;
                            default:
                                // continue moves on to the next constituent peptide, so these
                                // types add nothing to the index.
                                continue;
                        }

                        if (newXLs.Count > 0)
                        {
                            // Templates carry charge 0 and no beta peptide, so their copies cover
                            // charges 1 to MaxCharge.
                            foreach (var newXL in newXLs.SelectMany(n => this.CreateAcrossCharges(new List<CrossLinkPeptide> { n })))
                            {
                                this.AddPriorIndexIsotopeEntries(newXL);
                            }
                        }
                    }
                });
        }

        /// <summary>
        /// For each identified peptide, tests its own PSM scans, sorted by precursor, against its
        /// unlinked, dead-end and self-linked forms at charges 1 to MaxCharge. Only forms inside
        /// MinMassRange–MaxMassRange that match at least one scan are kept. Dead-end forms need the
        /// peptide in siteCounts. Self-linked forms also need at least two sites and a PSM below
        /// AlphaPercentEThreshold.
        /// </summary>
        public override ConcurrentDictionary<CrossLinkPeptide, IList<double>> SearchMonomers(BackgroundWorker bw, CrossLinker xlinker, AccurateMassSelector ms1Selector, IDictionary<double, double> rtPrecursors, Dictionary<Peptide, int> siteCounts, IDictionary<int, (Peptide, List<(double, double)>)> finalPeptidesMap)
        {
            var candidateMap = new ConcurrentDictionary<CrossLinkPeptide, IList<double>>();

            int progress = 0;
            int progressFinish = finalPeptidesMap.Count;
            Parallel.ForEach(
                finalPeptidesMap.Values,
                new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (psms, state) =>
                {

                    var p1 = psms.Item1;
                    // Interlocked keeps the shared counter consistent across threads.
                    Interlocked.Increment(ref progress);
                    bw.ReportProgress((int)(100.0 * progress / progressFinish), $"Identifying PSM Candidates ({progress}/{progressFinish})");
                    if (bw.CancellationPending)
                    {
                        state.Stop();
                        return;
                    }

                    // Every PSM retention time must be a key of rtPrecursors.
                    var others = psms.Item2.Select(tpl => (tpl.Item1, rtPrecursors[tpl.Item1]))
                                            .OrderBy(tpl => tpl.Item2)
                                            .ToList();
                    // Self-linked forms are tried only when at least one PSM of this peptide beats
                    // AlphaPercentEThreshold.
                    bool mono = finalPeptidesMap[p1.Id].Item2.Any(t => t.Item2 < this.AlphaPercentEThreshold);
                    {
                        // Stops the peptide as soon as ExtricateCandidateRTs hands back an empty
                        // list; the inner loops check the same condition before each form.
                        for (int i = 1; i <= this.MaxCharge && (others.Any()); i++)
                        {
                            var xlNone = new CrossLinkPeptide(p1, null, null, null, i, CrossLinkType.Free);
                            if (xlNone.MonoIsotopicMass >= this.MinMassRange && xlNone.MonoIsotopicMass <= this.MaxMassRange)
                            {
                                List<double> candidates;
                                (candidates, others) = this.ExtricateCandidateRTs(ms1Selector, xlNone, others);
                                if (candidates.Any())
                                    candidateMap.TryAdd(xlNone, candidates);
                            }

                            if (others.Count < 1)
                                break;

                            if (siteCounts.ContainsKey(p1))
                            {
                                foreach (var m in xlinker.DeadEndMasses)
                                {
                                    if (others.Count < 1)
                                        break;
                                    var xlDE = new CrossLinkPeptide(p1, null, xlinker, m, i, CrossLinkType.DeadEnd);
                                    if (xlDE.MonoIsotopicMass >= this.MinMassRange && xlDE.MonoIsotopicMass <= this.MaxMassRange)
                                    {
                                        List<double> candidates;

                                        (candidates, others) = this.ExtricateCandidateRTs(ms1Selector, xlDE, others);
                                        if (candidates.Any())
                                            candidateMap.TryAdd(xlDE, candidates);

                                    }
                                }

                                if (mono && siteCounts[p1] >= 2)
                                {
                                    foreach (var m in xlinker.BoundMasses)
                                    {
                                        if (others.Count < 1)
                                            break;
                                        var xlSelf = new CrossLinkPeptide(p1, null, xlinker, m, i, CrossLinkType.SelfLinked);
                                        if (xlSelf.MonoIsotopicMass >= this.MinMassRange && xlSelf.MonoIsotopicMass <= this.MaxMassRange)
                                        {
                                            List<double> candidates;

                                            (candidates, others) = this.ExtricateCandidateRTs(ms1Selector, xlSelf, others);

                                            if (candidates.Any())
                                                candidateMap.TryAdd(xlSelf, candidates);
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
            return candidateMap;
        }
    }
}
