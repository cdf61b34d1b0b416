/*
 * Rescores crosslink spectrum matches using evidence pooled per protein and per protein-protein
 * interaction, then re-aggregates them. A wrapped hierarchical integrator does the first
 * aggregation; its pairs, proteins and interactions yield support values. Each run result's score
 * is reweighted by these values, and matches with weak protein support are set aside. A chain of
 * scaling and category-specific corrections follows, then a cutoff, q-value update and a second
 * aggregation by the same wrapped integrator.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Adds compositional rescoring on top of a wrapped integrator, which does the actual grouping
    /// before and after rescoring.
    /// </summary>
    public class CompositionalScoringIntegrator : IHierarchicalIntegrator
    {
        protected HierarchicalIntegrator BasicIntegrator { get; }

        public CompositionalScoringIntegrator(CrimpFDR fdr)
        {
            BasicIntegrator = new HierarchicalIntegrator(fdr);
        }

        public CompositionalScoringIntegrator(HierarchicalIntegrator basicIntegrator)
        {
            BasicIntegrator = basicIntegrator;
        }

        public FinalAggregator AggregateSpectrumMatches(BackgroundWorker bw, List<RunResult> startingSet, IntegrationTarget target)
        {
            var initialAggregation = BasicIntegrator.AggregateSpectrumMatches(bw, startingSet, target);
            // Interaction support is the mean score of all members of each interaction group.
            var ppiScores = initialAggregation.ProteinProteinInteractions.ParallelGroupByToDictionary(x => x.Key,
                y => y.Average(x => x.Score));
            // Each protein maps to a tuple (top pair score, weighted top score from classes 2 to
            // 5, weighted class count, class 1 count), built from the peptide pairs where either
            // peptide belongs to that protein.
            var proteinScores = initialAggregation.Proteins.ParallelGroupByToDictionary(g => g.Protein.Name,
                g =>
                {
                    var key = g.First().Protein.Name;
                    var unverifiedPairs = initialAggregation.PeptidePairs
                        .Where(upp => (upp.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein.Name == key)
                        || upp.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null && upp.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein.Name == key)
                        .SelectMany(x => x.ToLinkedPeptidePairs())
                        .Where(x => CrimpFDR.GetClassNumber(x) < 6).ToList();
                    // Proteins whose pairs all fall in class 6 or above get an all-zero tuple, so
                    // later support for them is 0.
                    if (!unverifiedPairs.Any())
                    {
                        return (0d, 0d, 0d, 0);
                    }

                    var degree = unverifiedPairs.Count(x => CrimpFDR.GetClassNumber(x) == 1);
                    // Classes 4 and 5 count fully, classes 2 and 3 count half; for example three
                    // class 4 pairs and two class 2 pairs give 3 + 2/2 = 4.
                    var avgIDScore = unverifiedPairs.Count(x => CrimpFDR.GetClassNumber(x) == 4 || CrimpFDR.GetClassNumber(x) == 5)
                         + unverifiedPairs.Count(x => CrimpFDR.GetClassNumber(x) == 2 || CrimpFDR.GetClassNumber(x) == 3) / 2d;
                    var primaryIDScore = unverifiedPairs.OrderByDescending(x => x.Score).Max(x => x.Score);
                    // A positive weighted count guarantees a pair of class 2 to 5, so Max has
                    // input; class 2 and 3 scores are halved first.
                    var secondaryIDScore = avgIDScore <= 0 ? 0 : unverifiedPairs.Where(x => CrimpFDR.GetClassNumber(x) > 1)
                        .Select(x => x.Score * (CrimpFDR.GetClassNumber(x) < 4 ? 0.5 : 1)).OrderByDescending(s => s).Max();
                    return (primaryIDScore, secondaryIDScore, avgIDScore, degree);
                });
            // Collects matches this pass invalidates, so later steps can restore and treat them as
            // their own category; guarded by a lock because the loop runs in parallel.
            var rejectHetero = new HashSet<RunResult>();
            Parallel.ForEach(startingSet, GlobalPerformanceSettings.Default.PForOptions, rr =>
            {
                // Protein support is the mean of the top and weighted top scores, e.g. 8 and 4
                // give 6; unknown proteins get 0.
                var aScore = proteinScores.ContainsKey(rr.LinkedPeptide.AlphaPeptide.Protein.Name) ? (proteinScores[rr.LinkedPeptide.AlphaPeptide.Protein.Name].Item1 + proteinScores[rr.LinkedPeptide.AlphaPeptide.Protein.Name].Item2) / 2 : 0;
                // Without a beta peptide, or when its protein is unknown, the alpha support is
                // reused.
                var bScore = rr.LinkedPeptide.BetaPeptide != null && proteinScores.ContainsKey(rr.LinkedPeptide.BetaPeptide.Protein.Name) ? (proteinScores[rr.LinkedPeptide.BetaPeptide.Protein.Name].Item1 + proteinScores[rr.LinkedPeptide.BetaPeptide.Protein.Name].Item2) / 2 : aScore;
                // The ordering flag tells ProteinProteinInteraction key construction whether the
                // alpha protein name sorts first.
                var key = rr.LinkedPeptide.BetaPeptide == null ? rr.LinkedPeptide.AlphaPeptide.Protein.Name : rr.LinkedPeptide.ProteinKey(rr.LinkedPeptide.AlphaPeptide.Protein.Name.CompareTo(rr.LinkedPeptide.BetaPeptide.Protein.Name) < 0);
                var ppi = rr.LinkedPeptide.InterProteinStatus && ppiScores.ContainsKey(key) ? ppiScores[key] : 0;
                if (rr.InterProteinStatus)
                {
                    var minIDScore = Math.Min(aScore, bScore);
                    // For nonnegative values this is score times the square root of the weaker
                    // support, e.g. score 10 and support 4 give 20.
                    rr.Score = Math.Sqrt(rr.Score * rr.Score * Math.Min(ppi, minIDScore));
                }
                else
                {
                    rr.Score = Math.Sqrt(rr.Score * rr.Score * Math.Min(aScore, bScore));
                }
                // Only matches with support above 1 on both sides keep their validity here.
                if (aScore > 1 && bScore > 1)
                {
                    return;
                }
                if (rr.IsValid)
                {
                    lock (rejectHetero)
                    {
                        rejectHetero.Add(rr);
                    }
                    lock (rr) rr.IsValid = false;
                }
            });
            CSMCLAMRegression.Scale(startingSet, x => x.Score, (x, s) => x.Score = s);
            // Classes 1 and 2, class 6, and all others form three correction groups; decoys and
            // invalid matches act as the error model.
            CategoricalScoreCorrector.CorrectCategorySpecificError(startingSet, x => x.FDRClass == 1 || x.FDRClass == 2 ? 1 : (x.FDRClass == 6 ? 6: 4), x => x.Decoy || !x.IsValid, x => x.Score, (x, s) => x.Score = s);
            CSMCLAMRegression.Scale(startingSet, x => x.Score, (x, s) => x.Score = s);
            // Rejected matches become valid again so the next correction can score them as a
            // separate group.
            Parallel.ForEach(rejectHetero, GlobalPerformanceSettings.Default.PForOptions, x => x.IsValid = true);
            CategoricalScoreCorrector.CorrectCategorySpecificError(startingSet, x => rejectHetero.Contains(x), x => x.Decoy || !x.IsValid, x => x.Score, (x, s) => x.Score = s);
            CSMCLAMRegression.Scale(startingSet, x => x.Score, (x, s) => x.Score = s);
            // Groups by charge, offset by 100 for two-peptide matches so linear and crosslinked
            // results at equal charge stay apart.
            CategoricalScoreCorrector.CorrectCategorySpecificError(startingSet, x => x.Charge + (x.LinkedPeptide.BetaPeptide == null ? 0 : 100), x => x.Decoy || !x.IsValid, x => x.Score, (x, s) => x.Score = s);
            CSMCLAMRegression.Scale(startingSet, x => x.Score, (x, s) => x.Score = s);
            CategoricalScoreCorrector.CorrectCategorySpecificError(startingSet, x => $"{x.FDRClass}_{x.RunIdentifier}", x => x.Decoy || !x.IsValid, x => x.Score, (x, s) => x.Score = s);
            CSMCLAMRegression.Scale(startingSet, x => x.Score, (x, s) => x.Score = s);
            // Rejected matches scoring under 50 are treated like decoys here, and the setter only
            // clears validity, never restores it.
            startingSet = CategoricalScoreCorrector.ApplyCERCutoff(startingSet, x => x.Decoy || !x.IsValid || (x.Score < 50 && rejectHetero.Contains(x)), x => x.Score, (x, b) => x.IsValid &= b, GlobalPerformanceSettings.Default.PForOptions, -1.98, 1.98);

            FinalAggregator.UpdateQValues(startingSet, 1d, false);

            // The rescored set goes through the wrapped integrator again to rebuild all summary
            // levels.
            return BasicIntegrator.AggregateSpectrumMatches(bw, startingSet, target);
        }

        public void AggregateSpectrumMatches(BackgroundWorker bw, Result res, IntegrationTarget target)
        {
            // Null or empty inputs leave the result unchanged.
            if (res == null || bw == null || res.RunResults == null || res.RunResults.Count == 0)
            {
                return;
            }
            var aggregation = AggregateSpectrumMatches(bw, res.RunResults, target);
            // Run results are replaced by the re-aggregated matches, and each summary list is
            // overwritten with a copy.
            res.RunResults.Clear();
            res.RunResults.AddRange(aggregation.SpectrumMatches);
            res.UniquePeptidePairs = aggregation.PeptidePairs.ToList();
            res.UniqueResiduePeptidePairs = aggregation.PeptideResiduePairs.ToList();
            res.UniqueLinkedResiduePairs = aggregation.ResiduePairs.ToList();
            res.UniqueProteins = aggregation.Proteins.ToList();
            res.ProteinProteinInteractions = aggregation.ProteinProteinInteractions.ToList();
            res.HeteroProteinInteractions = aggregation.HeteroProteinInteractions.ToList();
            res.HomoProteinInteractions = aggregation.HomoProteinInteractions.ToList();
        }
    }
}
