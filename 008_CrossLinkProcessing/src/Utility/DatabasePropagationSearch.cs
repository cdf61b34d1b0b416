using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using SelvaTor.Processing;
using SelvaTor.Core.Domain;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Search a database of cross-linked peptides against a run of ms/ms data. Loading the entire database
    /// into memory is necessary. Speed derived from partitioning by retention time and precursor m/z.
    /// </summary>
    public class DatabasePropagationSearch
    {
        #region Properties
        /// <summary>
        /// Gets or sets the time tolerance in minutes.
        /// </summary>
        public double TimeTolerance { get; set; }

        /// <summary>
        /// Collection of template peptides, pre-charge-splitting
        /// </summary>
        ConcurrentDictionary<string, CrossLinkPeptide> TemplatePeptideTable { get; }

        /// <summary>
        /// 2-d index of RT and m/z
        /// </summary>
        NDIndex<IndexNode> SearchIndex { get; }

        /// <summary>
        /// Isolation look-up tolerance for m/z values (i.e. from the spectrum filter). Returns specified
        /// amount around the precursor m/z of each spectrum in order to find candidate matches.
        /// </summary>
        public (double, double) IsolationWindowSideLengths = (1.0, 2.0);

        /// <summary>
        /// Structure to store a peptide, and the target RTs for that peptide (precursor eventCounts with precursor mass matching)
        /// </summary>
        public struct DatabaseEntry
        {
            /// <summary>
            /// Template whose uncharged mass is recomputed at every allowed charge when indexed;
            /// its own Charge only defines that neutral mass.
            /// </summary>
            public CrossLinkPeptide LinkedPeptide;
            /// <summary>
            /// Retention times at which this peptide is registered in the index, once per allowed
            /// charge.
            /// </summary>
            public double[] RTs;
            public HashSet<String> Groups;
        }

        private BackgroundWorker Worker { get; }
        private PrecursorDataTools PrecursorTools { get; }

        /// <summary>
        /// When set, every variant is also indexed with a water-loss tertiary modification.
        /// </summary>
        private bool H2OLoss { get; }
        private bool NH3Loss { get; }
        #endregion

        /// <summary>
        /// Creates a database search recognizer
        /// </summary>
        /// <param name="bw">Background worker</param>
        /// <param name="tools">Precursor data tools for spectra rewriting</param>
        /// <param name="isolationWindowLower">Lower side length of the isolation window</param>
        /// <param name="isolationWindowUpper">Upper side length of the isolation window</param>
        public DatabasePropagationSearch(BackgroundWorker bw, PrecursorDataTools tools, double isolationWindowLower, double isolationWindowUpper, bool h2oLoss = false, bool nh3Loss = false)
        {
            TemplatePeptideTable = new ConcurrentDictionary<string, CrossLinkPeptide>();
            // Bin widths per dimension: 1 minute of RT by 0.0001 m/z, matching the key order { rt,
            // mz } used in TryAdd and in the range queries.
            SearchIndex = new NDIndex<IndexNode>(new[] { 1d, 0.0001 });
            Worker = bw;
            PrecursorTools = tools;

            // Item1 is subtracted from and Item2 added to a query m/z, so the window can be
            // asymmetric.
            IsolationWindowSideLengths = (isolationWindowLower, isolationWindowUpper);
            H2OLoss = h2oLoss;
            NH3Loss = nh3Loss;
        }

        /// <summary>
        /// Add to search index.
        /// </summary>
        /// <param name="e">Database entry</param>
        /// <param name="minZ">Minimum charge</param>
        /// <param name="maxZ">Maximum charge</param>
        /// <returns>A value indicating whether to continue processing or quit</returns>
        private bool TryAdd(DatabaseEntry e, int minZ, int maxZ)
        {
            // Only this peptide and its RT list are read here; Groups is ignored.
            var template = e.LinkedPeptide;

            // get key
            string key = template.ModifiedPeptidePairKey(true);

            // register template; a duplicate key keeps the first template, but this entry's
            // retention times are still indexed under that key
            template = TemplatePeptideTable.GetOrAdd(key, template);

            // get uncharged mass of template
            var uncharged = PeptideUtility.GetUnchargedMass(template.MonoIsotopicMass, template.Charge);

            // for each RT, add to index at specified RTs with each allowed m/z
            for (int z = minZ; z <= maxZ; z++)
            {
                // get corresponding m/z at this charge
                var mz = PeptideUtility.GetChargedMass(uncharged, z);

                // all of these are registered to same key
                foreach (var rt in e.RTs)
                {
                    // NDIndex.Add is called from parallel AddAllVariantsToIndex workers, so writes
                    // are serialized on the index itself.
                    lock (SearchIndex)
                    {
                        // retrieval index, access node
                        SearchIndex.Add(new[] { rt, mz }, new IndexNode { Key = key, Charge = z });
                    }
                }
            }

            // return continuation value
            return true;
        }

        #region Search
        /// <summary>
        /// Search a candidate peptide database against a run's worth of MS/MS data. RT matching is done accounting for
        /// run file time properties.
        /// </summary>
        /// <param name="run">Run</param>
        /// <param name="db">Database, MUST be initialized withmods for deterministic results</param>
        /// <param name="minMonoZ">Minimum monolink charge</param>
        /// <param name="minDimerZ">Minimum crosslink charge</param>
        /// <param name="maxZ">Maximum charge</param>
        /// <returns>Concurrent Bag of Results</returns>
        public ConcurrentDictionary<CrossLinkPeptide, List<double>> Search(IRun run, IEnumerable<DatabaseEntry> db, int minMonoZ, int minDimerZ, int maxZ)
        {
            // add all variants of database entries
            AddAllVariantsToIndex(run, db, minMonoZ, minDimerZ, maxZ);

            // get all RTs in the run (could potentially be very big)
            var runRTs = run.Source.GetRetentionTimes(new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance = double.MaxValue });

            // store candidates in bag
            var chargedLinks = new ConcurrentDictionary<string, CrossLinkPeptide>();
            // Keyed by peptide instance; the charged copies are unique per key-and-charge through
            // chargedLinks, so every hit on the same variant and charge lands in one list.
            var rtMap = new ConcurrentDictionary<CrossLinkPeptide, List<double>>();

            // get all candidate matches, register peptides to chargestate for each
            int total = runRTs.Count;
            // Captured as a fixed denominator so the percentage stays 0-100 while prog grows.
            int fin = total;
            // Incremented with a plain += from parallel bodies, so the reported count and
            // percentage are approximate.
            int prog = 0;

            // Each MS2 retention time is one query; iterations share only concurrent dictionaries
            // and per-list locks.
            Parallel.ForEach(runRTs, GlobalPerformanceSettings.Default.PForOptions, (rt, state) =>
            {
                // break if canceled
                if (Worker.CancellationPending)
                {
                    // Stop ends further iterations; results gathered so far are still returned.
                    state.Stop();
                    return;
                }

                // always report so that timeleft keeps up to date
                Worker.ReportProgress((int)(100d * (prog += 1) / fin), $"Assigning candidate MS2 spectra.. ({prog}/{fin})");

                // get spectrum at RT (overlapping ok?)
                var si = run.Source.GetSpectrumInfo(rt, 0d);

                // get all candidates for precursor mass (and one isotopic peak lower) and charge state
                foreach (var node in RetrieveCandidates(rt, si, Math.Min(minMonoZ, minDimerZ), maxZ).Distinct())
                {
                    // if no precursor table
                    if (!TemplatePeptideTable.TryGetValue(node.Key, out CrossLinkPeptide template))
                    {
                        // Every node in the index was added together with its key in TryAdd, so a
                        // miss means the index and table are out of step.
                        throw new Exception("Unknown index node encountered.");
                    }

                    // get linked peptide at the node's charge
                    var linkedPeptide = template.Charge == node.Charge
                        ? template
                        : chargedLinks.GetOrAdd($"{template.ModifiedPeptidePairKey(true)}_{node.Charge}",
                            k => new CrossLinkPeptide(template.AlphaPeptide, 
                                template.BetaPeptide, 
                                template.CrossLinker, 
                                template.MassModification, 
                                template.SecondaryMassModification, 
                                template.TertiaryMassModification, 
                                node.Charge, 
                                template.Type));

                    // if dimer charge, or has no beta peptide
                    if (node.Charge >= minDimerZ || linkedPeptide.BetaPeptide == null)
                    {
                        // Linear peptides with a charge above 5 are never reported, even if they
                        // were indexed at that charge.
                        if (!(node.Charge > 5 && linkedPeptide.BetaPeptide == null))
                        {
                            // always add to bag
                            var rts = rtMap.GetOrAdd(linkedPeptide, x => new List<double>());
                            // List<double> is not thread-safe, and several RTs can hit the same
                            // peptide and charge at once.
                            lock (rts)
                            {
                                rts.Add(rt);
                            }
                        }
                    }
                }
            });

            // return all rts
            return rtMap;
        }

        /// <summary>
        /// Adds all peptide-mass modification variants to the search index.
        /// </summary>
        /// <param name="run">Run</param>
        /// <param name="db">Database</param>
        /// <param name="minMonoZ">Minimum Mono Z</param>
        /// <param name="minDimerZ">Minimum Dimer Z</param>
        /// <param name="maxZ">Maximum charge</param>
        void AddAllVariantsToIndex(IRun run, IEnumerable<DatabaseEntry> db, int minMonoZ, int minDimerZ, int maxZ)
        {
            // add all variants to run specified PSM RT's
            Parallel.ForEach(db, GlobalPerformanceSettings.Default.PForOptions, (x, state) =>
            {
                // break if canceled
                if (Worker.CancellationPending)
                {
                    // Entries already being processed by other workers still finish.
                    state.Stop();
                    return;
                }

                // create copy of peptide without elemental modifications if applicable (which will be revisited)
                var copy = new CrossLinkPeptide(CreateUnmodifiedPeptide(x.LinkedPeptide.AlphaPeptide),
                    CreateUnmodifiedPeptide(x.LinkedPeptide.BetaPeptide), // if linear peptide, will return null
                    x.LinkedPeptide.CrossLinker,
                    x.LinkedPeptide.MassModification,
                    x.LinkedPeptide.SecondaryMassModification,
                    null,
                    x.LinkedPeptide.Charge,
                    x.LinkedPeptide.Type);

                // monolink ranges from minMonoZ to minDimerZ, crosslink from minDimerZ to maxZ
                var dsMin = copy.BetaPeptide == null ? minMonoZ : minDimerZ;
                // A monolink's upper bound is minDimerZ inclusive, so charge minDimerZ is indexed
                // for both types.
                var dsMax = copy.BetaPeptide == null ? minDimerZ : maxZ;

                // get copy of database entry
                var copyEntry = new DatabaseEntry
                {
                    LinkedPeptide = copy,
                    RTs = x.RTs
                };

                // register peptide-modification variants
                AddAllVariants(run, copyEntry, dsMin, dsMax);
            });
        }

        /// <summary>
        /// Create copy of peptide without elemental modifications (typically the ones being searched for)
        /// </summary>
        /// <param name="p">Peptide P</param>
        /// <returns>Copy of peptide without elemental modifications</returns>
        private static Peptide CreateUnmodifiedPeptide(Peptide p)
        {
            // Linear peptides pass a null beta peptide through unchanged.
            if (p == null)
            {
                return null;
            }
            else if (string.IsNullOrEmpty(p.ElementalModification) && p.ElementalModificationSites.Count(x => x.Item2.Type == AminoAcidModificationRuleType.Elemental) == 0)
            {
                // no real speed increase, but prevents new allocation
                return p;
            }

            // make copy
            var nativePeptide = new Peptide(p)
            {
                // reset id
                Id = 0
            };
            
            // remove all elemental modifications
            nativePeptide.ElementalModificationSites.RemoveAll(mod => mod.Item2.Type == AminoAcidModificationRuleType.Elemental);

            // recompute monoisotopic mass
            nativePeptide.MonoIsotopicMass = PeptideUtility.GetMonoIsotopicMass(nativePeptide);

            // return native
            return nativePeptide;
        }

        /// <summary>
        /// Add all CHNO site modified variants of the given CrossLinkPeptide
        /// </summary>
        /// <param name="run">Run</param>
        /// <param name="e">Peptide to be added to search index AS WELL AS all its CHNO-site modified variants</param>
        /// <param name="lowZ">May differ between mono-/mono- crosslinks and inter-peptide crosslinks</param>
        /// <param name="highZ">May differ between mono-/mono- crosslinks and inter-peptide crosslinks</param>
        private void AddAllVariants(IRun run, DatabaseEntry e, int lowZ, int highZ)
        {
            // get CHNO-site modification rules
            var rules = run.Experiment.AminoAcidModifications.Where(y => y.Type == AminoAcidModificationRuleType.Elemental).ToList();

            // get variants of each peptide with modifications (always expect all positions to be non-modified with 0 max modifications)
            var alphaPeptides = ProteinUtility.GetPeptideVariantsWithModifications(e.LinkedPeptide.AlphaPeptide, rules, true, 2, 1).ToList();
            // A linear peptide yields no beta variants; the null template inserted below still
            // makes one pass of the inner loop.
            var betaPeptides = e.LinkedPeptide.BetaPeptide != null ? ProteinUtility.GetPeptideVariantsWithModifications(e.LinkedPeptide.BetaPeptide, rules, true, 2, 1).ToList() : new List<Peptide>();

            // add templates to lists
            alphaPeptides.Insert(0, e.LinkedPeptide.AlphaPeptide);
            // Index 0 is always the unmodified template, so the plain peptide is indexed even when
            // no rule applies.
            betaPeptides.Insert(0, e.LinkedPeptide.BetaPeptide);

            // add all crosslinkpeptide variants and also for all neutral loss modifications allowed
            for (int z1 = 0; z1 < alphaPeptides.Count; z1++)
            {
                // With no beta peptide betaPeptides is [null], so z2 runs exactly once.
                for (int z2 = 0; z2 < betaPeptides.Count; z2++)
                {
                    // get linked peptide copy
                    DatabaseEntry copy;
                    // The tertiary modification is left null here; the neutral-loss branches below
                    // fill it.
                    var linkedPeptide = new CrossLinkPeptide(alphaPeptides[z1], 
                        betaPeptides[z2], 
                        e.LinkedPeptide.CrossLinker, 
                        e.LinkedPeptide.MassModification, 
                        e.LinkedPeptide.SecondaryMassModification, 
                        null,
                        e.LinkedPeptide.Charge, e.LinkedPeptide.Type);

                    // add to search
                    copy = new DatabaseEntry
                    {
                        LinkedPeptide = linkedPeptide,
                        RTs = e.RTs
                    };
                    // Returned value is ignored; an already-present key simply skips indexing.
                    TryAdd(copy, lowZ, highZ);

                    // allow secondary or tertiary mass modifications to be created

                    // add H2OLoss
                    if (H2OLoss)
                    {
                        copy = new DatabaseEntry
                        {
                            LinkedPeptide = new CrossLinkPeptide(alphaPeptides[z1], betaPeptides[z2], e.LinkedPeptide.CrossLinker, e.LinkedPeptide.MassModification, e.LinkedPeptide.SecondaryMassModification, MassModification.H2OLoss, e.LinkedPeptide.Charge, e.LinkedPeptide.Type),
                            RTs = e.RTs
                        };
                        // Its key differs by the tertiary modification, so it does not collide
                        // with the plain variant.
                        TryAdd(copy, lowZ, highZ);
                    }
                    // add NH3Loss
                    if (NH3Loss)
                    {
                        copy = new DatabaseEntry
                        {
                            LinkedPeptide = new CrossLinkPeptide(alphaPeptides[z1], betaPeptides[z2], e.LinkedPeptide.CrossLinker, e.LinkedPeptide.MassModification, e.LinkedPeptide.SecondaryMassModification, MassModification.NH3Loss, e.LinkedPeptide.Charge, e.LinkedPeptide.Type),
                            RTs = e.RTs
                        };
                        TryAdd(copy, lowZ, highZ);
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves all candidate peptides for each precursor mass (+/- IsolationWindowSideLength.Item1) and precursor charge combination.
        /// </summary>
        /// <param name="queryRT">Query retention time</param>
        /// <param name="si">Spectrum info</param>
        /// <param name="minZ">Minimum charge</param>
        /// <param name="maxZ">Maximum charge</param>
        private IEnumerable<IndexNode> RetrieveCandidates(double queryRT, IMassSpectrum si, int minZ, int maxZ)
        {
            // Each charge reinterprets the same precursor m/z as a different neutral mass.
            for (int z = minZ; z <= maxZ; z++)
            {
                // get uncharge mass given this isotopecode and charge
                var umass = PeptideUtility.GetUnchargedMass(si.PrecursorMass, z);

                // Advance the parent mass in isotope steps, not mass steps
                for (int i = -1; i < 1; i++)
                {
                    // increasing sequence of <i> over loop, decreasing the ultimately used parent mass by
                    // isotopic steps. This is faster than checking the precursor at all isotopic steps and
                    // selecting from within, because every node in index would have to be retrieved which should
                    // be much slower overall
                    var mz = PeptideUtility.GetChargedMass(i * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes + umass, z);

                    // retrieve if exist!
                    foreach (var node in RetrieveCandidates(queryRT, mz))
                    {
                        // The same node can come back from several charges, isotope offsets or
                        // overlapping windows; the caller applies Distinct.
                        yield return node;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves all candidate peptides for each precursor mass (+/- IsolationWindowSideLength.Item1) and precursor charge combination.
        /// </summary>
        /// <param name="queryRT">Query retention time</param>
        /// <param name="queryMZ">Query MZ</param>
        /// <returns>Nodes</returns>
        private IEnumerable<IndexNode> RetrieveCandidates(double queryRT, double queryMZ)
        {
            // get min and max
            var min = new[]
                {
                    queryRT - TimeTolerance,
                    queryMZ - IsolationWindowSideLengths.Item1
                };
            // Example: RT 20, TimeTolerance 0.5, m/z 500 with sides (1.0, 2.0) spans RT 19.5-20.5
            // and m/z 499-502.
            var max = new[]
                {
                    queryRT + TimeTolerance,
                    queryMZ + IsolationWindowSideLengths.Item2
                };

            // retrieve (might return a lot!)
            var candidates = SearchIndex.RetrieveRangeIntersection(SearchIndex.GetBin(min), SearchIndex.GetBin(max));

            // return
            foreach (var candidate in candidates)
            {
                yield return candidate;
            }
        }
        #endregion
    }
}
