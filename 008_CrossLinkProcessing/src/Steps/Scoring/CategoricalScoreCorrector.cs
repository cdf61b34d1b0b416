/*
 * Rescales search scores against decoy scores, then filters and flags results by cutoffs built on
 * that scale. The two correction methods take a global decoy mean and a decoy mean for each
 * groupSelector group. They blend the two by the group's share of the list into a bias and rewrite
 * scores as (score - bias) / sqrt(bias) through the setters. The three cutoff methods return the
 * input list unchanged when there are fewer than 10 decoys. Otherwise each returns a new list of
 * the kept results and marks kept results past a second threshold with decisionSetter(false),
 * leaving the others untouched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Accord.Statistics.Analysis;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Utility;
using Microsoft.Practices.ServiceLocation;

namespace CrossLink.Processing.Steps.Scoring
{
    public static class CategoricalScoreCorrector
    {

        /// <summary>
        /// Treats the decoy mean as a Poisson-like rate and rewrites each score as (score - bias) /
        /// sqrt(bias). Decoy alpha and beta scores are pooled together; null beta scores are
        /// skipped. Without any decoy score the scores are left untouched.
        /// </summary>
        public static void CorrectForCategorySpecificDimericError<T, TKey>(
            this List<T> rrs,
            Func<T, TKey> groupSelector,
            Func<T, bool> decoyAlphaSelector,
            Func<T, bool> decoyBetaSelector,
            Func<T, double> alphaSelector,
            Func<T, Double?> betaSelector,
            Action<T, double> alphaSetter,
            Action<T, double> betaSetter,
            ParallelOptions po = null)
        {
            var globallyCalibratedSubset = rrs
                .Where(decoyAlphaSelector)
                .Select(alphaSelector)
                .Concat(
                    rrs
                    .Where(decoyBetaSelector)
                    .Select(betaSelector)
                    .Where(s => s != null)
                    .Select(s => (double)s))
                .ToArray();

            // With no decoy score there is no null model, so the scores are left untouched, as in
            // the single-score version.
            if (globallyCalibratedSubset.Length < 1)
            {
                return;
            }

            double avgScore = 0;

            try
            {
                // If building the empirical distribution throws, the plain arithmetic mean of the
                // same pooled scores is used instead.
                var globalSubsetModel = new Accord.Statistics.Distributions.Univariate.EmpiricalDistribution(globallyCalibratedSubset);
                avgScore = globalSubsetModel.Mean;
            }
            catch (Exception ex)
            {
                avgScore = globallyCalibratedSubset.Any() ? Accord.Statistics.Measures.Mean(globallyCalibratedSubset) : 0;
            }

            // Results are grouped once to drive the correction loop and again, by the same key, to
            // get each group's decoy mean; the lookup subsetData[group.Key] relies on both
            // groupings producing the same keys.
            var groupedRR = rrs.ParallelGroupByToDictionary(groupSelector, po);

            var subsetData = rrs.ParallelGroupByToDictionary(
                groupSelector,
                y =>
                    {
                        var subsetDecoyAlphaScores = y
                            .Where(decoyAlphaSelector)
                            .Select(alphaSelector)
                            .ToArray();
                        var subsetDecoyBetaScores = y
                            .Where(decoyBetaSelector)
                            .Select(betaSelector)
                            .Where(s => s != null)
                            .Select(s => (double)s)
                            .ToArray();

                        var subsetScores = subsetDecoyAlphaScores.Concat(subsetDecoyBetaScores).OrderBy(s => s).ToArray();
                        try
                        {
                            var subsetModel = new Accord.Statistics.Distributions.Univariate.EmpiricalDistribution(subsetScores);
                            return subsetModel.Mean;
                        }
                        catch (Exception ex)
                        {
                            // A group whose decoys yield no score falls back to 0 here; with one
                            // decoy or fewer its bias is the global mean anyway.
                            return subsetScores.Length > 0 ? Accord.Statistics.Measures.Mean(subsetScores) : 0;
                        }
                    },
                po);

            foreach (var group in groupedRR)
            {
                // The group's share of all results weights its own decoy mean, and the rest goes
                // to the global mean: for 1000 results, a group of 200, a global decoy mean of 4
                // and a group decoy mean of 9, weight is 0.2, density 0.8, and bias = 4 * 0.8 + 9
                // * 0.2 = 5.
                var groupWeight = (double)@group.Value.Count / (double)rrs.Count;
                var density = 1 - groupWeight;
                var subsetAvg = subsetData[@group.Key];
                var bias = avgScore;
                // A group needs more than one result flagged as alpha or beta decoy before its own
                // mean is blended in; otherwise the global mean is used alone.
                if (@group.Value.Count(x => decoyAlphaSelector(x) || decoyBetaSelector(x)) > 1)
                {
                    bias = (avgScore * density) + (subsetAvg * groupWeight);
                }
                
                Parallel.ForEach(
                    @group.Value,
                    po ?? GlobalPerformanceSettings.Default.PForOptions,
                    rr =>
                    {
                        // With a bias of 5, an alpha score of 10 becomes (10 - 5) / sqrt(5), about
                        // 2.24.
                        alphaSetter(rr, (alphaSelector(rr) - bias) / Math.Sqrt(bias));
                        var found = betaSelector(rr);
                        if (found != null)
                        {
                            betaSetter(rr, ((double)found - bias) / Math.Sqrt(bias));
                        }
                        else
                        {
                            // Without a beta score, beta is set to whatever alphaSelector returns
                            // now, which is read after alphaSetter has already run.
                            betaSetter(rr, alphaSelector(rr));
                        }
                    });
            }
        }

        public static void CorrectCategorySpecificError<T, TKey>(
            this List<T> rrs,
            Func<T, TKey> groupSelector,
            Func<T, bool> decoySelector,
            Func<T, double> scoreSelector,
            Action<T, double> scoreSetter,
            ParallelOptions po = null)
        {
            // Nothing is changed when the list has no decoys or holds only decoys.
            if(rrs.Count(decoySelector) < 1 || rrs.Count - rrs.Count(decoySelector) == 0 )
            {
                return;
            }
            
            double avgScore = 0;
            try
            {
                // Global decoy mean from an empirical distribution over all decoy scores, falling
                // back to the arithmetic mean if building it throws.
                var globalSubsetModel = new Accord.Statistics.Distributions.Univariate.EmpiricalDistribution(rrs.Where(decoySelector).Select(scoreSelector).OrderBy(s => s).ToArray());
                avgScore = globalSubsetModel.Mean;
            }
            catch (Exception ex)
            {
                avgScore = rrs.Where(decoySelector).Select(scoreSelector).Average();
            }

            var groupedRR = rrs.ParallelGroupByToDictionary(groupSelector, po);

            var subsetData = rrs.ParallelGroupByToDictionary(groupSelector, y =>
            {
                try
                {
                    var subsetModel =
                        new Accord.Statistics.Distributions.Univariate.EmpiricalDistribution(
                            y.Where(decoySelector)
                                .Select(scoreSelector)
                                .OrderBy(s => s)
                                .ToArray());
                    return subsetModel.Mean;
                }
                catch (Exception ex)
                {
                    // A group with no decoys gets 0, as in the two-score version; its bias is
                    // then the global decoy mean.
                    return y.Where(decoySelector).Select(scoreSelector).DefaultIfEmpty().Average();
                }
            }, po);

            foreach (var group in groupedRR)
            {
                var groupWeight = (double)@group.Value.Count / (double)rrs.Count;
                var density = 1 - groupWeight;
                var subsetAvg = subsetData[@group.Key];

                // Bias by the group's decoy count: one or none uses the global mean, 2 to 50 blend
                // the group and global means by the group's share, and more than 50 use the
                // group's own decoy mean alone.
                var bias = @group.Value.Count(decoySelector) > 1
                               ? (avgScore * density) + (subsetAvg * groupWeight)
                               : avgScore;
                if (@group.Value.Count(decoySelector) > 50)
                {
                    bias = subsetAvg;
                }

                // A bias of zero or below is replaced by 1 so the root and division stay defined;
                // with bias -0.5 a score of 3 maps to (3 - 1) / 1 = 2.
                var lambda = bias > 0 ? bias : 1;
                var rootLambda = Math.Sqrt(lambda);
                Parallel.ForEach(
                    @group.Value,
                    po ?? GlobalPerformanceSettings.Default.PForOptions,
                    rr =>
                    {
                        scoreSetter(rr, (scoreSelector(rr) - lambda) / rootLambda);
                    });
            }
        }


        /// <summary>
        /// Keeps results scoring above the decoy mean minus keepSD times its square root, then
        /// rejects kept results below the mean plus acceptSD times its root; with a decoy mean of 9
        /// and the defaults, scores of 3 or below are dropped since 9 - 2 * 3 = 3, and kept ones
        /// under 9 get decisionSetter(false).
        /// </summary>
        public static List<T> ApplyCutoff<T>(
            this List<T> runResults,
            Func<T, bool> decoySelector,
            Func<T, double> scoreSelector,
            Action<T, bool> decisionSetter,
            double keepSD = 2,
            double acceptSD = 0,
            ParallelOptions po = null)
        {
            if (runResults.Count(decoySelector) < 10)
            {
                // just don't filter.. something weird going on. Need 10 obs to look for a decoy peak.
                return runResults;
            }

            var decoyResults = runResults.Where(decoySelector);
            var avg = decoyResults.Average(scoreSelector);
            var cutoff = avg - (keepSD * Math.Sqrt(avg));
            // Decoys pass through the same filter as targets, so the returned list can still hold
            // decoys.
            var filteredResults = runResults.Where(x => scoreSelector(x) > cutoff).ToList();

            avg = decoyResults.Average(scoreSelector);
            cutoff = avg + (acceptSD * Math.Sqrt(avg));

            Parallel.ForEach(
                filteredResults,
                po ?? GlobalPerformanceSettings.Default.PForOptions,
                rr =>
                    {
                        if (scoreSelector(rr) < cutoff)
                        {
                            decisionSetter(rr, false);
                        }
                    });

            return filteredResults;
        }

        /// <summary>
        /// Lower q is better here: q below keepBelow is kept, and kept results with q above
        /// acceptBelow are rejected, so with the defaults a q of 0.7 is kept but rejected, while
        /// exactly 0.5 is left unmarked; decoySelector serves only the minimum-decoy check.
        /// </summary>
        public static List<T> ApplyQCutoff<T>(
            this List<T> runResults,
            Func<T, bool> decoySelector,
            Func<T, double> qSelector,
            Action<T, bool> decisionSetter,
            double keepBelow = 1,
            double acceptBelow = .5,
            ParallelOptions po = null)
        {
            if (runResults.Count(decoySelector) < 10)
            {
                // just don't filter.. something weird going on. Need 10 obs to look for a decoy peak.
                return runResults;
            }

            var filteredResults = runResults.Where(x => qSelector(x) < keepBelow).ToList();

            Parallel.ForEach(
                filteredResults,
                po ?? GlobalPerformanceSettings.Default.PForOptions,
                rr =>
                {
                    if (qSelector(rr) > acceptBelow)
                    {
                        decisionSetter(rr, false);
                    }
                });

            return filteredResults;
        }

        /// <summary>
        /// Same two-stage scheme as ApplyCutoff, but centred on the value returned by
        /// LinearFDR.FindErrorCrossover instead of the decoy mean; here po comes before the
        /// thresholds in the parameter list.
        /// </summary>
        public static List<T> ApplyCERCutoff<T>(
            this List<T> runResults,
            Func<T, bool> decoySelector,
            Func<T, double> scoreSelector,
            Action<T, bool> decisionSetter,
            ParallelOptions po = null,
            double keepSD = -1.65,
            double acceptSD = 0)
        {
            if (runResults.Count(decoySelector) < 10)
            {
                // just don't filter.. something weird going on. Need 10 obs to look for a decoy peak.
                return runResults;
            }
            po = po ?? GlobalPerformanceSettings.Default.PForOptions;
            
            var ce = LinearFDR.FindErrorCrossover(runResults, decoySelector, scoreSelector, po);

            // With a crossover of 16 and the default keepSD of -1.65, the keep cutoff is 16 - 1.65
            // * 4 = 9.4 and the accept cutoff is 16.
            var cutoff = ce + (keepSD * Math.Sqrt(ce));

            var filteredResults = runResults.Where(x => scoreSelector(x) > cutoff).ToList();

            cutoff = ce + (acceptSD * Math.Sqrt(ce));

            Parallel.ForEach(
                filteredResults,
                po,
                rr =>
                    {
                        if (scoreSelector(rr) < cutoff)
                        {
                            decisionSetter(rr, false);
                        }
                    });

            return filteredResults;
        }
    }
}
