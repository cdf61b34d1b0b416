/*
 * Estimates false-discovery q-values for cross-link spectrum matches and sites by target-decoy
 * counting within score classes, then rejects matches whose q-value reaches the configured rate.
 * Most entry points split items into an accepted and a rejected pool, group each pool by a class
 * key, and sort each group's scores into an accepted list plus one or two decoy lists before
 * looking each item up. An item's q-value comes from DimerFDR alone, from LinearFDR alone, or from
 * the harmonic mean of a DimerFDR q and a LinearFDR local q. The site method averages six such
 * runs the same way. Parallel loops write only to their own item or array slot, and the shared
 * class dictionaries are filled under a lock.
 */
using System;
using CrossLink.Core.Domain;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Accord.Math;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Linear (and optimized) FDR algorithm using Mono versus Dimer separated score groupings.
    /// </summary>
    [Export]
    [Export(typeof(IFDRReducer))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class CrimpFDR : GlobalFDRReducer
    {
        /// <summary>
        /// Class numbers used as grouping keys; GetClassNumber only ever returns values 1 through
        /// 6, 0 stands for one pooled group, and GetFDRClass returns -1 for unrecognised text.
        /// </summary>
        public const int Global = 0;
        public const int FreePeptide = 1;
        public const int DeadEnd = 2;
        public const int LoopLinked = 3;
        public const int Intratypic = 4;
        public const int Homotypic = 5;
        public const int Heterotypic = 6;
        /// <summary>
        /// These hundreds values lie outside the 0 to 6 range that GetFDRClassString names, so it
        /// would label them Global.
        /// </summary>
        public const int UniquePeptide = 100;
        public const int UniquePeptidePair = 200;
        public const int InterProteinUPP = 300;

        /// <summary>
        /// Orders run results by ascending Q value.
        /// </summary>
        private Comparer<RunResult> _qcomparer = Comparer<RunResult>.Create((a, b) => a.Q.CompareTo(b.Q));

        /// <summary>
        /// MEF builds instances through this constructor; with the NonShared policy each import
        /// receives its own instance.
        /// </summary>
        [ImportingConstructor]
        public CrimpFDR()
        {
            // Display name shown for this processing step.
            Name = "Spectrum Match FDR Estimator";
        }

        //Override the serialization method to indicate class as type to persist
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Persists the step as this instance with its persistent parameters such as
            // FalseDiscoveryRate.
            return new PersistedProcessingStep(this, false);
        }

        /// <summary>
        /// Hidden from property grids but still saved as a persistent parameter; Reduce rejects any
        /// result whose Q is greater than or equal to this value.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [PersistentParameter]
        public override double FalseDiscoveryRate
        {
            get => _falseDiscoveryRate;
            set
            {
                _falseDiscoveryRate = value;
                // Notification is raised after the field is stored, so listeners read the new
                // value.
                NotifyPropertyChanged(() => FalseDiscoveryRate);
            }
        }

        /// <summary>
        /// A group is classified by its representative run result alone.
        /// </summary>
        public static int GetClassNumber(RunResultGroup upp)
        {
            return GetClassNumber(upp.RepresentativeRunResult);
        }

        /// <summary>
        /// A result without a beta peptide is classed by its Type: Free gives 1, DeadEnd and
        /// CleavedCrossLink give 2, and SelfLinked gives 3. Any other result, including one without
        /// a beta peptide of another type, falls through to the linked checks below.
        /// </summary>
        public static int GetClassNumber(CrossLinkPeptide xl)
        {
            if (xl.BetaPeptide == null)
            {
                if (xl.Type == CrossLinkType.Free)
                    return FreePeptide;

                if (xl.Type == CrossLinkType.DeadEnd)
                    return DeadEnd;
                if (xl.Type == CrossLinkType.SelfLinked)
                    return LoopLinked;

                if (xl.Type == CrossLinkType.CleavedCrossLink)
                    return DeadEnd;
            }

            // Homotypic is tested before inter-protein status, so a link flagged as both becomes
            // class 5, not 6; everything else lands in Intratypic.
            return xl.IsHomotypicInterLink ? Homotypic :
                xl.InterProteinStatus ? Heterotypic :
                Intratypic; //fallback
        }

        public static int GetClassNumber(RunResult rr)
        {
            return GetClassNumber(rr.LinkedPeptide);
        }

        /// <summary>
        /// Any number outside 1 to 6, including 0, is labelled Global.
        /// </summary>
        public static string GetFDRClassString(int c)
        {
            return c == FreePeptide ? "Unbound/Free" :
                   c == DeadEnd ? "Mono-Link" :
                   c == LoopLinked ? "Loop-Link" :
                   c == Intratypic ? "Intra-Protein" :
                   c == Homotypic ? "Homotypic Inter-Protein" :
                   c == Heterotypic ? "Heterotypic Inter-Protein" :
                   "Global"; //fallback
        }

        /// <summary>
        /// Accepts both the labels from GetFDRClassString and a second label set, matched exactly,
        /// so case and spacing must agree; only the global label also accepts lower case.
        /// GetFDRClass(GetFDRClassString(c)) gives back c for every c from 0 to 6.
        /// </summary>
        public static int GetFDRClass(string c)
        {
            return c == "Inter-protein  X-link" ? Heterotypic :
                   c == "Intra-protein X-link" ? Intratypic :
                   c == "Free peptide" ? FreePeptide :
                   c == "Mono-link" ? DeadEnd :
                   c == "Loop-link" ? LoopLinked :
                   c == "Obligate inter-protein X-link" ? Homotypic :
                   c == "Unbound/Free" ? FreePeptide :
                   c == "Mono-Link" ? DeadEnd :
                   c == "Loop-Link" ? LoopLinked :
                   c == "Intra-Protein" ? Intratypic :
                   c == "Homotypic Inter-Protein" ? Homotypic :
                   c == "Heterotypic Inter-Protein" ? Heterotypic :
                   c == "global" || c == "Global" ? Global :
                   -1; //fallback
        }

        /// <summary>
        /// The score tables are built from the whole list, so each subset member is ranked against
        /// the full population, not just the subset.
        /// </summary>
        public override void UpdateSubsetQValues(List<RunResult> all, IEnumerable<RunResult> subset)
        {
            UpdateSubsetQValues(subset, MapSortedScoresToClass(all));
        }

        public override void UpdateSubsetQValues(IEnumerable<RunResult> subset, Dictionary<int, (List<double>, List<double>, List<double>)> scoreTuples)
        {
            foreach (var x in subset)
            {
                var cn = GetClassNumber(x);
                // A class with no entry in the table has no scores to count against, so its
                // members get the worst q-value of 1.
                if (!scoreTuples.ContainsKey(cn))
                {
                    x.Q = 1.0;
                    continue;
                }

                var t = scoreTuples[cn];
                var accScores = t.Item1;
                var rejAScores = t.Item2;
                var rejBScores = t.Item3;

                // The default label shares the linear branch, so Global and any unexpected class
                // number are counted with the first decoy list only.
                switch (cn)
                {
                    case FreePeptide:
                    case DeadEnd:
                    case LoopLinked:
                    default:
                        x.Q = LinearFDR.CalculateQ(x, accScores.Count, rejAScores, r => r.Score);
                        break;

                    case Homotypic:
                        {
                            // Homotypic matches pool both decoy lists into one linear count rather
                            // than weighting them separately.
                            var all = rejAScores.Concat(rejBScores).ToList();
                            x.Q = LinearFDR.CalculateQ(x, accScores.Count, all, r => r.Score);
                        }
                        break;

                    case Intratypic:
                    case Heterotypic:
                        // Intra- and heterotypic matches keep the two decoy lists apart for the
                        // dimer estimate.
                        x.Q = DimerFDR.CalculateQ(x, accScores.Count, rejAScores, rejBScores, r => r.Score);
                        break;
                }
            }
        }

        /// <summary>
        /// Uses each result's own Score as the ranking value.
        /// </summary>
        public void AddQValues(BackgroundWorker bw, IList<RunResult> rrs, Func<RunResult, int> groupSelector)
        {
            AddQValues(bw, rrs, groupSelector, x => x.Score);
        }

        /// <summary>
        /// Computes one result's q-value. Both class tables are rebuilt from the whole list on
        /// every call, so QValues is cheaper when many results are needed.
        /// </summary>
        public double Q(RunResult rr, IList<RunResult> rrs, Func<RunResult, int> groupSelector, Func<RunResult, double> scoreSelector)
        {
            var monomerDict = MapSortedScoresToClass(rrs.Where(rx => rx.DecisionStatus == RunResultDecisionStatus.Accepted).ToList(), groupSelector, scoreSelector);
            var dimerDict = MapSortedScoresToClass(rrs.Where(rx => rx.DecisionStatus == RunResultDecisionStatus.Rejected).ToList(), groupSelector, scoreSelector);

            var cn = groupSelector(rr);
            List<double> accScores, rejAScores, rejBScores, accScoresLocal;
            // The table matching the result's own status is used; the dictionary indexer throws if
            // the result's class has no entry there.
            if (rr.DecisionStatus == RunResultDecisionStatus.Accepted)
            {
                (accScores, rejAScores, rejBScores, accScoresLocal) = monomerDict[cn];
            }
            else
            {
                (accScores, rejAScores, rejBScores, accScoresLocal) = dimerDict[cn];
            }

            var q = new double[1];
            double q2 = 1;

            // The dimer q-value is held as its reciprocal so the two estimates can be combined as
            // a harmonic mean.
            q2 = 1.0 / DimerFDR.CalculateQ(rr, accScores.Count, rejAScores, rejBScores, scoreSelector);

            // When the search returns a negative index, every accepted score is counted; otherwise
            // the count runs from the returned index to the end, e.g. 10 accepted scores and index
            // 7 give 3.
            var index = SearchUtility.BinarySearch(accScores, scoreSelector(rr));
            var trueCount = index < 0 ? accScores.Count : accScores.Count - index;

            q2 += 1.0 / LinearFDR.CalculateLocalQ(rr, trueCount, accScoresLocal, scoreSelector);

            // Harmonic mean of the two q-values: with a dimer q of 0.01 and a local q of 0.03, 100
            // + 33.33 = 133.33 and 2 / 133.33 gives 0.015.
            q[0] = 2.0 / q2;

            return q[0];
        }

        /// <summary>
        /// Same calculation as Q for every result, with the two class tables built once; the
        /// returned array is aligned to the positions in rrs.
        /// </summary>
        public double[] QValues(BackgroundWorker bw, IList<RunResult> rrs, Func<RunResult, int> groupSelector, Func<RunResult, double> scoreSelector)
        {
            var accSet = MapSortedScoresToClass(rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted).ToList(), groupSelector, scoreSelector);
            var rejectedSet = MapSortedScoresToClass(rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Rejected).ToList(), groupSelector, scoreSelector);
            var qvalues = new double[rrs.Count];

            // Enumerate supplies (index, item) pairs, and each iteration writes only its own slot,
            // so no lock is needed.
            Parallel.ForEach(rrs.Enumerate(), GlobalPerformanceSettings.Default.PForOptions, t =>
            {
                var rr = t.Item2;
                var i = t.Item1;

                var cn = groupSelector(rr);
                List<double> accScores, rejAScores, rejBScores, accScoresLocal;
                if (rr.DecisionStatus == RunResultDecisionStatus.Accepted)
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = accSet[cn];
                }
                else
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = rejectedSet[cn];
                }

                // The slot holds reciprocals until the final step turns their sum into the
                // harmonic mean.
                qvalues[i] = 1.0 / DimerFDR.CalculateQ(rr, accScores.Count, rejAScores, rejBScores, scoreSelector);

                var index = SearchUtility.BinarySearch(accScores, scoreSelector(rr));
                var trueCount = index < 0 ? accScores.Count : accScores.Count - index;

                qvalues[i] += 1.0 / LinearFDR.CalculateLocalQ(rr, trueCount, accScoresLocal, scoreSelector);
                qvalues[i] = 2.0 / qvalues[i];
            });

            return qvalues;
        }

        /// <summary>
        /// Generic form of QValues: isValid chooses the pool instead of DecisionStatus, and
        /// ddSelector and tdSelector decide which scores count as both-decoy and target-decoy. A
        /// supplied po replaces the global parallel options.
        /// </summary>
        public double[] QValues<T>(BackgroundWorker bw, IList<T> rrs, Func<T, bool> isValid, Func<T, int> groupSelector, Func<T, double> scoreSelector, Func<T, bool> ddSelector, Func<T, bool> tdSelector, ParallelOptions po = null)
        {
            var accSet = MapSortedScoresToClass(rrs.Where(isValid).ToList(), groupSelector, scoreSelector, ddSelector, tdSelector);
            var rejectedSet = MapSortedScoresToClass(rrs.Where(rr => !isValid(rr)).ToList(), groupSelector, scoreSelector, ddSelector, tdSelector);
            var qvalues = new double[rrs.Count];

            Parallel.ForEach(rrs.Enumerate(), po ?? GlobalPerformanceSettings.Default.PForOptions, t =>
            {
                var rr = t.Item2;
                var i = t.Item1;

                var cn = groupSelector(rr);
                List<double> accScores, rejAScores, rejBScores, accScoresLocal;
                if (!isValid(rr))
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = rejectedSet[cn];
                }
                else
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = accSet[cn];
                }

                qvalues[i] = 1.0 / DimerFDR.CalculateQ(rr, accScores.Count, rejAScores, rejBScores, scoreSelector);

                var index = SearchUtility.BinarySearch(accScores, scoreSelector(rr));
                var trueCount = index < 0 ? accScores.Count : accScores.Count - index;

                qvalues[i] += 1.0 / LinearFDR.CalculateLocalQ(rr, trueCount, accScoresLocal, scoreSelector);
                qvalues[i] = 2.0 / qvalues[i];
            });

            return qvalues;
        }

        /// <summary>
        /// Local q-values over the whole list in one group, written back by each item's original
        /// position.
        /// </summary>
        public double[] LocalQValues<T>(BackgroundWorker bw, IList<T> rrs, Func<T, double> scoreSelector, Func<T, bool> dSelector, ParallelOptions po = null)
        {
            var qvalues = new double[rrs.Count];
            // ToDictionary throws on duplicate keys, so every item in rrs must be distinct.
            var idx = rrs.Select((x, i) => (x, i)).ToDictionary(t => t.x, t => t.i);

            Parallel.ForEach(LinearFDR.GetLocalQValues(rrs, dSelector, scoreSelector, po), po ?? GlobalPerformanceSettings.Default.PForOptions, t =>
            {
                // Item1 holds the q-value and Item2 the item it belongs to.
                qvalues[idx[t.Item2]] = t.Item1;
            });

            return qvalues;
        }

        /// <summary>
        /// Writes straight into rr.Q, so while the loop runs a result's Q briefly holds reciprocal
        /// sums rather than a q-value.
        /// </summary>
        public void AddQValues(BackgroundWorker bw, IList<RunResult> rrs, Func<RunResult, int> groupSelector, Func<RunResult, double> scoreSelector)
        {
            var accSet = MapSortedScoresToClass(rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted).ToList(), groupSelector, scoreSelector);
            var rejectedSet = MapSortedScoresToClass(rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Rejected).ToList(), groupSelector, scoreSelector);

            Parallel.ForEach(rrs, GlobalPerformanceSettings.Default.PForOptions, rr =>
            {
                var cn = groupSelector(rr);
                List<double> accScores, rejAScores, rejBScores, accScoresLocal;
                // Any status other than Accepted is looked up in the table built from Rejected
                // results.
                if (rr.DecisionStatus != RunResultDecisionStatus.Accepted)
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = rejectedSet[cn];
                }
                else
                {
                    (accScores, rejAScores, rejBScores, accScoresLocal) = accSet[cn];
                }

                rr.Q = 1.0 / DimerFDR.CalculateQ(rr, accScores.Count, rejAScores, rejBScores, scoreSelector);

                var index = SearchUtility.BinarySearch(accScores, scoreSelector(rr));
                var trueCount = index < 0 ? accScores.Count : accScores.Count - index;

                rr.Q += 1.0 / LinearFDR.CalculateLocalQ(rr, trueCount, accScoresLocal, scoreSelector);

                rr.Q = 2.0 / rr.Q;
            });
        }

        /// <summary>
        /// Site q-values use the dimer estimate alone on SiteScore, with valid and invalid sites
        /// counted in separate tables.
        /// </summary>
        public void AddQValues(BackgroundWorker bw, IList<CrossLinkSite> sites, Func<CrossLinkSite, int> groupSelector)
        {
            // A site counts as both-decoy when alpha and beta are both decoys and as target-decoy
            // when exactly one is; a missing beta counts as not a decoy, so a decoy alpha with no
            // beta is target-decoy.
            var scoreTuples = MapSortedScoresToClass(sites.Where(s => s.IsValid).ToList(), groupSelector, s => s.SiteScore,
                s => s.LinkedPeptide.AlphaPeptide.IsDecoy && (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false),
                s => s.LinkedPeptide.AlphaPeptide.IsDecoy != (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false)
                );

            var rejectedTuples = MapSortedScoresToClass(sites.Where(s => !s.IsValid).ToList(), groupSelector, s => s.SiteScore,
                s => s.LinkedPeptide.AlphaPeptide.IsDecoy && (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false),
                s => s.LinkedPeptide.AlphaPeptide.IsDecoy != (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false)
                );

            Parallel.ForEach(sites, GlobalPerformanceSettings.Default.PForOptions, s =>
            {
                // The lookup uses groupSelector, the same key the tables are built with.
                var cn = groupSelector(s);
                // Valid sites are looked up in the valid table and invalid sites in the rejected
                // one.
                var dict = s.IsValid ? scoreTuples : rejectedTuples;
                // adding this because unknown mainly PSM at TDP where those cls of PSM has lower rank and eventually
                // not exist in both
                if (!dict.ContainsKey(cn))
                {
                    s.Q = 1.0;
                    return;
                }

                var t = dict[cn];
                var accScores = t.Item1;
                var rejAScores = t.Item2;
                var rejBScores = t.Item3;

                s.Q = DimerFDR.CalculateQ(s, accScores.Count, rejAScores, rejBScores, r => r.SiteScore);
            });
        }

        /// <summary>
        /// Groups items by key and sorts each group's scores into accepted, both-decoy and
        /// target-decoy lists. The fourth element pools both decoy lists in ascending order for the
        /// local q-value.
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>, List<double>)> MapSortedScoresToClass<T>(
           List<T> sites,
           Func<T, int> groupSelector,
           Func<T, double> scoreSelector,
           Func<T, bool> ddSelector,
           Func<T, bool> tdSelector
        )
        {
            var siteDict = sites.ParallelGroupByToDictionary(s => groupSelector(s));
            var result = new Dictionary<int, (List<double>, List<double>, List<double>, List<double>)>();

            Parallel.ForEach(siteDict, GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, scoreSelector, ddSelector, tdSelector);

                // Dictionary is not safe for concurrent Add, so the groups processed in parallel
                // take turns here.
                lock (result)
                {
                    result.Add(g.Key, (accScores, rejAScores, rejBScores, rejBScores.Concat(rejAScores).OrderBy(s => s).ToList()));
                }
            });

            return result;
        }

        /// <summary>
        /// Three-list form ranked by Score, without the pooled fourth list.
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>)> MapSortedScoresToClass(
            IList<RunResult> rrs,
            Func<RunResult, int> groupSelector
        )
        {
            var rrDict = rrs.ParallelGroupByToDictionary(groupSelector);
            var result = new Dictionary<int, (List<double>, List<double>, List<double>)>();

            Parallel.ForEach(rrDict, GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, rr => rr.Score);

                lock (result)
                {
                    result.Add(g.Key, (accScores, rejAScores, rejBScores));
                }
            });

            return result;
        }

        /// <summary>
        /// Same as the generic form, but the decoy lists come from the run results' IsDD and IsTD
        /// flags.
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>, List<double>)> MapSortedScoresToClass(
            IList<RunResult> rrs,
            Func<RunResult, int> groupSelector,
            Func<RunResult, double> scoreSelector
        )
        {
            var rrDict = rrs.ParallelGroupByToDictionary(groupSelector);
            var result = new Dictionary<int, (List<double>, List<double>, List<double>, List<double>)>();

            Parallel.ForEach(rrDict, GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, scoreSelector);

                lock (result)
                {
                    result.Add(g.Key, (accScores, rejAScores, rejBScores, rejBScores.Concat(rejAScores).OrderBy(s => s).ToList()));
                }
            });

            return result;
        }

        /// <summary>
        /// Groups are ranked by AggregateScore; class numbers below 5 get a single decoy list and
        /// an empty second one.
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>, List<double>)> MapSortedScoresToClass(IList<RunResultGroup> rrs,
            Func<RunResultGroup, int> groupSelector
        )
        {
            var rrDict = rrs.ParallelGroupByToDictionary(groupSelector);
            var result = new Dictionary<int, (List<double>, List<double>, List<double>, List<double>)>();

            Parallel.ForEach(rrDict, GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, rr => rr.AggregateScore);

                lock (result)
                {
                    // The concatenation order differs from the other overloads, but the sort makes
                    // the pooled list identical.
                    result.Add(g.Key, (accScores, rejAScores, rejBScores, rejAScores.Concat(rejBScores).OrderBy(s => s).ToList()));
                }
            });

            return result;
        }

        /// <summary>
        /// Groups are keyed by GetClassNumber of each representative result.
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>)> MapSortedScoresToClass(IList<RunResultGroup> rrs)
        {
            var rrDict = rrs.ParallelGroupByToDictionary(GetClassNumber);
            var result = new Dictionary<int, (List<double>, List<double>, List<double>)>();

            Parallel.ForEach(rrDict, GlobalPerformanceSettings.Default.PForOptions, g =>
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, rr => rr.AggregateScore);

                lock (result)
                {
                    result.Add(g.Key, (accScores, rejAScores, rejBScores));
                }
            });

            return result;
        }

        /// <summary>
        /// Group RunResults by class and sort their scores, filtering by Decoy or not.
        /// Map the sorted score lists to Class in the dictionary
        /// </summary>
        public static Dictionary<int, (List<double>, List<double>, List<double>)> MapSortedScores(IList<RunResult> rrs)
        {
            // Runs the per-class sorting sequentially, with no lock needed on the result.
            var rrDict = rrs.ParallelGroupByToDictionary(rr => GetClassNumber(rr));
            var result = new Dictionary<int, (List<double>, List<double>, List<double>)>();

            foreach (var g in rrDict)
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, rr => rr.Score);

                result.Add(g.Key, (accScores, rejAScores, rejBScores));
            }

            return result;
        }

        /// <summary>
        /// Group RunResults by class and sort the lower of their alpha and beta scores, filtering by Decoy or not.
        /// Map the sorted score lists to Class in the dictionary
        /// </summary>
        public Dictionary<int, (List<double>, List<double>, List<double>)> MapSortedMinScoresToClass(IList<RunResult> rrs)
        {
            // Each match is ranked by its weaker half: alpha 3.2 and beta 1.5 rank at 1.5.
            var rrDict = rrs.ParallelGroupByToDictionary(rr => GetClassNumber(rr));
            var result = new Dictionary<int, (List<double>, List<double>, List<double>)>();

            foreach (var g in rrDict)
            {
                var (accScores, rejAScores, rejBScores) = ScoreSortMonomersAdapter(g.Key, g.Value, rr => Math.Min(rr.AlphaLogScore, rr.BetaLogScore));

                result.Add(g.Key, (accScores, rejAScores, rejBScores));
            }

            return result;
        }

        /// <summary>
        /// Both decoy lists come from the caller's selectors, whatever the key.
        /// </summary>
        private static (List<double>, List<double>, List<double>) ScoreSortMonomersAdapter<T>(int key, List<T> rrs, Func<T, double> scoreSelector, Func<T, bool> ddSelector, Func<T, bool> tdSelector)
        {
            return DimerFDR.ScoreSort(rrs, scoreSelector, s => ddSelector(s), s => tdSelector(s));
        }

        private static (List<double>, List<double>, List<double>) ScoreSortMonomersAdapter(int key, List<RunResultGroup> rrs, Func<RunResultGroup, double> scoreSelector)
        {
            // Keys 0 to 4 (Global, free, mono-, loop- and intra-protein) count decoys with a
            // single flag; only 5 and 6 split both-decoy from target-decoy.
            if (key < 5)
            {
                var (accScores, rejAScores) = LinearFDR.ScoreSort(rrs, scoreSelector, rr => rr.RepresentativeRunResult.Decoy);
                // The empty third list keeps the tuple shape shared with the dimer branch.
                return (accScores, rejAScores, new List<double>());
            }

            return DimerFDR.ScoreSort(rrs, scoreSelector, rr => FullDecoySelector(rr.RepresentativeRunResult), rr => HybridDecoySelector(rr.RepresentativeRunResult));
        }

        private static (List<double>, List<double>, List<double>) ScoreSortMonomersAdapter(int key, List<RunResult> rrs, Func<RunResult, double> scoreSelector)
        {
            // Run results always get the two-list dimer split, whatever the class key.
            return DimerFDR.ScoreSort(rrs, scoreSelector, rr => FullDecoySelector(rr), rr => HybridDecoySelector(rr));
        }

        public static bool FullDecoySelector(RunResult rr)
        {
            return rr.IsDD;
        }

        public static bool HybridDecoySelector(RunResult rr)
        {
            return rr.IsTD;
        }

        public override IList<RunResult> Reduce(BackgroundWorker bw, IList<RunResult> runResults)
        {
            //If runResults has no decoys, skip calculation and return original set.
            if (!runResults.Any(rr => rr.Decoy)) return runResults;

            var retVal = new List<RunResult>();

            // A non-List input is copied, but the copy holds the same run result objects, so the Q
            // values are set on the caller's items.
            AddQValues(bw, runResults as List<RunResult> ?? runResults.ToList());

            // Results are only ever moved to Rejected here, never re-accepted, and a Q equal to
            // the rate is rejected.
            Parallel.For(0, runResults.Count, GlobalPerformanceSettings.Default.PForOptions, i =>
            {
                //This line will reject any run result if the RECALCULATED q-value is above the FDR threshold.
                if (runResults[i].Q >= FalseDiscoveryRate)
                {
                    runResults[i].Notes += "R: FDR\n";
                    runResults[i].DecisionStatus = RunResultDecisionStatus.Rejected;
                }
            });

            // The returned list is new but holds the same objects as runResults.
            retVal.AddRange(runResults);

            return retVal;
        }

        public IList<RunResult> Reduce(BackgroundWorker bw, IList<RunResult> runResults, bool multiAvg)
        {
            // The first pass sets FDRClass and may reject results; the grouped pass below then
            // splits its pools by those updated statuses.
            if (multiAvg)
            {
                Reduce(bw, runResults);
            }

            //If runResults has no decoys, skip calculation and return original set.
            if (!runResults.Any(rr => rr.Decoy)) return runResults;

            var retVal = new List<RunResult>();

            // Results are grouped by their stored FDRClass, which is filled by GetClassNumber only
            // during the first pass.
            AddQValues(bw, runResults as List<RunResult> ?? runResults.ToList(), x => x.FDRClass);

            Parallel.ForEach(runResults, GlobalPerformanceSettings.Default.PForOptions, rr =>
            {
                //This line will reject any run result if the RECALCULATED q-value is above the FDR threshold.
                if (rr.Q >= FalseDiscoveryRate)
                {
                    rr.Notes += "R: FDR\n";
                    rr.DecisionStatus = RunResultDecisionStatus.Rejected;
                }
            });

            retVal.AddRange(runResults);

            return retVal;
        }

        /// <summary>
        /// Stores each result's class in FDRClass, but the q-values themselves treat every result
        /// as one group, key 0, ranked by the caller's score.
        /// </summary>
        public double[] GetQValuesWithMultiGroupedAvg(BackgroundWorker bw, List<RunResult> rrs, Func<RunResult, double> scoreSelector)
        {
            foreach (var rr in rrs)
            {
                rr.FDRClass = GetClassNumber(rr);
            }

            var qs = QValues(bw, rrs, rr => 0, rr => scoreSelector(rr));

            return qs;
        }

        public override void AddQValues(BackgroundWorker bw, IList<RunResult> rrs)
        {
            foreach (var rr in rrs)
            {
                rr.FDRClass = GetClassNumber(rr);
            }

            // One pooled group ranked by Score. A decoy cross-link with a beta peptide, not
            // homotypic, and with equal alpha and beta decoy flags is both-decoy. Any other decoy,
            // including mono-links and homotypic links, is target-decoy.
            var qvs =
                QValues(bw, rrs, rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted, rr => 0, rr => rr.Score,
                    rr => rr.Decoy && (rr.LinkedPeptide.BetaPeptide != null) && !rr.LinkedPeptide.IsHomotypicInterLink && (rr.LinkedPeptide.BetaPeptide.IsDecoy == rr.LinkedPeptide.AlphaPeptide.IsDecoy),
                    rr => rr.Decoy && ((rr.LinkedPeptide.BetaPeptide == null) || rr.LinkedPeptide.IsHomotypicInterLink || (rr.LinkedPeptide.BetaPeptide.IsDecoy != rr.LinkedPeptide.AlphaPeptide.IsDecoy)));

            Parallel.For(0, rrs.Count, GlobalPerformanceSettings.Default.PForOptions, i =>
            {
                // Each result's Q is written under a lock on that result, with values taken from
                // the array by position.
                lock (rrs[i])
                {
                    rrs[i].Q = qvs[i];
                }
            });
            return;
        }

        public void AddQValuesWithMultiGroupedAvg(BackgroundWorker bw, List<CrossLinkSite> sites)
        {
            //Add 0.0001 to each QValue because some of QValues maybe zero

            var fq = new Func<CrossLinkSite, bool>(s => s.IsValid);
            var dd = new Func<CrossLinkSite, bool>(s => s.LinkedPeptide.AlphaPeptide.IsDecoy && (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false));
            var td = new Func<CrossLinkSite, bool>(s => s.LinkedPeptide.AlphaPeptide.IsDecoy != (s.LinkedPeptide.BetaPeptide?.IsDecoy ?? false));

            var score1 = new Func<CrossLinkSite, double>(s => s.SiteScore);
            // The second score raises valid sites by their internal share, e.g. 10 with share 0.2
            // gives 12, and scales invalid sites down to 10 × 0.2 = 2.
            var score2 = new Func<CrossLinkSite, double>(s => s.IsValid ? s.SiteScore * (1.0 + s.InternalShare) : s.SiteScore * s.InternalShare);

            // Six runs that cross three groupings (first residue code, one pool, precursor charge)
            // with the two scores, all sharing the same validity and decoy rules.
            var qvSets = new[]
            {
                QValues(bw, sites, fq, s => s.CodifyResidues().Item1, score1, dd, td).Add(0.0001),
                QValues(bw, sites, fq, s => s.CodifyResidues().Item1, score2, dd, td).Add(0.0001),
                QValues(bw, sites, fq, s => 0, score1, dd, td).Add(0.0001),
                QValues(bw, sites, fq, s => 0, score2, dd, td).Add(0.0001),
                QValues(bw, sites, fq, s => s.LinkedPeptide.Charge, score1, dd, td).Add(0.0001),
                QValues(bw, sites, fq, s => s.LinkedPeptide.Charge, score2, dd, td).Add(0.0001)
            };

            // Transposing gives one row per site holding that site's six q-values.
            var Q = qvSets.Transpose();
            // Each site gets the harmonic mean of its six values, clamped to between 0.0001 and 1:
            // three values of 0.01 and three of 0.04 give 300 + 75 = 375, and 6 / 375 = 0.016.
            Parallel.For(0, Q.Length, GlobalPerformanceSettings.Default.PForOptions, i => sites[i].Q = Math.Max(Math.Min(Q[i].Length / Q[i].Sum(q => 1.0 / q), 1.0), 0.0001));
        }

    }
}
