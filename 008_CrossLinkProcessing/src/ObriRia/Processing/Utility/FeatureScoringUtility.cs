/*
 * Matches theoretical isotopic profiles against spectrum peaks and scores how well they fit.
 * ExtractObservedProfile walks the theoretical isotopes from the padded negative positions upward,
 * gathers candidate peaks into four offset-keyed channels, scores each with ScoreMatchedProfiles
 * and returns the best one. ScoreMatchedProfiles aligns two offset-keyed intensity maps into
 * arrays and folds several similarity metrics into one number, optionally adding the same metrics
 * computed on smoothed first differences. ExpandChargeStatesAroundPeak predicts profiles at other
 * charges that keep one chosen isotope at the template's m/z.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Accord.Statistics;
using CrossLink.Processing.Steps.Scoring;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps.Algorithms;

namespace ObriRia.Processing.Utility
{
    public static class FeatureScoringUtility
    {
        /// <summary>
        /// One predictor instance, shared by every call to ExpandChargeStatesAroundPeak.
        /// </summary>
        private static readonly PoissonIsotopicDistributionPredictor _poisson = new PoissonIsotopicDistributionPredictor();

        public static (
            Dictionary<IsotopicProfile, int[]>,
            Dictionary<int, (double MZ, double Intensity)>
            ) BuildCompositeProfile(
                IEnumerable<IsotopicProfile> profiles,
                int negativeIsotopes = 3,
                int maxRealIsotopes = 6,
                int relativeIntensityThreshold = 5
                )
        {
            var idMap = new Dictionary<IsotopicProfile, int[]>();
            var compositeProfile = new Dictionary<int, (double MZ, double Intensity)>();
            List<(int offset, double mz, double intensity, IsotopicProfile profile)> tmp = new List<(int, double, double, IsotopicProfile)>();
            foreach (IsotopicProfile profile in profiles)
            {
                // Each profile is expanded with the same padding and cutoff used by
                // ExtractObservedProfile, so offsets from different profiles refer to the same
                // isotope positions.
                foreach (var tup in profile.ToPaddedPeakMap( negativeIsotopes, maxRealIsotopes, relativeIntensityThreshold))
                {
                    tmp.Add((tup.Key, tup.Value.MZ, tup.Value.Intensity, profile));
                }
               
               }
           return (
                idMap,
                compositeProfile
                );            
        }

        /// <summary>
        /// For a theoretic profile, figure out how to populate it with observables and calculate theoretic and observed values for the similarity
        /// </summary>
        public static Dictionary<int, MSPeak> ExtractObservedProfile(
            IList<MSPeak> spectrumPeaks,
            IsotopicProfile theoreticProfile,
            MSDataTools tools,
            int negativeIsotopes = 3,
            int maxRealIsotopes = 6,
            int relativeIntensityThreshold = 5,
            int rawIntensityThreshold = 1000,
            bool strictZChecking = false,
            bool forceContiguous = false)
        {

            // The padded theoretical map is built before the spectrum check and later supplies the
            // reference intensities for every channel score.
            var tmap = theoreticProfile.ToPaddedPeakMap( negativeIsotopes, maxRealIsotopes, relativeIntensityThreshold);

            if (spectrumPeaks == null || !spectrumPeaks.Any())
            {
                return null;
            }

            var leftTriadByAlign = new Dictionary<int, MSPeak>();
            var leftTriadByAbs = new Dictionary<int, MSPeak>();

            var rightTriadByAlign = new Dictionary<int, MSPeak>();
            var rightTriadByAbs = new Dictionary<int, MSPeak>();
            double leftOffset = 0;
            double rightOffset = 0;

            // The walk stops at the smaller of maxRealIsotopes and the number of isotopes above
            // the cutoff. Example: 6 allowed and 4 above 5% gives i from -3 to 3 when
            // negativeIsotopes is 3.
            int maximum = Math.Min(maxRealIsotopes, theoreticProfile.GetIsotopesAbovePercentIntensityCutoff(relativeIntensityThreshold).Count());
            for (int i = -negativeIsotopes; i < maximum; i++)
            {
                var iterator = theoreticProfile[i];
                // leftOffset and rightOffset stay 0 until isotope 0 is matched, so negative
                // positions are searched at their raw theoretical m/z.
                var correctedMzLeft = iterator.MZ + leftOffset;
                var correctedMzRight = iterator.MZ + rightOffset;

                var mzTolerance = tools.MassSelector.GetMZToleranceForMassOneSide(correctedMzLeft);

                // Only peaks above the raw intensity floor and strictly inside the one-sided
                // tolerance count as candidates.
                var subsetPeaksLeft = spectrumPeaks.Where(item => item.Intensity > rawIntensityThreshold && (Math.Abs(item.MZ - (correctedMzLeft)) < mzTolerance)).ToList();
                if (subsetPeaksLeft.Count == 0)
                {                                        
                    // This works out to: skip the position when i is negative, or when i is
                    // positive and forceContiguous is false; stop when i is 0, or when i is
                    // positive and forceContiguous is true. A miss at isotope 0 therefore ends the
                    // walk, no channel holds key 0, and the method returns null.
                    if ((i < 0 || (i > 0 && !forceContiguous) || !((i == 0) || forceContiguous)))
                    {
                        continue; // keep on going 
                    }
                    break; // break 
                }

                // At isotope 0 the most intense candidate fixes the m/z shift that later positions
                // are corrected by, while the lowest-m/z candidate goes to the second left
                // channel.
                if (i == 0)
                {
                    MSPeak firstPeak = subsetPeaksLeft.OrderByDescending(p => p.Intensity).First();
                    leftOffset = firstPeak.MZ - iterator.MZ;
                    leftTriadByAlign[i] = firstPeak;

                    rightOffset = firstPeak.MZ - iterator.MZ;
                    MSPeak secondPeak = subsetPeaksLeft.OrderBy(p => p.MZ).First();
                    leftTriadByAbs[i] = secondPeak;
                }
                else
                {
                     // Past isotope 0, each left channel takes the candidate nearest its own
                     // shift-corrected m/z.
                     MSPeak firstPeak = subsetPeaksLeft.OrderBy(p => Math.Abs(p.MZ - correctedMzLeft)).First();
                    leftTriadByAlign[i] = firstPeak;
                    firstPeak = subsetPeaksLeft.OrderBy(p => Math.Abs(p.MZ - correctedMzRight)).First();
                    leftTriadByAbs[i] = firstPeak;
                }
                // Unless strictZChecking is set, the right channels are filled from a second
                // search around the uncorrected theoretical m/z, again taking the most intense and
                // the lowest-m/z peak. A miss here follows the same skip-or-stop rule, even if the
                // left channels already matched this position.
                if (!strictZChecking)
                {
                    mzTolerance = tools.MassSelector.GetMZToleranceForMassOneSide(iterator.MZ);
                    subsetPeaksLeft = spectrumPeaks.Where(item => item.Intensity > rawIntensityThreshold && (Math.Abs(item.MZ - (iterator.MZ)) < mzTolerance)).ToList();
                    if (subsetPeaksLeft.Count == 0)
                    {                                            
                        if ((i < 0 || (i > 0 && !forceContiguous) || !((i == 0) || forceContiguous)))
                        {
                            continue; // keep on going 
                        }
                        break; // break 
                    }
                    MSPeak middlePeak = subsetPeaksLeft.OrderByDescending(p => p.Intensity).First();
                    rightTriadByAlign[i] = middlePeak;
                    MSPeak Centre = subsetPeaksLeft.OrderBy(p => p.MZ).First();
                    rightTriadByAbs[i] = Centre;                                                                               
                }
            }

             // A channel is scored only if it holds key 0 and at least two non-negative keys with
             // positive intensity. It is scored without gradient comparison, and only channels
             // whose scoring reports success are kept.
             var candidateChannels = new[] { leftTriadByAlign, leftTriadByAbs, rightTriadByAlign, rightTriadByAbs }.Where(obs => obs.Count(kvp => kvp.Key >= 0 && kvp.Value.Intensity > 0) >= 2 && obs.ContainsKey(0)).Select(obs => (obs, ScoreMatchedProfiles(tmap.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Intensity), obs.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Intensity), false, true))).Where(t => t.Item2.Item1).ToArray();


            if (!candidateChannels.Any())
            {
                return null;
            }
            // The highest score wins; on a tie the channel listed first in the array is kept,
            // because the sort is stable.
            return candidateChannels.Where(c => c.Item1 != null).OrderByDescending(c => c.Item2.Item2).FirstOrDefault().Item1;
        }


        /// <summary>
        /// Extract the final data points and generate for comparison
        /// </summary>
        public static (bool copasettic, double score ,PrecursorMatchScores? observed, PrecursorMatchScores? smoothedGradientObserved) ScoreMatchedProfiles(
            Dictionary<int,double> theoreticProfile, 
            Dictionary<int,double> observedProfile, bool compareGradient=true,
            bool smoothBeforeGradient = true)
        {

            if (theoreticProfile == null || !theoreticProfile.Any())
            {
                throw new ArgumentException("Theoretic profile given for comparison was null|empty");
            }

            // Without an observed isotope 0 there is nothing to anchor the comparison, so the
            // result is a failure with score 0.
            if (!observedProfile.ContainsKey(0))
            {
                return (false, 0, null,null);
            }

            var theoreticSubset = theoreticProfile.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).ToArray();
            // Both arrays follow the theoretical keys in ascending order, and a theoretical
            // position with no observed peak contributes 0.0, so the two arrays always have the
            // same length.
            var observedSubset = theoreticProfile.OrderBy(kvp => kvp.Key).Select(kvp => observedProfile.ContainsKey(kvp.Key) ? observedProfile[kvp.Key] : 0.0).ToArray();

            
            if (!observedSubset.Any() || !theoreticSubset.Any())
            {
                return (false,0,null,null);
            }


            PrecursorMatchScores originalScores;
            try
            {
                // peakCount is the number of negative keys, and skipping peakCount - 1 keeps the
                // last negative position onward. Example: keys -3..5 skip 2 and start at key -1.
                // With no negative keys, Skip(-1) skips nothing. Any exception from building the
                // scores is reported as failure.
                var peakCount = theoreticProfile.Keys.Count(key => key < 0);
                /*
                 Only look at the key forward portion of the profile.
                 */
                originalScores = new PrecursorMatchScores(observedSubset.Skip(peakCount - 1).ToArray(), theoreticSubset.Skip(peakCount-1).ToArray());
                
            }
            catch { return (false,0,null,null); }

            // Each term -ln(1 - m) grows as its metric nears 1, and the sum is divided by the SAD
            // + KL error. Example: P, KS, Cosine and Pearson all 0.5 give 4 × ln 2 ≈ 2.77; with
            // SAD + KL = 0.5 the score is about 5.55.
            double score =  (
                (-Math.Log(1 - originalScores.P) +
                    -Math.Log(1 - originalScores.KS) +
                    -Math.Log(1 - originalScores.Cosine) +
                    -Math.Log(1-originalScores.Pearson)) /
                        (originalScores.SAD + originalScores.KL));

            if (!compareGradient)
            {
                return (true, score, originalScores, null);
            }
            PrecursorMatchScores gradientScores;

            // The {1, -1} kernel takes first differences; the seven-tap Gaussian-like kernel,
            // whose weights sum to 1.001, optionally smooths first. These use the full aligned
            // arrays, including every negative position dropped from the first score.
            var g_kernel = new double[] { 1, -1 };
            var gauss_kernel = new double[] { 0.006, 0.061, 0.242, 0.383, 0.242, 0.061, 0.006 };
            var theoreticGradientSmooth = smoothBeforeGradient ? Matrix.Convolve(Matrix.Convolve(theoreticSubset, gauss_kernel), g_kernel) : Matrix.Convolve( theoreticSubset,g_kernel);
            var observedGradientSmooth = smoothBeforeGradient ? Matrix.Convolve(Matrix.Convolve(observedSubset, gauss_kernel), g_kernel) : Matrix.Convolve(observedSubset, g_kernel);
            
            // If gradient scoring throws, success is false but the first score and its metrics are
            // still returned.
            try
            {
                gradientScores = new PrecursorMatchScores(observedGradientSmooth, theoreticGradientSmooth);
            }
            catch { return (false,score,originalScores,null); }

            // The gradient term uses the same formula as the first score and is added to it.
            score += (
                (-Math.Log(1 - gradientScores.P) +
                    -Math.Log(1 - gradientScores.KS) +
                    -Math.Log(1 - gradientScores.Cosine) +
                    -Math.Log(1-gradientScores.Pearson)) /
                        (gradientScores.SAD + gradientScores.KL));

            return (true, score, originalScores, gradientScores);
        }

        /// <summary>
        /// As an iterator, nothing runs until enumeration starts, including the template lookup
        /// below, and each profile is built on demand.
        /// </summary>
        public static IEnumerable <IsotopicProfile> ExpandChargeStatesAroundPeak(IsotopicProfile template, int minZ, int maxZ, int centreIsotope, int relativeIntensityThreshold)
        {
            var centreMZ = template[centreIsotope].MZ;

            for (int z = minZ; z <= maxZ; z++)
            {
                // The template's own charge is skipped, so only alternative charge states are
                // produced.
                if (z == template.Charge)
                {
                    continue;
                }
                // Isotope spacing in m/z shrinks as 1/z. Choosing the first isotope as centreMZ -
                // centreIsotope × spacing puts isotope centreIsotope exactly at centreMZ. Example:
                // centreIsotope 2 at z = 2 moves the start down by one full unit distance.
                var mu = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / (double)z;
                var MZ = centreMZ - (centreIsotope * mu);
                // The percent threshold becomes a fraction here, so 5 turns into 0.05.
                yield return _poisson.GetIsotopicDistribution(MZ, z, (1.0d * relativeIntensityThreshold) / 100.0d, 2);

            }
        }
    }
}
