/*
 * Groups features by monoisotopic mass and retention time, matches observed peaks to theoretical
 * isotopic profiles, and formats deuterium sweeping-function columns. Grouping sorts the features,
 * passes the sorted values to GroupUtility.GroupBySlidingAverage, and maps the returned index
 * groups back into that same sorted list. Peak range lookups go through PeakComparer and
 * SearchUtility.GetRange, so peak lists must be ordered by MZ. Header and value generators must
 * get the same maxDeuterons for columns to line up.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using Proteomics.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Proteomics.Core.Utility
{
    public static class FeatureHelper
    {
        /// <summary>
        /// Orders peaks by MZ alone; every range search here uses it, so searched lists must be
        /// sorted ascending by MZ.
        /// </summary>
        public static readonly IComparer<MSPeak> PeakComparer = Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));

        public static IDictionary<double, IList<FeatureResult>> GroupFeaturesByMass(IList<FeatureResult> rawFeatures, double mzTolerance)
        {
            Dictionary<double, IList<FeatureResult>> result = new Dictionary<double, IList<FeatureResult>>();
            List<FeatureResult> sortedMS1ByMass = rawFeatures.OrderBy(item => item.MonoIsotopicMass).ToList();
            // The returned indices point into the mass list, whose order matches sortedMS1ByMass,
            // so they can be mapped straight back to features.
            IList<IList<int>> initialGroups = GroupUtility.GroupBySlidingAverage(sortedMS1ByMass.Select(item => item.MonoIsotopicMass).ToList(), mzTolerance);

            foreach (var group in initialGroups)
            {
                var bestP = group.Select(index => sortedMS1ByMass[index]).Max(feat => feat.PValue);
                // Ties on the best PValue go to the first match in ascending-mass order, i.e. the
                // lower mass. That mass becomes the group's key.
                var bestMass = group.Select(index => sortedMS1ByMass[index]).FirstOrDefault(feat => feat.PValue == bestP).MonoIsotopicMass;

                result.Add(bestMass, group.Select(index => sortedMS1ByMass[index]).ToList());
            }

            return result;
        }

        /// <summary>
        /// Keeps one feature per mass-and-RT group: the one with the highest PValue, the first in
        /// group order on ties.
        /// </summary>
        public static IEnumerable<FeatureResult> GroupFeaturesAndFlatten(IEnumerable<FeatureResult> data, double rtTolerance, double mzTolerance)
        {
            List<FeatureResult> result = new List<FeatureResult>();
            foreach (var group in GroupFeatures(data, rtTolerance, mzTolerance))
            {
                var bestP = group.Max(feat => feat.PValue);
                var best = group.FirstOrDefault(feat => feat.PValue == bestP);
                result.Add(best);
            }

            return result;
        }

        /// <summary>
        /// Two stages: features close in mass are grouped first, then each mass group is sorted by
        /// RT and split by rtTolerance, so each result group is close in both. Runs lazily through
        /// yield, so data is only read once the result is iterated.
        /// </summary>
        public static IEnumerable<IEnumerable<FeatureResult>> GroupFeatures(IEnumerable<FeatureResult> data, double rtTolerance, double mzTolerance)
        {
            //Mass first
            var sortedMS1ByMass = data.OrderBy(item => item.MonoIsotopicMass).ToList();
            var massGroups = GroupUtility.GroupBySlidingAverage(sortedMS1ByMass.Select(item => item.MonoIsotopicMass).ToList(), mzTolerance);

            foreach (var massGroup in massGroups)
            {
                //Retention time next
                var sortedMS1ByRT = massGroup.Select(index => sortedMS1ByMass[index]).OrderBy(feat => feat.RT).ToList();

                // These indices refer to sortedMS1ByRT, not sortedMS1ByMass.
                var rtGroup = GroupUtility.GroupBySlidingAverage(sortedMS1ByRT.Select(item => item.RT).ToList(), rtTolerance);
                foreach (var entry in rtGroup)
                {
                    yield return entry.Select(index => sortedMS1ByRT[index]).ToList();
                }
            }
        }

        /// <summary>
        /// Returns an observed profile aligned slot-by-slot with the theoretical one, or null.
        /// Theoretical peaks below theoreticalPeaksIntensityCutoff times the tallest peak are
        /// skipped. For each other peak, the most intense observed peak within tolerance fills its
        /// slot. A missing peak is allowed only if its relative intensity is below
        /// strictMatchIntensityCutoff; it then gets a zero-intensity placeholder. Example: tallest
        /// 100, strict cutoff 0.2; a missing peak of 15 (0.15) gets a placeholder, while a missing
        /// peak of 40 returns null.
        /// </summary>
        public static IsotopicProfile GetIsotopicProfile(this IList<MSPeak> peaks, IsotopicProfile theoreticalProfile, MassTolerance massTolerance, double strictMatchIntensityCutoff, double theoreticalPeaksIntensityCutoff = 0.01)
        {
            var result = new IsotopicProfile(theoreticalProfile.MonoIsotopicMZ, theoreticalProfile.Charge);

            // Sorting here lets callers pass peaks in any order, since GetPeaksInRange needs MZ
            // order.
            var sortedPeaks = peaks.OrderBy(item => item.MZ).ToList();

            int maxPeakIndex = theoreticalProfile.HighestPeakIndex;
            double maxPeakIntensity = theoreticalProfile[maxPeakIndex].Intensity;

            bool success = true;
            for (int theoreticalPeakIndex = 0; theoreticalPeakIndex < theoreticalProfile.Count; theoreticalPeakIndex++)
            {
                var peak = theoreticalProfile[theoreticalPeakIndex];
                //If the theoretical peak is smaller than the largest theoretical peak multiplied by the cuttof
                if (peak.Intensity < maxPeakIntensity * theoreticalPeaksIntensityCutoff)
                {
                    continue;
                }

                // The window width comes from GetDeltaMZ at each peak's own MZ, so it can differ
                // between isotopes.
                var peaksInRange = GetPeaksInRange(sortedPeaks, peak.MZ, massTolerance.GetDeltaMZ(peak.MZ)).ToList();
                if (peaksInRange.Any())
                {
                    //Find largest peak in mass tolerance window
                    var targetPeak = peaksInRange.OrderByDescending(item => item.Intensity).First();

                    //Assign highest peak to corresponding position in result vector
                    result[theoreticalPeakIndex] = targetPeak;
                }
                else
                {
                    if (peak.Intensity / maxPeakIntensity < strictMatchIntensityCutoff)
                    {
                        result[theoreticalPeakIndex] = new MSPeak(peak.MZ, 0, 0, 0, 0);
                    }
                    else
                    {
                        success = false;
                        break;
                    }
                }
            }

            if (!success)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Searches a symmetric window, e.g. mass 500.0 with tolerance 0.01 covers 499.99 to
        /// 500.01.
        /// </summary>
        public static IEnumerable<MSPeak> GetPeaksInRange(this IList<MSPeak> sortedPeaks, double mass, double massTolerance)
        {
            return GetPeaksInRange(sortedPeaks, new Range(mass - massTolerance, mass + massTolerance));
        }

        public static IEnumerable<MSPeak> GetPeaksInRange(IList<MSPeak> sortedPeaks, Range range)
        {
            // Bound-only peaks carrying just an MZ, so PeakComparer can compare the bounds with
            // real peaks.
            var lowerPeakSearch = new MSPeak(range.Minimum, 0, 0, 0, 0);
            var upperPeakSearch = new MSPeak(range.Maximum, 0, 0, 0, 0);
            
            return SearchUtility.GetRange(sortedPeaks, lowerPeakSearch, upperPeakSearch, PeakComparer);
        }

        public static IList<MSPeak> NormalizeSum(IList<MSPeak> peaks)
        {
            return NormalizeSum(peaks, 100);
        }

        /// <summary>
        /// Scales intensities to sum to multiplier; the other constructor arguments are zero.
        /// Example: intensities 2 and 6 with 100 become 25 and 75. A zero sum makes the division
        /// give NaN or infinity.
        /// </summary>
        public static IList<MSPeak> NormalizeSum(this IList<MSPeak> peaks, double multiplier)
        {
            double sum = peaks.Sum(item => item.Intensity);

            return peaks.Select(msPeak => new MSPeak(msPeak.MZ, multiplier * msPeak.Intensity / sum, 0, 0, 0)).ToList();
        }

        /// <summary>
        /// Pairs each expected peak with its closest observed peak, as (observed, expected) tuples.
        /// A pair is accepted only within 0.9 times the spacing of the first two expected peaks, or
        /// 0.9 with a single expected peak. Example: expected 500.0 and 500.5 allow 0.45. Unmatched
        /// expected peaks are dropped, and one observed peak may be paired more than once.
        /// </summary>
        public static IEnumerable<Tuple<MSPeak, MSPeak>> PairPeaks(this IEnumerable<MSPeak> observedProfile, IEnumerable<MSPeak> expectedProfile)
        {
            var expected = expectedProfile.ToList();
            var observed = observedProfile.ToList();
            var result = new List<Tuple<MSPeak, MSPeak>>();

            double isotopicDistance = 0.9;
            if (expected.Count > 1)
            {
                isotopicDistance = 0.9 * (expected[1].MZ - expected[0].MZ);
            }

            foreach (var expectedPeak in expected)
            {
                //Get minimal distance in all observed peaks to current expected peak
                double minDistance = observed.Min(peak => Math.Abs(peak.MZ - expectedPeak.MZ));

                //Find peak corresponding to calculated minimal distance
                var pickedPeak = observed.FirstOrDefault(peak => Math.Abs(Math.Abs(peak.MZ - expectedPeak.MZ) - minDistance) < 1e-08 && Math.Abs(peak.MZ - expectedPeak.MZ) < isotopicDistance);

                if (pickedPeak != null)
                {
                    result.Add(new Tuple<MSPeak, MSPeak>(pickedPeak, expectedPeak));
                }
            }

            return result;
        }

        /// <summary>
        /// Ratio of other peaks' intensity to the feature's own intensity within monoisotopic MZ −3
        /// to +3 by default. Feature peaks are recognised by exact MZ equality. Example: feature
        /// peaks 200 and others 50 give 0.25. Returns NaN when no feature peak lies in the window.
        /// sortedPeaks must be in MZ order.
        /// </summary>
        public static double GetPeakDensity(IList<MSPeak> sortedPeaks, IsotopicProfile featureProfile, double lowerOffset = -3, double upperOffset = 3)
        {
            var range = new Range(featureProfile.MonoIsotopicMZ + lowerOffset, featureProfile.MonoIsotopicMZ + upperOffset);

            var peaksInRange = GetPeaksInRange(sortedPeaks, range);

            double featurePeakIntensity = featureProfile.Where(obsPeak => peaksInRange.Any(otherPeak => otherPeak.MZ == obsPeak.MZ)).Sum(obsPeak => obsPeak.Intensity);

            if (featurePeakIntensity == 0)
            {
                return double.NaN;
            }

            var other = peaksInRange.Where(otherPeak => !featureProfile.Any(obsPeak => obsPeak.MZ == otherPeak.MZ)).Sum(otherPeak => otherPeak.Intensity);

            return other / featurePeakIntensity;
        }

        /// <summary>
        /// Yields 2·maxDeuterons+1 centroid headers and then as many area headers, e.g. 1 gives D
        /// -1, D 0, D 1, A -1, A 0, A 1.
        /// </summary>
        public static IEnumerable<string> GetSweepingFunctionHeaders(int maxDeuterons)
        {
            for (int i = -maxDeuterons; i <= maxDeuterons; i++)
            {
                yield return $"D {i}";
            }

            for (int i = -maxDeuterons; i <= maxDeuterons; i++)
            {
                yield return $"A {i}";
            }
        }

        /// <summary>
        /// Yields values in the same order as the headers, with six decimals in the current
        /// culture. A missing offset or null sweeping function yields an empty cell, so the row
        /// length always matches the header count.
        /// </summary>
        public static IEnumerable<string> GetSweepingFunctionValues(IFeature feature, int maxDeuterons)
        {
            var centroidErrors = feature.DeuteriumExpansionSweepingFunction?.CentroidDifferences ?? new Dictionary<int, double>();
            for (int i = -maxDeuterons; i <= maxDeuterons; i++)
            {
                if (centroidErrors.TryGetValue(i, out double value))
                {
                    yield return value.ToString("F6");
                }
                else
                {
                    yield return string.Empty;
                }
            }

            var areaErrors = feature.DeuteriumExpansionSweepingFunction?.AreasDifferences ?? new Dictionary<int, double>();
            for (int i = -maxDeuterons; i <= maxDeuterons; i++)
            {
                if (areaErrors.TryGetValue(i, out double value))
                {
                    yield return value.ToString("F6");
                }
                else
                {
                    yield return string.Empty;
                }
            }
        }
    }
}
