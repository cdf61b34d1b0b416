/*
 * Rolls cross-link spectrum matches up into coarser result levels: peptide pairs, residue pairs,
 * per-site entries, proteins and protein–protein interactions. Each level gets scores, q-values
 * and validity flags. Learn runs one pass from the bottom up, and after each grouping it applies
 * category score correction and rescaling, so each later level is built from adjusted scores.
 * Integrate, IntegrateIntermediate, Aggregate and RecursivelyAggregate combine aggregators that
 * are already built: they merge entries with equal keys, renormalise scores across categories,
 * apply a standard-deviation cutoff and recompute q-values. The public lists are the state these
 * steps read and fill, and the BackgroundWorker and CrimpFDR go with every aggregator derived from
 * them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Utility
{
    public class FinalAggregator
    {
        /// <summary>
        /// Treats two residue pairs as equal when they join the same two sites, in either
        /// orientation. The hash XORs the two site labels, and XOR does not depend on order, so
        /// swapped pairs land in the same bucket. A missing second protein is compared as id -1.
        /// </summary>
        public static readonly GenericIEqualityComparer<UniqueResiduePair> URPEqualityComparer = new GenericIEqualityComparer<UniqueResiduePair>(x => x.FirstSiteLabel.GetHashCode() ^ x.SecondSiteLabel.GetHashCode() ^ 7, delegate (UniqueResiduePair x, UniqueResiduePair y)
{
    var xa = x.FirstSiteProtein.Id;
    var ya = y.FirstSiteProtein.Id;
    var xb = x.SecondSiteProtein?.Id ?? -1;
    var yb = y.SecondSiteProtein?.Id ?? -1;
    // All four protein ids match, so this is a pair within one protein. The absolute positions may
    // then match directly or crossed.
    if (xa == xb && ya == yb && ya == xa)
        return (x.FirstSiteAbsolute == y.FirstSiteAbsolute && x.SecondSiteAbsolute == y.SecondSiteAbsolute) || (x.SecondSiteAbsolute == y.FirstSiteAbsolute && x.FirstSiteAbsolute == y.SecondSiteAbsolute);
    // Different proteins in the same orientation: proteins and positions must both line up.
    if (xa == ya && xb == yb && x.FirstSiteAbsolute == y.FirstSiteAbsolute && x.SecondSiteAbsolute == y.SecondSiteAbsolute) return true;
    // Different proteins listed the other way round: y's first site must be x's second site, and
    // y's second site must be x's first.
    if (xa == yb && xb == ya && x.FirstSiteAbsolute == y.SecondSiteAbsolute && x.SecondSiteAbsolute == y.FirstSiteAbsolute) return true;
    return false;
});
        /// <summary>
        /// Only passed on to the FDR reducer, and to aggregators built from this one.
        /// </summary>
        private readonly BackgroundWorker _bw;
        /// <summary>
        /// Supplies the false discovery rate threshold and the grouped q-value step for cross-link
        /// sites.
        /// </summary>
        private readonly CrimpFDR _fdrReducer;

        /// <summary>
        /// Every list starts empty, so the AddRange calls in Learn, Integrate and Concatenate can
        /// fill a fresh instance directly.
        /// </summary>
        public FinalAggregator(BackgroundWorker bw, CrimpFDR fdrReducer)
        {
            _bw = bw;
            _fdrReducer = fdrReducer;
            SpectrumMatches = new List<RunResult>();
            PeptidePairs = new List<RunResultGroup>();
            Proteins = new List<UniqueProtein>();
            PeptideResiduePairs = new List<CrossLinkSite>();
            ResiduePairs = new List<UniqueResiduePair>();
            ProteinProteinInteractions = new List<PPI>();
            HeteroProteinInteractions = new List<PPI>();
            HomoProteinInteractions = new List<PPI>();
        }

        public List<RunResult> SpectrumMatches { get; protected set; }

        public List<RunResultGroup> PeptidePairs { get; protected set; }

        public List<UniqueProtein> Proteins { get; protected set; }

        public List<UniqueResiduePair> ResiduePairs { get; protected set; }

        public List<CrossLinkSite> PeptideResiduePairs { get; protected set; }

        public List<PPI> ProteinProteinInteractions { get; protected set; }

        public List<PPI> HeteroProteinInteractions { get; protected set; }

        public List<PPI> HomoProteinInteractions { get; protected set; }

        /// <summary>
        /// The order matters. Site q-values come first, then peptide pairs, then residue pairs
        /// built from those pairs. Proteins need both pair levels, and interactions need the
        /// protein map. Returns this so a new instance can be built and learned in one expression.
        /// </summary>
        public FinalAggregator Learn(List<RunResult> rrs)
        {
            // Keeps a reference to the caller's list rather than a copy, so later changes to that
            // list show up here.
            SpectrumMatches = rrs;
            // Sites from two-peptide matches get q-values separately from single-peptide matches.
            // Free peptides are left out of both passes.
            var reducedTDArray = rrs.Where(rr => rr.LinkedPeptide.BetaPeptide != null).SelectMany(rr => rr.CrossLinkSites).ToList();
            _fdrReducer.AddQValuesWithMultiGroupedAvg(_bw, reducedTDArray);

            reducedTDArray = rrs.Where(rr => rr.LinkedPeptide.BetaPeptide == null && rr.LinkedPeptide.Type != CrossLinkType.Free).SelectMany(rr => rr.CrossLinkSites).ToList();
            _fdrReducer.AddQValuesWithMultiGroupedAvg(_bw, reducedTDArray);


            var peptidePairs = AggregateUPPs();
            PeptidePairs.AddRange(peptidePairs);
            AddQValues(PeptidePairs);

            // Only peptide pairs with a second peptide can give residue pairs. A firstID of 1
            // means the first pair is given ID 2, because Interlocked.Increment returns the value
            // after it adds one.
            ResiduePairs = AggregateURPs(PeptidePairs.Where(pp => pp.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null).ToList(), 1);
            AddQValues(ResiduePairs);

            // One per-site entry is made for each residue pair and each group that supports it.
            // The score is the mean of the residue pair score and the group score. Q is their
            // harmonic mean, for example 0.01 and 0.04 give 2/(100+25)=0.016, and a Q of 0 on
            // either side gives 0.
            PeptideResiduePairs.AddRange(ResiduePairs.SelectMany(urp => urp.Support.Select(t => new CrossLinkSite(t.RunResultGroup.RepresentativeRunResult.LinkedPeptide, t.Site.Site.FirstSite, t.Site.Site.SecondSite)
            {
                SiteScore = (urp.Score + t.RunResultGroup.AggregateScore) / 2.0,
                Q = 2.0 / ((1.0 / urp.Q) + (1.0 / t.RunResultGroup.Q)),
                IsValid = urp.IsValid,
                BestRT = t.RunResultGroup.RepresentativeRunResult.BestFragmentRT,
                RunIdentifier = t.Site.RunResult.Run.Source.Identifier,
                RunGroup = t.RunResultGroup.RunGroup,
                StateGroup = t.RunResultGroup.StateGroup
            })));

            AddQValues(PeptideResiduePairs);
            var proteinsResidueMap = SelectProteins(ResiduePairs);
            var proteinsPeptidesMap = SelectProteins(PeptidePairs);

            // Proteins derived from peptide pairs form category 0 and those from residue pairs
            // form category 1. Invalid proteins and decoy proteins count as the error population
            // when scores are corrected for each category.
            CategoricalScoreCorrector.CorrectCategorySpecificError(proteinsPeptidesMap.ToDictionary(x => x, x => 0)
                .Concat(proteinsResidueMap.ToDictionary(x => x, x => 1)).ToList(), k => k.Value,
                c => !c.Key.IsValid || c.Key.Protein.IsDecoy, c => c.Key.Score, (c, s) => c.Key.Score = s);

            CSMCLAMRegression.Scale(proteinsPeptidesMap.Concat(proteinsResidueMap).ToList(), x => x.Score, (x, s) => x.Score = s);

            // A protein found at both levels is merged into one UniqueProtein per Key, and then
            // the merged scores are rescaled.
            Proteins = proteinsResidueMap.Concat(proteinsPeptidesMap)
                .ParallelGroupByReduce(x => x.Key, v => new UniqueProtein(v)).ToList();

            CSMCLAMRegression.Scale(Proteins, x => x.Score, (x, s) => x.Score = s);
            AddQValues(Proteins);

            // AggregatePPIs looks up proteins in this map by name. ToDictionary throws if two
            // proteins share a Key.
            var pmap = Proteins.ToDictionary(p => p.Key, p => p);
            

            var aggP = AggregatePPIs(pmap, ResiduePairs);
            var aggUpp = AggregatePPIs(pmap, PeptidePairs);

            // Categories are assigned the same way as for proteins: 0 for interactions from
            // peptide pairs, 1 for those from residue pairs.
            CategoricalScoreCorrector.CorrectCategorySpecificError(aggUpp.Item3.ToDictionary(x => x, x => 0)
                .Concat(aggP.Item3.ToDictionary(x => x, x => 1)).ToList(), k => k.Value,
                c => !c.Key.IsValid || c.Key.Decoy, c => c.Key.Score, (c, s) => c.Key.Score = s);

            CSMCLAMRegression.Scale(aggUpp.Item3.Concat(aggP.Item3).ToList(), x => x.Score, (x, s) => x.Score = s);

            ProteinProteinInteractions = aggUpp.Item3.Concat(aggP.Item3).ParallelGroupByReduce(x => x.Key, v => new PPI(v)).ToList();
            // The split is on IsObligate, and each half gets its own q-values below.
            HeteroProteinInteractions = ProteinProteinInteractions.Where(x => !x.IsObligate).ToList();
            HomoProteinInteractions = ProteinProteinInteractions.Where(x => x.IsObligate).ToList();

            AddQValues(HeteroProteinInteractions);AddQValues(HomoProteinInteractions);

            // Pools all interactions once more. A threshold of 1.0 and classify set to false mean
            // only Q changes, to the geometric mean of the half-specific Q and the pooled Q.
            // IsValid is left as it is.
            UpdateQValues(ProteinProteinInteractions, 1.0, false);

            return this;
        }
        /// <summary>
        /// Groups the spectrum matches of SpectrumMatches by unique peptide pair key. UPPTransform
        /// builds each group, then scores are rescaled and corrected per FDRClass, with
        /// single-peptide pairs placed in their own category 0.
        /// </summary>
        private List<RunResultGroup> AggregateUPPs()
        {
            var peptidePairs = new List<RunResultGroup>();
            peptidePairs.AddRange(SpectrumMatches.ParallelGroupByReduce(x => x.LinkedPeptide.UniquePeptidePairKey(), UPPTransform));

            CSMCLAMRegression.Scale(peptidePairs, x => x.AggregateScore, (x, s) => x.AggregateScore = s);
            NormalizeGroupErrors(peptidePairs, c => c.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? 0 : c.RepresentativeRunResult.FDRClass);
            return peptidePairs;
        }
        /// <summary>
        /// The site score ranks the sites and the linked peptide's decoy flag marks the errors.
        /// Each Q is clamped to [0.0001, 1], so a raw 0 is stored as 0.0001 and a raw 1.3 as 1. The
        /// validity test uses the raw value, and validity can only be cleared here, never set.
        /// </summary>
        public void AddQValues(List<CrossLinkSite> urps)
        {
            
            Parallel.ForEach(urps.GetLocalQValues(x => x.LinkedPeptide.IsDecoy, y => y.SiteScore, GlobalPerformanceSettings.Default.PForOptions), GlobalPerformanceSettings.Default.PForOptions, t =>
            {
                t.Item2.Q = Math.Max(Math.Min(t.Item1, 1), 0.0001);
                if (t.Item2.IsValid && t.Item1 >= _fdrReducer.FalseDiscoveryRate)
                    t.Item2.IsValid = false;
            });
        }
        /// <summary>
        /// Returns the input unchanged when there are fewer than 50 items, or fewer than 25 decoy
        /// or invalid ones, because that is too few to estimate the cutoff. The setter ANDs in the
        /// verdict, so the cutoff can only clear IsValid. The returned list is the rescaled
        /// promising subset, or the full input when nothing qualifies.
        /// </summary>
        public static List<T> ApplyCutoff<T>(List<T> runResults, double keepSD = -1.98, double acceptSD = 1.0, ParallelOptions po = null) where T : IAggregateMatch
        {
            if (runResults.Count < 50 || runResults.Count(p => p.Decoy || !p.IsValid) < 25) return runResults;
            var promising = CategoricalScoreCorrector.ApplyCERCutoff(runResults, p => p.Decoy || !p.IsValid, p => p.Score, (p, b) => p.IsValid &= b, po, keepSD, acceptSD);
            if (!promising.Any()) return runResults;
            CSMCLAMRegression.Scale(promising, upp => upp.Score, (upp, s) => upp.Score = s);
            return promising;
        }
        /// <summary>
        /// A protein collects the pairs that have it as alpha. It also collects pairs that have it
        /// as beta, but only when the beta protein differs from the alpha one, so a pair is never
        /// counted twice for the same protein.
        /// </summary>
        public List<UniqueProtein> SelectProteins(List<RunResultGroup> upps)
        {
            var alphaMap = new ConcurrentDictionary<string, List<RunResultGroup>>();
            var betaMap = new ConcurrentDictionary<string, List<RunResultGroup>>();
            
            Parallel.ForEach(upps, GlobalPerformanceSettings.Default.PForOptions, u =>
            {
                var aname = u.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein.Name;
                var al = alphaMap.GetOrAdd(aname, _ => new List<RunResultGroup>());
                lock (al) al.Add(u);
                if (u.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null) return;
                var bname = u.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein.Name;
                if (string.CompareOrdinal(aname, bname) == 0) return;
                var bl = betaMap.GetOrAdd(bname, _ => new List<RunResultGroup>());
                lock (bl) bl.Add(u);
            });

            // Alpha and beta entries for the same protein name are merged here, so a protein seen
            // in both roles becomes one UniqueProtein.
            var proteins = 
                    alphaMap.Select(kvp => (kvp, kvp.Value.First().RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein))
                            .Concat(betaMap.Select(kvp => (kvp, kvp.Value.First().RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein)))
                            .ParallelGroupByReduce(t => t.kvp.Key, tpls =>
                            {
                                // The protein is valid when any pair that touches it is valid.
                                // Support keeps only distinct groups that are not inter-protein or
                                // are homotypic inter-links, so a heteromeric link adds nothing to
                                // a protein's score.
                                var protein = new UniqueProtein(tpls.First().Item2)
                                {
                                    IsValid = tpls.Any(k => k.kvp.Value.Any(v => v.IsValid)),
                                    UniquePeptidePairSupport = tpls.SelectMany(t => t.kvp.Value)
                                        .Distinct().Where(x => !x.RepresentativeRunResult.InterProteinStatus || x.RepresentativeRunResult.LinkedPeptide.IsHomotypicInterLink).ToList()
                                };
                                if (protein.UniquePeptidePairSupport.Any())
                                {
                                    // Score = (sum + max)/(count + 2). Support scores 3 and 1 give
                                    // (4+3)/4 = 1.75, and a single support s gives 2s/3.
                                    protein.Score = protein.UniquePeptidePairSupport.Sum(x => x.Score) + protein.UniquePeptidePairSupport.Max(x => x.Score);
                                    protein.Score /= protein.UniquePeptidePairSupport.Count + 2;
                                    // Takes the run of the best-scoring support and strips the
                                    // "_i" tag that IntegrateIntermediate appends.
                                    protein.RunIdentifier = protein.UniquePeptidePairSupport.OrderByDescending(x => x.Score).First().RunIdentifier.Replace("_i", "");
                                }
                                else
                                {
                                    // With no support the score stays at whatever the
                                    // UniqueProtein constructor set, and the run groups joined
                                    // below come out as empty strings.
                                    protein.RunIdentifier = "N/A";
                                }
                                protein.RunGroup = string.Join(",", protein.UniquePeptidePairSupport.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
                                protein.StateGroup = string.Join(",", protein.UniquePeptidePairSupport.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
                                return protein;
                            }).ToList();

            CSMCLAMRegression.Scale(proteins, x => x.Score, (x, s) => x.Score = s);
            return proteins;
        }
        /// <summary>
        /// Same protein build as the peptide pair overload, but support is gathered from the groups
        /// behind each residue pair's Support entries. Score is also reset to 0 before any support
        /// is counted.
        /// </summary>
        public List<UniqueProtein> SelectProteins(List<UniqueResiduePair> upps)
        {
            var alphaMap = new ConcurrentDictionary<string, List<UniqueResiduePair>>();
            var betaMap = new ConcurrentDictionary<string, List<UniqueResiduePair>>();
            

            Parallel.ForEach(upps, GlobalPerformanceSettings.Default.PForOptions, u =>
            {
                var aname = u.FirstSiteProtein.Name;
                var al = alphaMap.GetOrAdd(aname, _ => new List<UniqueResiduePair>());
                lock (al) al.Add(u);
                if (u.SecondSiteProtein == null) return;
                var bname = u.SecondSiteProtein.Name;
                if (string.CompareOrdinal(aname, bname) == 0) return;
                var bl = betaMap.GetOrAdd(bname, _ => new List<UniqueResiduePair>());
                lock (bl) bl.Add(u);
            });
            var proteins = new List<UniqueProtein>();
                       proteins.AddRange(
                            alphaMap.Select(kvp => (kvp, kvp.Value.First().FirstSiteProtein))
                            .Concat(betaMap.Select(kvp => (kvp, kvp.Value.First().SecondSiteProtein)))
                            .ParallelGroupByReduce(t => t.kvp.Key, tpls =>
                            {
                                var protein = new UniqueProtein(tpls.First().Item2)
                                {
                                    IsValid = tpls.Any(k => k.kvp.Value.Any(v => v.IsValid)),
                                    Score = 0,
                                    UniquePeptidePairSupport = tpls.SelectMany(t => t.kvp.Value.SelectMany(x => x.Support.Select(z => z.RunResultGroup)))
                                        .Distinct().Where(x => !x.RepresentativeRunResult.InterProteinStatus || x.RepresentativeRunResult.LinkedPeptide.IsHomotypicInterLink).ToList()
                                };
                                if (protein.UniquePeptidePairSupport.Any())
                                {
                                    protein.Score = protein.UniquePeptidePairSupport.Sum(x => x.Score) + protein.UniquePeptidePairSupport.Max(x => x.Score);
                                    protein.Score /= protein.UniquePeptidePairSupport.Count + 2;
                                    protein.RunIdentifier = protein.UniquePeptidePairSupport.OrderByDescending(x => x.Score).First().RunIdentifier.Replace("_i", "");
                                }
                                else
                                {
                                    protein.RunIdentifier = "N/A";
                                }
                                protein.RunGroup = string.Join(",", protein.UniquePeptidePairSupport.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
                                protein.StateGroup = string.Join(",", protein.UniquePeptidePairSupport.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
                                return protein;
                            })
                        );

            

            CSMCLAMRegression.Scale(proteins, x => x.Score, (x, s) => x.Score = s);

            return proteins;
        }
        /// <summary>
        /// Only inter-protein pairs count. Each is filed under a protein-pair key with the
        /// ordinally larger name first, so P1–P2 and P2–P1 both map to "P2_P1".
        /// </summary>
        public (List<PPI>,List<PPI>,List<PPI>) AggregatePPIs(Dictionary<string, UniqueProtein> pmap, List<RunResultGroup> upps)
        {
            var uppMap = new ConcurrentDictionary<string, List<RunResultGroup>>();
            Parallel.ForEach(
                upps.Where(rr => rr.RepresentativeRunResult.InterProteinStatus), 
                GlobalPerformanceSettings.Default.PForOptions, upp =>
            {
                var ap = upp.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein;
                var bp = upp.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein;
                
                var key = string.CompareOrdinal(bp.Name, ap.Name) > 0 ? bp.Name + "_" + ap.Name : ap.Name + "_" + bp.Name;
                var list = uppMap.GetOrAdd(key, _ => new List<RunResultGroup>());
                lock (list) list.Add(upp);
            });
            var heteroStep = new List<PPI>(); var homoStep = new List<PPI>();
            Parallel.ForEach(uppMap, GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var rr = kvp.Value.First().RepresentativeRunResult;
                var aprot = rr.LinkedPeptide.AlphaPeptide.Protein.Name;
                var bprot = rr.LinkedPeptide.BetaPeptide.Protein.Name;
                
                // A and B follow the first group in the bucket. Score uses the (sum + max)/(count
                // + 2) rule on AggregateScore. XICArea adds up only valid groups, and the
                // interaction is valid if any group was accepted.
                var ppi = new PPI
                {
                    A = pmap[aprot],
                    B = pmap[bprot],
                    IsValid = kvp.Value.Any(x => x.DecisionStatus == RunResultDecisionStatus.Accepted),
                    Notes = "",
                    Q = 0,
                    Score = (kvp.Value.Sum(x => x.AggregateScore) + kvp.Value.Max(x => x.AggregateScore)) / (kvp.Value.Count + 2),
                    XICArea = kvp.Value.Where(x => x.IsValid).Sum(x => x.XICArea),
                    RunIdentifier = kvp.Value.OrderByDescending(x => x.Score).First().RunIdentifier,
                    RunGroup = string.Join("_", kvp.Value.Select(x => x.RunGroup).Distinct().OrderBy(x => x)),
                    StateGroup = string.Join("_", kvp.Value.Select(x => x.StateGroup).Distinct().OrderBy(x => x))
                };
                
                // Equal protein names make a homo interaction, otherwise it is hetero.
                if (aprot == bprot) 
                    lock (homoStep) homoStep.Add(ppi);
                else
                    lock (heteroStep) heteroStep.Add(ppi);
            });
            // Correction and scaling run on the combined list, so both halves change together. The
            // returned tuple holds the hetero list, the homo list and this combined list.
            var ppiStatistic = heteroStep.Concat(homoStep).ToList();
            NormalizeGroupErrors(ppiStatistic, x => x.CorrectionKey);

            CSMCLAMRegression.Scale(ppiStatistic, x => x.Score, (x, s) => x.Score = s);

            return (heteroStep, homoStep, ppiStatistic);
        }
        /// <summary>
        /// Residue pairs flagged as inter-protein are grouped by their own Key. Each group then
        /// becomes an interaction whose proteins come from its first member.
        /// </summary>
        public (List<PPI>, List<PPI>, List<PPI>) AggregatePPIs(Dictionary<string, UniqueProtein> pmap, List<UniqueResiduePair> urps)
        {
            var urpMap = new ConcurrentDictionary<string, List<UniqueResiduePair>>();
            Parallel.ForEach(
                urps.Where(urp => urp.InterProteinStatus),

                GlobalPerformanceSettings.Default.PForOptions, urp =>
                {
                    var key = urp.Key;
                    var list = urpMap.GetOrAdd(key, _ => new List<UniqueResiduePair>());
                    lock (list) list.Add(urp);
                });
            var heteroStep = new List<PPI>(); var homoStep = new List<PPI>();
            Parallel.ForEach(urpMap, GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                var urp = kvp.Value.First();
                var aprot = urp.FirstSiteProtein.Name;
                var bprot = urp.SecondSiteProtein.Name;

                var ppi = new PPI
                {
                    A = pmap[aprot],
                    B = pmap[bprot],
                    IsValid = kvp.Value.Any(x => x.IsValid),
                    Notes = "",
                    Q = 0,
                    Score = (kvp.Value.Sum(x => x.Score) + kvp.Value.Max(x => x.Score)) / (kvp.Value.Count + 2),
                    RunIdentifier = kvp.Value.OrderByDescending(x => x.Score).First().RunIdentifier,
                    RunGroup = string.Join("_", kvp.Value.Select(x => x.RunGroup).Distinct().OrderBy(x => x)),
                    StateGroup = string.Join("_", kvp.Value.Select(x => x.StateGroup).Distinct().OrderBy(x => x)),
                    XICArea = kvp.Value.Where(x => x.IsValid).Sum(x => x.XICArea)
                };
                if (aprot == bprot)
                    lock (homoStep) homoStep.Add(ppi);
                else
                    lock (heteroStep) heteroStep.Add(ppi);
            });

            var ppiStatistic = heteroStep.Concat(homoStep).ToList();
            NormalizeGroupErrors(ppiStatistic, x => x.CorrectionKey);
            CSMCLAMRegression.Scale(ppiStatistic, x => x.Score, (x, s) => x.Score = s);

            return (heteroStep, homoStep, ppiStatistic);
        }
        /// <summary>
        /// AggregateScore is the mean score with two extra zero slots, plus the best score. Scores
        /// 4 and 2 give 6/4 + 4 = 5.5, and a single 3 gives 3/3 + 3 = 4. The group is valid if any
        /// of its matches was accepted.
        /// </summary>
        public static RunResultGroup UPPTransform(List<RunResult> grp)
        {
            var rrg = new RunResultGroup(grp)
            {
                RelativeShareScore = grp.Average(x => x.RelativeShareScore),
                ShareScore = grp.Average(x => x.SpectrumShare),
                IsValid = grp.Any(x => x.DecisionStatus == RunResultDecisionStatus.Accepted)
            };

            rrg.SiteScore = grp.Max(x => x.BestSiteScore);
            rrg.ExpectationScore = grp.Max(x => x.Score);
            rrg.AggregateScore = rrg.RunResults.Sum(p => p.Score) / (rrg.RunResults.Count + 2.0) + rrg.ExpectationScore;

            return rrg;
        }
        /// <summary>
        /// Maps each protein to the accepted peptide pairs that touch it. pmap keeps one
        /// UniqueProtein per name, and that instance becomes the key in resultMap. A second peptide
        /// from the same protein is not added twice.
        /// </summary>
        public ConcurrentDictionary<UniqueProtein, List<RunResultGroup>> MapUniqueProteins(List<RunResultGroup> upps, List<CrossLinkSite> urps)
        {
            var pmap = new ConcurrentDictionary<string, UniqueProtein>();
            var resultMap = new ConcurrentDictionary<UniqueProtein, List<RunResultGroup>>();
            Parallel.ForEach(upps.Where(upp => upp.DecisionStatus == RunResultDecisionStatus.Accepted), GlobalPerformanceSettings.Default.PForOptions, upp =>
            {
                var entryfromgrp = upp.RepresentativeRunResult;
                // GetOrAdd with a value argument builds a new UniqueProtein on every call, but
                // only the first one stored for a name is kept.
                var aprot = pmap.GetOrAdd(entryfromgrp.LinkedPeptide.AlphaPeptide.Protein.Name, new UniqueProtein(entryfromgrp.LinkedPeptide.AlphaPeptide.Protein) { IsValid = true });
                var al = resultMap.GetOrAdd(aprot, new List<RunResultGroup>());
                lock (al) al.Add(upp);
                if (entryfromgrp.LinkedPeptide.BetaPeptide == null || entryfromgrp.LinkedPeptide.BetaPeptide.Protein.Name == aprot.Protein.Name) return;
                var bprot = pmap.GetOrAdd(entryfromgrp.LinkedPeptide.BetaPeptide.Protein.Name, new UniqueProtein(entryfromgrp.LinkedPeptide.BetaPeptide.Protein) { IsValid = true });
                var bl = resultMap.GetOrAdd(bprot, new List<RunResultGroup>());
                lock (bl) bl.Add(upp);
            });
            return resultMap;
        }
        /// <summary>
        /// In the first pass the errors are decoys, plus invalid items when useRejectDecoys is set;
        /// &amp;&amp; binds before ||. In the second pass the DimerFDR q-value is combined with the
        /// first by harmonic mean, so 0.02 and 0.05 give 2/(50+20) ≈ 0.0286.
        /// </summary>
        public static void AddQValues<T>(List<T> proteins, bool useRejectDecoys = true) where T : IAggregateMatch
        {
            Parallel.ForEach(proteins.GetLocalQValues(p => p.Decoy || useRejectDecoys && !p.IsValid, p => p.Score, GlobalPerformanceSettings.Default.PForOptions), 
                GlobalPerformanceSettings.Default.PForOptions, t => t.Item2.Q = t.Item1);

            Parallel.ForEach(DimerFDR.GetQValues(GlobalPerformanceSettings.Default.PForOptions, proteins, p => p.IsDD, p => p.IsTD || useRejectDecoys && !p.Decoy && !p.IsValid, p => p.Score, true), 
                GlobalPerformanceSettings.Default.PForOptions, t => t.Item2.Q = 2 / (1 / t.Item2.Q + 1 / t.Item1));
        }
        
        /// <summary>
        /// Makes one candidate residue pair for each weighed site of each two-peptide group. The
        /// comparer merges candidates that join the same sites. The first candidate stored for a
        /// site pair becomes the key and keeps its ID and IsValid, and the rest are dropped, so IDs
        /// can skip numbers.
        /// </summary>
        public List<UniqueResiduePair> AggregateURPs(List<RunResultGroup> upps, int firstID)
        {
            var urpGroups = new ConcurrentDictionary<UniqueResiduePair, List<(SiteMatch Site, RunResultGroup RunResultGroup)>>(URPEqualityComparer);
            Parallel.ForEach(
                upps.Where(upp => upp.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null)
                    .SelectMany(upp => upp.WeighedSites.Select(sm => (Site: sm, RunResultGroup: upp))),
                GlobalPerformanceSettings.Default.PForOptions,
                t =>
                {
                    var urp = new UniqueResiduePair
                    {
                        ID = Interlocked.Increment(ref firstID),
                        Support = new List<(SiteMatch Site, RunResultGroup RunResultGroup)> { t },
                        FirstSiteAbsolute = t.Site.Site.FirstSiteAbsolute, 
                        FirstSiteProtein = t.RunResultGroup.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein, 
                        SecondSiteAbsolute = t.Site.Site.SecondSiteAbsolute,
                        SecondSiteProtein = t.RunResultGroup.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein,
                        IsValid = (t.RunResultGroup.RepresentativeRunResult.DecisionStatus == RunResultDecisionStatus.Accepted ||
                                  t.RunResultGroup.RunResults.Any(s => s.DecisionStatus == RunResultDecisionStatus.Accepted)) &&
                                  t.Site.IsValid && t.Site.Site.IsValid
                    };
                    var list = urpGroups.GetOrAdd(urp, _ => new List<(SiteMatch Site, RunResultGroup RunResultGroup)>());
                    lock (list)
                    list.Add(t);
                });
            var urps = new List<UniqueResiduePair>();
            Parallel.ForEach(urpGroups, GlobalPerformanceSettings.Default.PForOptions, kvp =>
            {
                // Replaces the key's single-entry Support with every site match collected for it.
                kvp.Key.Support = kvp.Value;
                var ws = kvp.Value.Sum(t => t.Site.Score);
                var max = kvp.Value.Max(t => t.Site.Score);
                // Score uses the same (sum + max)/(count + 2) rule on the supporting site scores.
                kvp.Key.Score = (ws + max) / (kvp.Value.Count + 2);
                kvp.Key.RunIdentifier = kvp.Value.OrderByDescending(x => x.Site.RunResult.Score).First().Site.RunResult.RunIdentifier;
                kvp.Key.RunGroup = string.Join("_", kvp.Value.Select(x => x.RunResultGroup.RunGroup).Distinct().OrderBy(x => x)) ?? "";
                kvp.Key.StateGroup = string.Join("_", kvp.Value.Select(x => x.RunResultGroup.StateGroup).Distinct().OrderBy(x => x)) ?? "";
                lock (urps) urps.Add(kvp.Key);
            });
            // Inter-protein, non-obligate pairs form one category and all others the second. Here
            // only decoys count as errors.
            CategoricalScoreCorrector.CorrectCategorySpecificError(urps, x => x.InterProteinStatus && !x.IsObligate, c => c.Decoy, c => c.Score, (c, s) => c.Score = s);
            CSMCLAMRegression.Scale(urps, x => x.Score, (x, s) => x.Score = s);
            return urps;
        }

        /// <summary>
        /// Merges one aggregator's entries that share a key, level by level. Each non-empty level
        /// is then renormalised, cut off with acceptSD 1.98 and given q-values. Per-site entries
        /// take on the given state and run groups as suffixes. A final QClassify pools levels
        /// against the FDR threshold and flags results only when classify is true.
        /// </summary>
        public static FinalAggregator Integrate(BackgroundWorker bw, CrimpFDR fdrReducer, FinalAggregator groupAgg, string stateGroup, string runGroup, bool classify = false)
        {
            var finalAgg = new FinalAggregator(bw, fdrReducer);
            finalAgg.SpectrumMatches.AddRange(groupAgg.SpectrumMatches);
            
            var peptidePairs = groupAgg.PeptidePairs.ParallelGroupByReduce(x => x.RepresentativeRunResult.LinkedPeptide.UniquePeptidePairKey(), v => new RunResultGroup(v)).ToList();
            if (peptidePairs.Any())
            {
                NormalizeGroupErrors(peptidePairs, c => c.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? 0 : c.RepresentativeRunResult.FDRClass);

                finalAgg.PeptidePairs.AddRange(ApplyCutoff(peptidePairs, -1.98, 1.98));
                AddQValues(finalAgg.PeptidePairs);
                finalAgg.RemoveCutoffUPPsFromSupportLists();
            }

            var residuePairs = groupAgg.ResiduePairs.ParallelGroupByReduce(x => x.Key, v => new UniqueResiduePair(v)).ToList();
            if (residuePairs.Any())
            {
                NormalizeGroupErrors(residuePairs, x => x.InterProteinStatus && !x.IsObligate);
                finalAgg.ResiduePairs.AddRange(ApplyCutoff(residuePairs, -1.98, 1.98));
                AddQValues(finalAgg.ResiduePairs);
            }
            
            // Per-site entries merge on peptide pair key plus site key. Q becomes the harmonic
            // mean, so 0.01 and 0.04 give 2/(100+25) = 0.016. The entry stays valid only if that Q
            // is below the FDR.
            var peptideResiduePairs = groupAgg.PeptideResiduePairs
                .ParallelGroupByReduce(x => x.LinkedPeptide.UniquePeptidePairKey() + " " + x.GetSiteKey(), v =>
                {
                    var site = new CrossLinkSite(v.First().LinkedPeptide,
                        v.First().FirstSite, v.First().SecondSite)
                    {
                        StateGroup = v.First().StateGroup + "_" + stateGroup,
                        RunGroup = v.First().RunGroup + "_" + runGroup,
                        ID = v.First().ID,
                        SiteScore = (v.Sum(p => p.SiteScore) + v.Max(p => p.SiteScore)) / (v.Count + 2),
                        FirstResidueScore = v.Sum(s => s.FirstResidueScore),
                        SecondResidueScore = v.Sum(s => s.SecondResidueScore),
                        Q = v.Count / v.Sum(x => 1.0 / x.Q),
                        IsValid = v.Any(s => s.IsValid)
                    };
                    site.IsValid &= site.Q < fdrReducer.FalseDiscoveryRate;
                    return site;
                }).ToList();
            if (peptideResiduePairs.Any())
            {
                CSMCLAMRegression.Scale(peptideResiduePairs, uprp => uprp.SiteScore, (uprp, s) => uprp.SiteScore = s);
                finalAgg.PeptideResiduePairs.AddRange(peptideResiduePairs);
            }

            // Protein entries merge by name. Interactions are then pointed at these merged
            // objects, so they share instances with finalAgg.Proteins.
            var proteinsMap = groupAgg.Proteins.ParallelGroupByToDictionary(x => x.Protein.Name, v => new UniqueProtein(v));

            var ppis = groupAgg.ProteinProteinInteractions.ParallelGroupByReduce(x => x.Key, v => new PPI(v)).ToList();
            if (ppis.Any())
            {
                Parallel.ForEach(ppis, GlobalPerformanceSettings.Default.PForOptions, ppi =>
                {
                    ppi.A = proteinsMap[ppi.A.Protein.Name];
                    ppi.B = proteinsMap[ppi.B.Protein.Name];
                    // With p, a and b each equal to (1 - Q)·Score for the interaction and its two
                    // proteins, the new score is p² + p·a + p·b. For p = 2, a = 1 and b = 1 that
                    // gives 4 + 2 + 2 = 8.
                    ppi.Score = Math.Pow((1 - ppi.Q) * ppi.Score, 2) + (1 - ppi.Q) * ppi.Score * ((1 - ppi.A.Q) * ppi.A.Score) + (1 - ppi.Q) * ppi.Score * ((1 - ppi.B.Q) * ppi.B.Score);
                });
                CSMCLAMRegression.Scale(ppis, x => x.Score, (x, s) => x.Score = s);
                NormalizeGroupErrors(ppis, x => x.CorrectionKey);
                ppis = ApplyCutoff(ppis, -1.98, 1.98);
                AddQValues(ppis);


                finalAgg.ProteinProteinInteractions.AddRange(ppis);
                finalAgg.HeteroProteinInteractions.AddRange(ppis.Where(p => !p.IsObligate));
                finalAgg.HomoProteinInteractions.AddRange(ppis.Where(p => p.IsObligate));
                
            }

            var proteins = proteinsMap.Values.ToList();
            if (proteins.Any())
            {
                // Proteins split into two categories, depending on whether more than half of their
                // support has FDRClass 6.
                NormalizeGroupErrors(proteins, x => x.UniquePeptidePairSupport.Count(y => y.RepresentativeRunResult.FDRClass == 6) > 0.5 * x.UniquePeptidePairSupport.Count);

                finalAgg.Proteins.AddRange(ApplyCutoff(proteins, -1.98, 1.98));
                AddQValues(finalAgg.Proteins);
            }
            
            QClassify(finalAgg, fdrReducer.FalseDiscoveryRate, classify);

            return finalAgg;
        }

        /// <summary>
        /// Keeps only the support entries whose peptide pair is still in PeptidePairs. Membership
        /// follows the HashSet's default equality for RunResultGroup.
        /// </summary>
        private void RemoveCutoffUPPsFromSupportLists()
        {
            var hashed = new HashSet<RunResultGroup>(PeptidePairs);
            Parallel.ForEach(Proteins, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                p.UniquePeptidePairSupport.RemoveAll(x => !hashed.Contains(x));
            });
            Parallel.ForEach(ResiduePairs, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                p.Support.RemoveAll(x => !hashed.Contains(x.Item2));
            });
        }

        /// <summary>
        /// Runs Learn again from the spectrum matches alone, then tags run, state and run group on
        /// residue pairs, peptide pairs, proteins and interactions with "_i". Per-site entries and
        /// the hetero/homo lists are not tagged. Scores are renormalised and q-values recomputed at
        /// each of those four levels.
        /// </summary>
        public static FinalAggregator IntegrateIntermediate(BackgroundWorker bw, CrimpFDR fdrReducer, FinalAggregator groupAgg)
        {
            var finalAgg = new FinalAggregator(bw, fdrReducer).Learn(groupAgg.SpectrumMatches);

            Parallel.ForEach(finalAgg.ResiduePairs, GlobalPerformanceSettings.Default.PForOptions, urp =>
            {
                urp.RunIdentifier += "_i";
                urp.StateGroup += "_i";
                urp.RunGroup += "_i";
            });

            Parallel.ForEach(finalAgg.PeptidePairs, GlobalPerformanceSettings.Default.PForOptions, upp =>
            {
                upp.RunIdentifier += "_i";
                upp.StateGroup += "_i";
                upp.RunGroup += "_i";
            });

            Parallel.ForEach(finalAgg.Proteins, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                p.RunIdentifier += "_i";
                p.StateGroup += "_i";
                p.RunGroup += "_i";
            });

            Parallel.ForEach(finalAgg.ProteinProteinInteractions, GlobalPerformanceSettings.Default.PForOptions, ppi =>
            {
                ppi.RunIdentifier += "_i";
                ppi.StateGroup += "_i";
                ppi.RunGroup += "_i";
            });

            // Three categories: single-peptide pairs 0, FDRClass 6 pairs 2, and all other pairs 1.
            NormalizeGroupErrors(finalAgg.PeptidePairs, x => x.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? 0 : x.RepresentativeRunResult.FDRClass == 6 ? 2 : 1);
            NormalizeGroupErrors(finalAgg.ResiduePairs, x => x.InterProteinStatus && !x.IsObligate);
            NormalizeGroupErrors(finalAgg.ProteinProteinInteractions, x => x.CorrectionKey);

            
            AddQValues(finalAgg.PeptidePairs);
            AddQValues(finalAgg.ResiduePairs);
            AddQValues(finalAgg.Proteins);
            AddQValues(finalAgg.ProteinProteinInteractions);
            
            return finalAgg;
        }

        /// <summary>
        /// Wraps the matches in an empty aggregator so the other overload can learn from them.
        /// </summary>
        public static FinalAggregator IntegrateIntermediate(BackgroundWorker bw, CrimpFDR fdrReducer, List<RunResult> csms)
        {
            var finalAgg = new FinalAggregator(bw, fdrReducer);
            finalAgg.SpectrumMatches.AddRange(csms);

            return IntegrateIntermediate(bw, fdrReducer, finalAgg);
        }

        /// <summary>
        /// Q-values are recomputed and blended in four pools: spectrum matches; peptide pairs whose
        /// linked peptide has FDRClass below 4; residue pairs together with peptide pairs whose
        /// representative match has FDRClass 4 or higher; and interactions together with proteins.
        /// </summary>
        public static void QClassify(FinalAggregator finalAgg, double qThreshold, bool classify)
        {
            UpdateQValues(finalAgg.SpectrumMatches, qThreshold, classify);
            UpdateQValues(finalAgg.PeptidePairs.Where(x => x.RepresentativeRunResult.LinkedPeptide.FDRClass < 4).ToList(), qThreshold, classify);

            UpdateQValues(finalAgg.ResiduePairs.Select(x => (IAggregateMatch)x)
                .Concat(finalAgg.PeptidePairs.Where(x => x.RepresentativeRunResult.FDRClass >= 4).Select(x => (IAggregateMatch)x)).ToList(), qThreshold, classify);

            UpdateQValues(finalAgg.ProteinProteinInteractions.Select(x => (IAggregateMatch)x)
                .Concat(finalAgg.Proteins.Select(x => (IAggregateMatch)x)).ToList(), qThreshold, classify);
        }

        /// <summary>
        /// Same four pools as the other overload, taken from the matching lists of a Result.
        /// </summary>
        public static void QClassify(Result finalAgg, double qThreshold, bool classify)
        {
            UpdateQValues(finalAgg.RunResults, qThreshold, classify);
            UpdateQValues(finalAgg.UniquePeptidePairs.Where(x => x.RepresentativeRunResult.LinkedPeptide.FDRClass < 4).ToList(), qThreshold, classify);

            UpdateQValues(finalAgg.UniqueLinkedResiduePairs.Select(x => (IAggregateMatch)x)
                .Concat(finalAgg.UniquePeptidePairs.Where(x => x.RepresentativeRunResult.FDRClass >= 4).Select(x => (IAggregateMatch)x)).ToList(), qThreshold, classify);

            UpdateQValues(finalAgg.ProteinProteinInteractions.Select(x => (IAggregateMatch)x)
                .Concat(finalAgg.UniqueProteins.Select(x => (IAggregateMatch)x)).ToList(), qThreshold, classify);
        }

        /// <summary>
        /// Treats each RunIdentifier as its own category and then rescales.
        /// </summary>
        public static void CorrectForRunError<T>(List<T> ppis) where T : IAggregateMatch
        {
            CategoricalScoreCorrector.CorrectCategorySpecificError(ppis, x => x.RunIdentifier, c => c.Decoy || !c.IsValid, c => c.Score, (c, s) => c.Score = s);
            CSMCLAMRegression.Scale(ppis, x => x.Score, (x, s) => x.Score = s);
        }

        /// <summary>
        /// Run correction is applied only when at least two run identifiers are present. The extra
        /// selectors are applied after it.
        /// </summary>
        public static void CorrectForSourceError<T, TKey>(List<T> ppis, params Func<T, TKey>[] additionalSelectors) where T : IAggregateMatch
        {
            if (ppis.Any(x => x.RunIdentifier != ppis.First().RunIdentifier))
            {
                CorrectForRunError(ppis);
            }
            NormalizeGroupErrors(ppis, additionalSelectors);
        }
        /// <summary>
        /// Each selector is applied in turn, and only if it splits the list into at least two
        /// categories. Decoys and invalid items are the errors, and scores are rescaled after every
        /// correction.
        /// </summary>
        public static void NormalizeGroupErrors<T, TKey>(List<T> ppis, params Func<T, TKey>[] selectors) where T : IAggregateMatch
        {
            if (selectors == null || selectors.Length == 0) return;
            foreach (var selector in selectors)
            {
                if (ppis.DistinctBy(selector).Count() >= 2)
                {
                    CategoricalScoreCorrector.CorrectCategorySpecificError(ppis, selector, c => c.Decoy || !c.IsValid, c => c.Score, (c, s) => c.Score = s);
                    CSMCLAMRegression.Scale(ppis, x => x.Score, (x, s) => x.Score = s);
                }
            }
        }
        /// <summary>
        /// The list must not hold the same item twice, or ToDictionary throws. The new Q is the
        /// geometric mean of the old and recomputed values, so 0.04 and 0.01 give 0.02. When
        /// classify is true, items at or above the threshold lose IsValid.
        /// </summary>
        public static void UpdateQValues<T>(List<T> ppis, double qThreshold, bool classify = true) where T : class, IAggregateMatch
        {
            var ppiQMap = ppis.ToDictionary(p => p, p => p.Q);
            AddQValues(ppis);
            Parallel.ForEach(ppis, GlobalPerformanceSettings.Default.PForOptions, ppi =>
            {
                ppi.Q = Math.Sqrt(ppi.Q * ppiQMap[ppi]);
                if (classify)
                    ppi.IsValid &= ppi.Q < qThreshold;
            });
        }

        /// <summary>
        /// Merges the inputs pairwise through a queue and puts each merged result at the back. [A,
        /// B, C] becomes [C, AB] and then one result, so n inputs take n − 1 merges. One input is
        /// returned as it is, and an empty input makes Dequeue throw.
        /// </summary>
        public static FinalAggregator RecursivelyAggregate(BackgroundWorker bw, CrimpFDR fdr, 
            IEnumerable<FinalAggregator> integratedResults, ParallelOptions po = null)
        {
            po = po ?? GlobalPerformanceSettings.Default.PForOptions;
            var parents = new Queue<FinalAggregator>(integratedResults);

            while (parents.Count > 1)
            {
                var a = parents.Dequeue();
                var b = parents.Dequeue();

                parents.Enqueue(a.Aggregate(b, po));
            }

            return parents.Dequeue();
        }

        /// <summary>
        /// Agg B onto A
        /// </summary>
        public FinalAggregator Aggregate(FinalAggregator x, ParallelOptions po = null)
        {
            return Aggregate(this, x, po);
        }

        /// <summary>
        /// Agg B onto A
        /// </summary>
        public static FinalAggregator Aggregate(FinalAggregator a, FinalAggregator b, ParallelOptions po = null)
        {
            po = po ?? GlobalPerformanceSettings.Default.PForOptions;

            var result = a.Concatenate(b);

            var csms = new HashSet<RunResult>(a.SpectrumMatches);
            NormalizeGroupErrors(result.SpectrumMatches, x => csms.Contains(x));
            // Sets the lookup to null once its level is normalised.
            csms = null;

            var upps = new HashSet<RunResultGroup>(a.PeptidePairs);
            NormalizeGroupErrors(result.PeptidePairs, x => upps.Contains(x));
            upps = null;

            var urps = new HashSet<UniqueResiduePair>(a.ResiduePairs);
            NormalizeGroupErrors(result.ResiduePairs, x => urps.Contains(x));
            urps = null;

            var proteins = new HashSet<UniqueProtein>(a.Proteins);
            NormalizeGroupErrors(result.Proteins, x => proteins.Contains(x));
            proteins = null;

            var ppis = new HashSet<PPI>(a.ProteinProteinInteractions);
            NormalizeGroupErrors(result.ProteinProteinInteractions, x => ppis.Contains(x));
            ppis = null;

            // Integrate is passed empty state and run groups, so each merged per-site entry only
            // gains a trailing "_".
            return Integrate(a._bw, a._fdrReducer, 
                result, "", "", false);
        }


        public FinalAggregator Concatenate(FinalAggregator x)
        {
            return Concatenate(this, x);
        }

        /// <summary>
        /// Union of each list in a and b, with duplicates removed by each type's equality. The
        /// BackgroundWorker and FDR reducer come from a.
        /// </summary>
        public static FinalAggregator Concatenate(FinalAggregator a, FinalAggregator b)
        {
            var result = new FinalAggregator(a._bw, a._fdrReducer);

            result.SpectrumMatches.AddRange(a.SpectrumMatches.Concat(b.SpectrumMatches).Distinct());
            result.PeptidePairs.AddRange(a.PeptidePairs.Concat(b.PeptidePairs).Distinct());
            result.ResiduePairs.AddRange(a.ResiduePairs.Concat(b.ResiduePairs).Distinct());

            result.PeptideResiduePairs.AddRange(a.PeptideResiduePairs.Concat(b.PeptideResiduePairs).Distinct());

            result.Proteins.AddRange(a.Proteins.Concat(b.Proteins).Distinct());
            result.ProteinProteinInteractions.AddRange(a.ProteinProteinInteractions.Concat(b.ProteinProteinInteractions).Distinct());

            result.HeteroProteinInteractions.AddRange(a.HeteroProteinInteractions.Concat(b.HeteroProteinInteractions).Distinct());
            result.HomoProteinInteractions.AddRange(a.HomoProteinInteractions.Concat(b.HomoProteinInteractions).Distinct());

            return result;
        }
    }
}
