/*
 * Merges cross-link spectrum matches into aggregated results at a chosen grouping level, and
 * reassigns peptides shared by several proteins to the best-scoring protein. The main overload
 * corrects run errors, keeps matches whose two peptides have no alternative proteins, groups them
 * by the integration target and integrates each group. The protein scores from that pass then
 * resolve isoform ambiguity on the starting peptides in place. Resolving can make more matches
 * unambiguous, so grouping and integration repeat, at most three more times, while that set grows.
 * The other overload writes the concatenated group results back into a Result.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriRia.Core.Domain;
using SelvaTor.Core.Performance;

namespace CrossLink.Processing.Utility
{
    public class HierarchicalIntegrator : IHierarchicalIntegrator
    {
        /// <summary>
        /// Settings template: groups get a fresh CrimpFDR that copies only its FalseDiscoveryRate,
        /// while the returned aggregator starts from this instance itself.
        /// </summary>
        protected CrimpFDR FDRReducer { get; }

        public HierarchicalIntegrator(CrimpFDR fdrReducer) : base()
        {
            FDRReducer = fdrReducer;
        }

        /// <summary>
        /// Returns without change when res, bw or the run results are null or empty; otherwise the
        /// spectrum matches are replaced and every other collection is appended to.
        /// </summary>
        public void AggregateSpectrumMatches(BackgroundWorker bw, Result res, IntegrationTarget target)
        {
            if (res == null
                || bw == null
                || res.RunResults == null
                || res.RunResults.Count == 0)
            {
                return;
            }

            FinalAggregator agg = AggregateSpectrumMatches(bw, res.RunResults, target);

            // Clearing must come after aggregation, because res.RunResults is the very list passed
            // in as the starting set.
            res.RunResults.Clear();
            res.RunResults.AddRange(agg.SpectrumMatches);

            // Existing entries are kept and the new ones are added after them.
            res.UniquePeptidePairs.AddRange(agg.PeptidePairs);
            res.UniqueResiduePeptidePairs.AddRange(agg.PeptideResiduePairs);
            res.UniqueLinkedResiduePairs.AddRange(agg.ResiduePairs);
            res.UniqueProteins.AddRange(agg.Proteins);
            res.ProteinProteinInteractions.AddRange(agg.ProteinProteinInteractions);
            res.HeteroProteinInteractions.AddRange(agg.HeteroProteinInteractions);
            res.HomoProteinInteractions.AddRange(agg.HomoProteinInteractions);
        }

        public IEnumerable<RunResult> ProteotypicMatches(IEnumerable<RunResult> rrs)
        {
            // A null alpha or beta peptide passes, since IsProteotypic treats null as having no
            // alternatives.
            return rrs.Where(rr => IsProteotypic(rr.LinkedPeptide.AlphaPeptide) && IsProteotypic(rr.LinkedPeptide.BetaPeptide));
        }

        public bool IsProteotypic(Peptide p)
        {
            // A null peptide or a null isoform list gives a null count, which GetValueOrDefault
            // turns into 0, so both count as proteotypic.
            return (p?.AlternativeProteinIsoforms?.Count).GetValueOrDefault() == 0;
        }

        public FinalAggregator AggregateSpectrumMatches(BackgroundWorker bw, List<RunResult> startingSet, IntegrationTarget target)
        {
            if (startingSet == null || !startingSet.Any())
            {
                // Empty input gives an empty aggregator built on a new CrimpFDR rather than the
                // configured one.
                return new FinalAggregator(bw, new CrimpFDR());
            }

            // Correction runs on the whole starting set before any proteotypic filtering.
            FinalAggregator.CorrectForRunError(startingSet);
            FinalAggregator agg = new FinalAggregator(bw, this.FDRReducer);

            var integratingSet = ProteotypicMatches(startingSet).ToList();
            var groups = GroupByTarget(bw, target, integratingSet);
            var map = IntegrateGroupedRunResults(bw, groups).ToDictionary(t => t.Item1, t => t.Item2);
            // Resolution changes peptides inside startingSet, so filtering again on the next line
            // can keep more matches than integratingSet holds.
            ResolveIsoformsWherePossible(startingSet, map);

            var ambiguousSet = ProteotypicMatches(startingSet).ToList();
            int ctr = 0;
            // Example: 100 matches integrated, 120 after resolving; the loop integrates the 120,
            // and if resolving again still gives 120 the condition fails and it stops after one
            // extra pass.
            for (var proteotypicSet = ambiguousSet;
                proteotypicSet.Count > integratingSet.Count && ctr < 3;
                proteotypicSet = ambiguousSet, ctr++)
            {
                integratingSet = proteotypicSet;
                groups = GroupByTarget(bw, target, integratingSet);
                map = IntegrateGroupedRunResults(bw, groups).ToDictionary(t => t.Item1, t => t.Item2);
                ResolveIsoformsWherePossible(startingSet, map);
                ambiguousSet = ProteotypicMatches(startingSet).ToList();
            }

            // Only the map from the last pass is merged; earlier passes only served to resolve
            // isoforms. With target None the map is empty and the result stays empty.
            foreach (var value in map.Values)
            {
                agg = agg.Concatenate(value);
            }

            return agg;
        }

        private void ResolveIsoformsWherePossible(List<RunResult> startingSet, Dictionary<string, FinalAggregator> map)
        {
            // Each protein's score is its summed score over (count + 1), e.g. entries scoring 4
            // and 6 give 10 / 3 ≈ 3.33; the accepted table counts only entries marked valid.
            ConcurrentDictionary<string, double> acceptedProteinScores = map.SelectMany(kvp => kvp.Value.Proteins).Where(p => p.IsValid).ParallelGroupByToDictionary(p => p.Protein.Name, g => g.Sum(p => p.Score) / (1 + g.Count()));
            ConcurrentDictionary<string, double> allProteinScores = map.SelectMany(kvp => kvp.Value.Proteins).ParallelGroupByToDictionary(p => p.Protein.Name, g => g.Sum(p => p.Score) / (1 + g.Count()));
            
            // Only peptides with alternative candidate proteins reach the body, so an empty isoform
            // list here yields an early return.
            Parallel.ForEach(startingSet.SelectMany(p => new Peptide[] { p.LinkedPeptide.AlphaPeptide, p.LinkedPeptide.BetaPeptide }).Where(p => p != null && !IsProteotypic(p)).Distinct().ToList(), GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                List<ObriRia.Core.Domain.Protein> isos = new List<ObriRia.Core.Domain.Protein>();
                if (p.AlternativeProteinIsoforms != null)
                {
                    isos.AddRange(p.AlternativeProteinIsoforms);
                }
                if (!isos.Any())
                {
                    return;
                }

                // When any candidate has an accepted score, only accepted candidates compete; a
                // current protein without one starts at double.MinValue, so any accepted candidate
                // beats it, while equal scores keep the earlier choice.
                var iso = isos.Where(i => acceptedProteinScores.ContainsKey(i.Name)).ToList();
                if (iso.Any())
                {
                    ObriRia.Core.Domain.Protein best = p.Protein;
                    double bestScore = acceptedProteinScores.ContainsKey(p.Protein.Name) ? acceptedProteinScores[p.Protein.Name] : double.MinValue;

                    foreach (var protein in iso)
                    {
                        var score = acceptedProteinScores[protein.Name];
                        if (bestScore < score)
                        {
                            best = protein;
                            bestScore = score;
                        }
                    }

                    if (best.Name != p.Protein.Name)
                    {
                        // The displaced protein stays as an alternative only if it has an accepted
                        // score itself.
                        if (acceptedProteinScores.ContainsKey(p.Protein.Name))
                        {
                            iso.Add(p.Protein);
                        }

                        p.Protein = best;
                        // Positions are 1-based: a sequence found at index 9 gives start 10, and
                        // with length 7 stop is 17; a sequence not found gives IndexOf -1 and so
                        // start 0.
                        p.AminoAcidStart = best.Sequence.IndexOf(p.Sequence) + 1;
                        p.AminoAcidStop = p.AminoAcidStart + p.Sequence.Length;
                    }

                    // Alternatives become the accepted candidates minus the chosen one, so
                    // unaccepted isoforms are dropped.
                    iso.Remove(best);
                    p.AlternativeProteinIsoforms = iso;
                    return;
                }
                else
                {
                    ObriRia.Core.Domain.Protein best = p.Protein;
                    // Fallback when no candidate is accepted: scores from all entries, with a
                    // missing protein counting as 0, so a candidate must score above 0 and above
                    // the current protein to replace it.
                    double bestScore = allProteinScores.ContainsKey(p.Protein.Name) ? allProteinScores[p.Protein.Name] : 0;

                    foreach (var protein in isos)
                    {
                        var score = allProteinScores.ContainsKey(protein.Name) ? allProteinScores[protein.Name] : 0;
                        if (bestScore < score)
                        {
                            best = protein;
                            bestScore = score;
                        }
                    }

                    if (best.Name != p.Protein.Name)
                    {
                        if (allProteinScores.ContainsKey(p.Protein.Name))
                        {
                            isos.Add(p.Protein);
                        }

                        p.Protein = best;
                        p.AminoAcidStart = best.Sequence.IndexOf(p.Sequence) + 1;
                        p.AminoAcidStop = p.AminoAcidStart + p.Sequence.Length;
                    }

                    // Drops the chosen protein and any candidate with no score or a score below 1;
                    // if none remain, the peptide becomes proteotypic and its matches join the
                    // next pass.
                    isos.RemoveAll(i => i == best || !allProteinScores.ContainsKey(i.Name) || allProteinScores[i.Name] < 1);
                }

                // Reached only from the fallback branch, since the accepted branch returns after
                // setting its own list.
                p.AlternativeProteinIsoforms = isos;
            });
        }

        /// <summary>
        /// Keys join state, run group and source with '_', and IntegrateGroupedRunResults splits on
        /// that character; None and unknown targets give no groups.
        /// </summary>
        private ConcurrentDictionary<string, List<RunResult>> GroupByTarget(BackgroundWorker bw, IntegrationTarget target, List<RunResult> startingSet)
        {
            ConcurrentDictionary<string, List<RunResult>> groups = new ConcurrentDictionary<string, List<RunResult>>();

            switch (target)
            {
                case IntegrationTarget.None:
                    break;
                case IntegrationTarget.Run:
                    groups = startingSet.ParallelGroupByToDictionary(x => x.Run.ProteinState.Name + "_" + x.Run.RunGroup.Name + "_" + x.Run.Source.Identifier);
                    break;
                case IntegrationTarget.State_Run_Group:
                    groups = startingSet.ParallelGroupByToDictionary(x => x.Run.ProteinState.Name + "_" + x.Run.RunGroup.Name);
                    break;
                case IntegrationTarget.Run_Group:
                    // An empty state part ahead of the '_' puts the name in the run group.
                    groups = startingSet.ParallelGroupByToDictionary(x => "_" + x.Run.RunGroup.Name);
                    break;
                case IntegrationTarget.State_Group:
                    groups = startingSet.ParallelGroupByToDictionary(x => x.Run.ProteinState.Name);
                    break;
                case IntegrationTarget.Dataset:
                    // The starting list itself is stored as the single group, not a copy.
                    groups.TryAdd("Integrated", startingSet);
                    break;
                default:
                    break;
            }

            return groups;
        }

        /// <summary>
        /// Results are produced lazily, one group at a time, as the caller enumerates them; each
        /// group gets its own CrimpFDR with only the shared rate.
        /// </summary>
        private IEnumerable<(string, FinalAggregator)> IntegrateGroupedRunResults(BackgroundWorker bw, ConcurrentDictionary<string, List<RunResult>> groups)
        {
            foreach (KeyValuePair<string, List<RunResult>> grp in groups)
            {
                CrimpFDR fdr = new CrimpFDR() { FalseDiscoveryRate = FDRReducer.FalseDiscoveryRate };
                FinalAggregator grpAgg = new FinalAggregator(bw, fdr);
                // "S_G_src" gives state "S" and run group "G"; "_G" gives an empty state and "G";
                // a key with no '_' gives run group "_".
                string[] splits = grp.Key.Split('_');
                string stateGroup = splits[0];
                // For the State_Group and Dataset targets the single key part lands in stateGroup.
                string runGroup = splits.Length > 1 ? splits[1] : "_";

                // Within a group, matches are first split by source identifier and integrated per
                // source before being concatenated.
                foreach (KeyValuePair<string, List<RunResult>> src in grp.Value.ParallelGroupByToDictionary(x => x.Run.Source.Identifier))
                {
                    grpAgg = grpAgg.Concatenate(FinalAggregator.IntegrateIntermediate(bw, fdr, src.Value));
                }

                yield return (grp.Key, Integrate(bw, fdr, grpAgg, stateGroup, runGroup));
            }
        }
        
        /// <summary>
        /// Integrates in three steps: a final integration with the flag false, an intermediate
        /// integration of the same input, then a final integration of both combined with the flag
        /// true; the state and run group labels are then stamped on the results.
        /// </summary>
        protected virtual FinalAggregator Integrate(BackgroundWorker bw, CrimpFDR fdr, FinalAggregator grpAgg, string sg, string rg)
        {
            FinalAggregator finInt = FinalAggregator.Integrate(bw, fdr, grpAgg, sg, rg, false);
            FinalAggregator interAgg = FinalAggregator.IntegrateIntermediate(bw, fdr, grpAgg);
            finInt = FinalAggregator.Integrate(bw, fdr, finInt.Concatenate(interAgg), sg, rg, true);

            // Only residue pairs, peptide pairs, proteins and protein-protein interactions receive
            // the group labels here.
            Parallel.ForEach(finInt.ResiduePairs, GlobalPerformanceSettings.Default.PForOptions, urp =>
            {
                urp.RunIdentifier = urp.RunIdentifier;
                urp.StateGroup = sg;
                urp.RunGroup = rg;
            });
            Parallel.ForEach(finInt.PeptidePairs, GlobalPerformanceSettings.Default.PForOptions, upp =>
            {
                upp.RunIdentifier = upp.RunIdentifier;
                upp.StateGroup = upp.StateGroup = sg;
                upp.RunGroup = upp.RunGroup = rg;
            });
            Parallel.ForEach(finInt.Proteins, GlobalPerformanceSettings.Default.PForOptions, p =>
            {
                p.RunIdentifier = p.RunIdentifier;
                p.StateGroup = sg;
                p.RunGroup = rg;
            });
            Parallel.ForEach(finInt.ProteinProteinInteractions, GlobalPerformanceSettings.Default.PForOptions, ppi =>
            {
                ppi.RunIdentifier = ppi.RunIdentifier;
                ppi.StateGroup = sg;
                ppi.RunGroup = rg;
            });

            return finInt;
        }
    }
}
