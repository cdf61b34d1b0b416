/*
 * Keeps a queue of scored peptide candidates for each retention time key, with each new queue
 * created with capacity TopN, and reshapes that store in parallel. Collapse and CollapseVarmods
 * filter Map into a fresh dictionary that replaces it. ExpandVarmods adds modified variants under
 * their parents' scores, and NaturalJoin and IntegratePSMs merge outside results in. Transfer and
 * CreateChunkIndex regroup the store by peptide Id into (retention time, score) lists. Collapse,
 * CollapseVarmods, Transfer and IntegratePSMs remove each key from their source as they process
 * it.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Utility;
using SelvaTor.Store.DataStructures;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    public class ReductionStorageMap
    {
        /// <summary>
        /// Serializes the pre-increments of NextPeptideID made by parallel threads in
        /// ExpandVarmods.
        /// </summary>
        public readonly object _nextPeptideIDLock = new object();
        private int _nextPeptideID;
        /// <summary>
        /// Last peptide Id handed out; ExpandVarmods pre-increments it, so with the default of 1
        /// the first variant gets Id 2.
        /// </summary>
        public int NextPeptideID
        {
            get { return _nextPeptideID; }
            internal set { _nextPeptideID = value; }
        }

        public int MaxCharge { get; set; }
        public int TopN { get; set; }

        public ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> Map { get; set; }

        public ReductionStorageMap()
        {
            MaxCharge = 6;
            TopN = 10;
            NextPeptideID = 1;
            Map = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();
        }

        public ReductionStorageMap(int maxZ, int topN, int nextPeptideID = 1)
        {
            MaxCharge = maxZ;
            TopN = topN;
            NextPeptideID = nextPeptideID;
            Map = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();
        }

        public ReductionStorageMap(int maxZ, int topN, ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> map, int nextPeptideID = 1)
        {
            MaxCharge = maxZ;
            TopN = topN;
            NextPeptideID = nextPeptideID;
            Map = map;
        }

        /// <summary>
        /// Keeps, per retention time, only peptides that appear in siteMaps and whose mass is not
        /// within 7/MaxCharge of the scan's precursor converted to charge 1. For example, with
        /// MaxCharge 6 (limit about 1.17) and a converted precursor of 1500.0, a listed peptide at
        /// 1499.5 is dropped and one at 1200.0 is kept; keys left with no peptides disappear.
        /// </summary>
        public void Collapse(IRun run, Dictionary<Peptide, int> siteMaps)
        {
            var newStorageMap = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();

            Parallel.ForEach(Map.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, k =>
            {
                var scan = run.Source.GetSpectrumInfo(k, 0d);
                var PPM = PeptideUtility.GetChargedMassFromDifferentCharge(scan.PrecursorMass, scan.PrecursorCharge, 1);

                // The old queue is taken out of Map and emptied after reading, so Map is drained
                // even before the swap.
                Map.TryRemove(k, out var pscorePeptide);

                foreach(var (pscore, peptide) in pscorePeptide.GetPeptides())
                {
                    if (siteMaps.ContainsKey(peptide) && !(Math.Abs(PPM - peptide.MonoIsotopicMass) < 7.0 / MaxCharge))
                    {
                        var item = newStorageMap.GetOrAdd(k, new PeptideEValuePriorityQueueWrapper(TopN));
                        item.Add(peptide, pscore);
                    }
                }
                pscorePeptide.Clear();
            });

            // The filtered dictionary replaces Map under a lock on the old Map instance.
            lock (Map)
            {
                Map = newStorageMap;
            }
        }

        /// <summary>
        /// Variants are generated once per peptide Id and cached in varmodMap, so a peptide seen at
        /// several retention times gets the same variant objects and Ids everywhere. Each variant
        /// is added to the queue with its parent's score, and the method returns the last Id handed
        /// out.
        /// </summary>
        public virtual int ExpandVarmods(IRun run, IList<AminoAcidModificationRule> varmods)
        {
            var varmodMap = new ConcurrentDictionary<int, List<Peptide>>();

            Parallel.ForEach(Map.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                var psmRTMap = Map.GetOrAdd(rt, _ => new PeptideEValuePriorityQueueWrapper(TopN));
                // A snapshot is taken because the same queue receives the variants inside this
                // loop.
                foreach (var (pscore, peptide) in psmRTMap.GetPeptides().ToList())
                {
                    var variants = varmodMap.GetOrAdd(peptide.Id, _ => new List<Peptide>());
                    // Holding the list lock while the list is filled means the first thread
                    // generates the variants, while other threads wait and then reuse them.
                    lock (variants)
                    {
                        if (variants.Count == 0)
                        {
                            foreach (var variant in peptide.GetPeptideVariantsWithModifications(varmods, true, 2, 1))
                            {
                                lock (_nextPeptideIDLock)
                                {
                                    variant.Id = ++NextPeptideID;
                                }
                                variants.Add(variant);
                            }
                        }

                        foreach (var variant in variants)
                        {
                            psmRTMap.Add(variant, pscore);
                        }
                    }
                }
            });
            return NextPeptideID;
        }

        /// <summary>
        /// Drops every peptide carrying any modification whose rule type is BondingSite. New queues
        /// keep each old queue's capacity, and Map is swapped as in Collapse.
        /// </summary>
        public void CollapseVarmods()
        {
            var map = new ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper>();

            Parallel.ForEach(Map.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, k =>
            {
                // A missing key here means another caller removed it after the key snapshot was
                // taken.
                if (!Map.TryRemove(k, out var q))
                    throw new Exception("Priority Queue was altered during collapse -- an unsyncronized access pattern.");
                var item = map.GetOrAdd(k, _ => new PeptideEValuePriorityQueueWrapper(q.MaxCapacity));
                foreach (var pinfo in q.GetPeptides())
                {
                    if (!pinfo.Item2.ElementalModificationSites.Any(x => x.Item2.Type == AminoAcidModificationRuleType.BondingSite))
                        item.Add(pinfo.Item2, pinfo.Item1);
                }
            });
            lock (Map)
            {
                Map = map;
            }
        }

        public IConcurrentDictionary<int, (Peptide, List<(double, double)>)> ToPairingIndex()
        {
            return Transfer(new SafeDictionary<int, (Peptide, List<(double, double)>)>());
        }

        /// <summary>
        /// Drains Map and groups its queues by peptide Id. For example, peptide 7 at rt 10.2 with
        /// score 0.01 and at rt 11.5 with score 0.03 yields (peptide, [(10.2, 0.01), (11.5,
        /// 0.03)]), in no fixed order because retention times run in parallel. The first peptide
        /// object stored for an Id is the one kept.
        /// </summary>
        public IConcurrentDictionary<int, (Peptide, List<(double, double)>)> Transfer(IConcurrentDictionary<int, (Peptide, List<(double, double)>)> psmMap)
        {
            Parallel.ForEach(Map.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                Map.TryRemove(rt, out var pscorePeptides);
                foreach (var pscorePeptide in pscorePeptides.GetPeptides())
                {
                    var peptide = pscorePeptide.Item2;
                    var pscore = pscorePeptide.Item1;
                    var storage = psmMap.GetOrAdd(peptide.Id, (peptide, new List<(double, double)>()));
                    lock (storage.Item2)
                    {
                        storage.Item2.Add((rt, pscore));
                    }
                }
            });
            return psmMap;
        }

        public void NaturalJoin(ReductionStorageMap piece)
        {
            NaturalJoin(piece.Map);
        }

        /// <summary>
        /// Adds every candidate of piece into Map's queue at the same key. piece is only read, and
        /// empty queues are skipped so they create no key.
        /// </summary>
        public void NaturalJoin(ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> piece)
        {
            Parallel.ForEach(piece, GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                if (kvp.Value.Count == 0)
                    return;
                var psmRTmap = Map.GetOrAdd(kvp.Key, new PeptideEValuePriorityQueueWrapper(TopN));
                foreach (var pinfo in kvp.Value.GetPeptides())
                {
                    psmRTmap.Add(pinfo.Item2, pinfo.Item1);
                }
            });
        }

        /// <summary>
        /// Does not drain Map. Candidates whose protein is in the chunk are grouped by peptide Id
        /// as in Transfer; for the rest, only their protein Id is collected. Returns those groups,
        /// the outside protein Ids and the chunk's protein Ids.
        /// </summary>
        public virtual (ConcurrentDictionary<int, (Peptide, List<(double, double)>)>, HashSet<int>, HashSet<int>) CreateChunkIndex(List<Protein> chunk)
        {
            var chunkPSMs = new ConcurrentDictionary<int, (Peptide, List<(double, double)>)>();
            var chunkProteinIDs = new HashSet<int>(chunk.Select(p => p.Id));
            var prefixProteinIDs = new HashSet<int>();
            Parallel.ForEach(Map.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                foreach (var (pscore, peptide) in Map.GetOrAdd(rt, _ => new PeptideEValuePriorityQueueWrapper(TopN)).GetPeptides())
                {
                    if (!chunkProteinIDs.Contains(peptide.Protein.Id))
                    {
                        lock (prefixProteinIDs)
                        {
                            prefixProteinIDs.Add(peptide.Protein.Id);
                        }
                        continue;
                    }
                    var storage = chunkPSMs.GetOrAdd(peptide.Id, (peptide, new List<(double, double)>()));
                    lock (storage.Item2)
                    {
                        storage.Item2.Add((rt, pscore));
                    }
                }
            });
            return (chunkPSMs, prefixProteinIDs, chunkProteinIDs);
        }

        /// <summary>
        /// Moves each retention time's (peptide, score) list from psmMap into Map's queue for that
        /// key, draining psmMap. A key that vanishes between the snapshot and its removal throws.
        /// </summary>
        public void IntegratePSMs(ConcurrentDictionary<double, List<(Peptide, double)>> psmMap)
        {
            Parallel.ForEach(psmMap.Keys.ToList(), GlobalPerformanceSettings.Default.PForOptions, rt =>
            {
                if(!psmMap.TryRemove(rt, out var pinfos))
                {
                    throw new InvalidOperationException("An unrecoverable race was detected.");
                }
                var psmRTmap = Map.GetOrAdd(rt, new PeptideEValuePriorityQueueWrapper(TopN));
                foreach (var pinfo in pinfos)
                {
                    psmRTmap.Add(pinfo.Item1, pinfo.Item2);
                }
            });
        }
    }
}
