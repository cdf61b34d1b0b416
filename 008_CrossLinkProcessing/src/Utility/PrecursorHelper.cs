/*
 * Extension helpers for mass-spectrometry peak lists and isotopic profiles. GetIsotopicProfile
 * matches a theoretical isotope pattern against observed peaks, using GetPeaksInRange for the m/z
 * window lookups. The peak-map methods pad a theoretical profile with negative isotope slots and
 * fill those slots from an observed profile; ToProfilePeaks turns such a map back into a
 * contiguous list. PairPeaks and ExtractPeakPairs pair observed peaks with expected ones, and the
 * KL divergence, peak density and column min-max scaling helpers produce numeric values for
 * scoring.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Accord.Math;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;

namespace CrossLink.Processing.Utility
{
    public static class PrecursorHelper
    {
        /// <summary>
        /// We try to find the peaks in the theoretical profile within the selected tolerance. If all
        /// of the required peaks are found, the observed profile is returned; otherwise null.
        /// </summary>
        /// <param name="peaks">
        /// The observed peaks in order to try and find a match. Order by m/z.
        /// </param>
        /// <param name="theoreticalProfile"></param>
        /// <param name="massTolerance"></param>
        /// <param name="theoreticalPeaksIntensityCutoff">
        /// Fraction of the highest peak intensity below which theoreitcal peaks are ignored.
        /// Needed for counting the number of matched theoreticalPeaks.
        /// </param>
        /// <param name="strictMatchIntensityCutoff">
        /// Fraction of the selected peak intensity below which peaks are strictly matched, i.e. should be
        /// matched otherwise the whole thing is declared as unmatched.
        /// </param>
        /// <returns></returns>
        public static IsotopicProfile GetIsotopicProfile(this IList<MSPeak> peaks,
            IsotopicProfile theoreticalProfile, MassTolerance massTolerance,
            double strictMatchIntensityCutoff,
            double theoreticalPeaksIntensityCutoff = 0.01)
        {
            // The observed profile reuses the theoretical monoisotopic m/z and charge, so its
            // indexes line up with those of the theoretical profile.
            var observedProfile = new IsotopicProfile(theoreticalProfile.MonoIsotopicMZ, theoreticalProfile.Charge);
            // GetPeaksInRange needs an m/z-ordered list, so a sorted copy is made and the caller's
            // list is left unchanged.
            var sortedPeaks = peaks.OrderBy(item => item.MZ).ToList();

            var highestTheoreticalPeakIndex = theoreticalProfile.HighestPeakIndex;
            var highestTheoreticalPeakIntensity = theoreticalProfile[highestTheoreticalPeakIndex].Intensity;
            var fullMatch = true;
            for (var i = 0; i < theoreticalProfile.Count; i++)
            {
                var theoreticalPeak = theoreticalProfile[i];
                // Theoretical peaks below the cutoff fraction of the tallest peak are skipped and
                // leave their observed slot untouched. For example, with a tallest peak of 100 and
                // the default 0.01, any peak under 1 is ignored.
                if (theoreticalPeak.Intensity < highestTheoreticalPeakIntensity * theoreticalPeaksIntensityCutoff)
                    continue;

                // The tolerance is used as a half-width, so the search window is the peak m/z plus
                // or minus this value.
                var tolerance = massTolerance.GetDeltaMZ(theoreticalPeak.MZ);
                var peaksInRange = sortedPeaks.GetPeaksInRange(theoreticalPeak.MZ, tolerance).ToList();
                if (peaksInRange.Any()) 
                {
                    // When several observed peaks fall in the window, the most intense one is
                    // taken, not the closest.
                    var bestPeak = peaksInRange.OrderByDescending(item => item.Intensity).First();
                    observedProfile[i] = bestPeak;
                }
                else
                {
                    // A missing peak is only allowed when it is weak relative to the tallest peak.
                    // With strictMatchIntensityCutoff 0.3, a missing peak at 20% is filled with a
                    // zero-intensity placeholder at the theoretical m/z, but a missing peak at 50%
                    // ends the search.
                    if (theoreticalPeak.Intensity / highestTheoreticalPeakIntensity < strictMatchIntensityCutoff)
                    {                        
                        observedProfile[i] = new MSPeak(theoreticalPeak.MZ, 0, 0,0, 0);
                        continue;
                    }
                    // One required peak without a match rejects the whole profile, so the method
                    // returns null instead of a partial profile.
                    fullMatch = false;
                    break;
                }

            }
            return fullMatch ? observedProfile : null;
        }

        /// <summary>
        /// Builds the closed window [mass - tolerance, mass + tolerance]. For example, mass 500
        /// with tolerance 0.01 searches 499.99 to 500.01.
        /// </summary>
        public static IEnumerable<MSPeak> GetPeaksInRange(this IList<MSPeak> sortedPeaks, double mass, double massTolerance) =>
            GetPeaksInRange(sortedPeaks, new Range(mass - massTolerance, mass + massTolerance));
        
        /// <summary>
        /// The bounds are probe peaks that carry only an m/z and are compared through PeakComparer,
        /// so the list must already be ordered by m/z.
        /// </summary>
        public static IEnumerable<MSPeak> GetPeaksInRange(this IList<MSPeak> sortedPeaks, Range range) => 
            sortedPeaks.GetRange(new MSPeak(range.Minimum, 0.0, 0.0, 0.0, 0), new MSPeak(range.Maximum, 0.0, 0.0, 0.0, 0), PeakComparer);

        /// <summary>
        /// Orders peaks by m/z alone and ignores all other fields. It is shared by every range
        /// lookup in this class.
        /// </summary>
        public static readonly IComparer<MSPeak> PeakComparer = Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));

        public static IList<MSPeak> NormalizeSum(this IList<MSPeak> peaks)
        {
            // The default multiplier of 100 makes the returned intensities sum to 100, like
            // percentages.
            return peaks.NormalizeSum(100);
        }

        public static IList<MSPeak> NormalizeSum(this IList<MSPeak> peaks, double multiplier)
        {
            if (peaks.Count == 0)
            {
                // An empty input is returned as the same list instance, not as a new list.
                return peaks;
            }

            var sum = peaks.Sum(item => item.Intensity);
            // A total below 1 is raised to 1, so very small totals are not blown up. For example,
            // intensities 0.2 and 0.3 (sum 0.5) become 20 and 30 rather than 40 and 60.
            if (sum < 1)
            {
                sum = 1;
            }
            // Each returned peak keeps only its m/z and scaled intensity; the other three
            // constructor values are set to 0.
            return peaks.Select(msPeak => new MSPeak(msPeak.MZ, multiplier * msPeak.Intensity / sum, 0, 0, 0))
                .ToList();
        }

        /// <summary>
        /// Pairs peaks based on proximity
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="expectedProfile"></param>
        /// <returns></returns>
        [Pure]
        public static IEnumerable<Tuple<MSPeak, MSPeak>> PairPeaks(this IEnumerable<MSPeak> observedProfile,
            IEnumerable<MSPeak> expectedProfile)
        {
            var expectedPeaks = expectedProfile.ToList();
            var observedPeaks = observedProfile.ToList();
            var results = new List<Tuple<MSPeak, MSPeak>>();

            if (expectedPeaks.Count == 0 || observedPeaks.Count == 0)
            {
                return results;
            }

            // If we have more than 1 peak, calculate the 90% the peak-to-peak distance
            // of the theoritical to use for checking proximity
            var isotopicDistance = 0.9;
            // With a single expected peak the threshold stays at 0.9 m/z units. Otherwise it is
            // 90% of the spacing of the first two expected peaks; for example, a spacing of 0.5
            // gives a threshold of 0.45.
            if (expectedPeaks.Count > 1)
            {
                isotopicDistance = 0.9 * (expectedPeaks[1].MZ - expectedPeaks[0].MZ);
            }

            foreach (var expetedPeak in expectedPeaks)
            {
                // Calculate min distance for a given peak
                var minDistance = observedPeaks.Min(peak => Math.Abs(peak.MZ - expetedPeak.MZ));
                // The first observed peak within 1e-8 of the minimum distance wins ties. It is
                // paired only if that distance is below the threshold, and one observed peak can
                // be paired with several expected peaks.
                var matchedObservedPeak = observedPeaks.FirstOrDefault(peak =>
                    Math.Abs(Math.Abs(peak.MZ - expetedPeak.MZ) - minDistance) < 1E-08 &&
                    Math.Abs(peak.MZ - expetedPeak.MZ) < isotopicDistance);

                if (matchedObservedPeak != null)
                {
                    // Each tuple holds the observed peak first and the expected peak second.
                    results.Add(new Tuple<MSPeak, MSPeak>(matchedObservedPeak, expetedPeak));
                }
            }

            return results;
        }

        public static List<MSPeak> ToProfilePeaks(this Dictionary<int, MSPeak> scoringMap)
        {
            // Keeps the non-negative isotope keys in the dictionary's enumeration order. It stops
            // at the first peak with zero intensity, so a gap cuts off every later isotope.
            return scoringMap.Where(kvp => kvp.Key >= 0).Select(kvp => kvp.Value).TakeWhile(p => p.Intensity > 0)
                .ToList();
        }

        public static Dictionary<int, MSPeak> ToPaddedPeakMap(this IsotopicProfile theoreticProfile,
            int relativeIFloor = 5, int maxRealIsotopes = 6, int negativeIsotopes = 3)
        {
            // Throws when the kept isotopes (at most maxRealIsotopes at or above the percent
            // floor) have a total intensity under 0.1, because a map built from them would be
            // empty or meaningless.
            if (theoreticProfile
                    .GetIsotopesAbovePercentIntensityCutoff(relativeIFloor)
                    .TakeWhile((p, i) => i < maxRealIsotopes)
                    .Sum(p => p.Intensity) < 0.1)
                throw new Exception("Theoretic isotopes have no intensity");

            // Real isotopes get keys 0 to n-1, in the order GetIsotopesAbovePercentIntensityCutoff
            // returns them.
            var realPeakMap = theoreticProfile
                .GetIsotopesAbovePercentIntensityCutoff(relativeIFloor)
                .TakeWhile((p, i) => i < maxRealIsotopes)
                .Select((p, i) => (peak: p, idx: i))
                .ToDictionary(t => t.idx, t => t.peak);
            // The spacing in m/z is the average unit spacing divided by the charge, so a 2+ ion
            // gets slots half as far apart as a 1+ ion.
            var distanceBetweenIsotopes = IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / theoreticProfile.Charge;
            // The loop starts at 1, so only negativeIsotopes - 1 slots are added; the default of 3
            // adds keys -1 and -2. Each is a zero-intensity peak placed below the monoisotopic
            // m/z.
            for (var i = 1; i < negativeIsotopes; i++)
            {
                var newMass = theoreticProfile.MonoIsotopicMZ - i * distanceBetweenIsotopes;
                realPeakMap[-i] = new MSPeak(newMass, 0, 0, 0, 0);
            }

            return realPeakMap;
        }

        /// <summary>
        /// Extracts a score map through the experimental data. If an isotope was not found in the experimental data
        /// the dictionary value will be a zero-intensity peak at the theoretic m/z.
        /// </summary>
        /// <param name="observedProfile"></param>
        /// <param name="theoreticProfile"></param>
        /// <param name="relativeIFloor">
        /// The relative lower intensity floor in percent (1-100). Default is 5.
        /// </param>
        /// <returns></returns>
        public static Dictionary<int, MSPeak> ToScoringPeakMap(this IsotopicProfile observedProfile,
            IsotopicProfile theoreticProfile,
            int relativeIFloor = 5, int maxRealIsotopes = 6, int negativeIsotopes = 3)
        {
            // The padded theoretical map sets the keys, so the scoring map always has the same
            // isotope indexes, negative slots included.
            var realPeakMap = ToPaddedPeakMap(theoreticProfile, relativeIFloor, maxRealIsotopes, negativeIsotopes);
            var scoringMap = new Dictionary<int, MSPeak>();
            foreach (var key in realPeakMap.Keys)
            {
                // An isotope that GetIsotope cannot find becomes a zero-intensity peak at the
                // theoretical m/z, so every key gets a value.
                scoringMap[key] =  observedProfile.GetIsotope(key) ?? new MSPeak(realPeakMap[key].MZ, 0,0,0,0);
            }
            
            return scoringMap;
        }
        
        public static IEnumerable<Tuple<MSPeak, MSPeak>> ExtractPeakPairs(this IsotopicProfile observedProfile,
            IsotopicProfile expectedProfile, int relativeFloor)
        {
            // Observed peaks and theoretical peaks above the floor are both sorted by m/z and then
            // paired by rank, not by how close their m/z values are.
            var observedPeaks = observedProfile.Peaks.OrderBy(p => p.MZ).ToList();
            var theoreticPeaks = expectedProfile.GetIsotopesAbovePercentIntensityCutoff(relativeFloor).OrderBy(p => p.MZ).ToList();
            // The pairs stop at the shorter list. Because this is an iterator, the sorting above
            // runs only when the result is first enumerated.
            for (var i = 0; i < Math.Min(observedPeaks.Count, theoreticPeaks.Count); i++)
            {
                yield return new Tuple<MSPeak, MSPeak>(observedPeaks[i], theoreticPeaks[i]);
            }
        }

        public static double PeakDensity(this IsotopicProfile profile,
            IList<MSPeak> sortedPeaks,
            double lowerOffset = -3,
            double upperOffset = 3)
        {
            // Swaps the arguments and forwards to the list-based overload, so both overloads
            // compute the same value.
            return PeakDensity(sortedPeaks, profile, lowerOffset, upperOffset);
        }

        public static double PeakDensity(this IList<MSPeak> sortedPeaks,
            IsotopicProfile featureProfile,
            double lowerOffset = -3,
            double upperOffset = 3)
        {
            // The window spans from lowerOffset to upperOffset around the monoisotopic m/z, which
            // is 3 m/z units on each side by default.
            var peaksInRange = sortedPeaks.GetPeaksInRange(new Range(featureProfile.MonoIsotopicMZ + lowerOffset,
                featureProfile.MonoIsotopicMZ + upperOffset));
            // Only profile peaks whose m/z exactly equals a peak in the window count toward the
            // denominator.
            var matchedPeaksSum = featureProfile.Where(obsPeak => peaksInRange.Any(otherPeak => otherPeak.MZ == obsPeak.MZ)).Sum(obsPeak=> obsPeak.Intensity);
            if (matchedPeaksSum == 0)
            {
                // NaN, instead of a division by zero, signals that none of the profile's intensity
                // was found in the window.
                return double.NaN;
            }
            // The numerator sums the window peaks that are not part of the profile. For example,
            // 40 of foreign intensity against 200 of matched profile intensity gives 0.2.
            var totalPeakSum = peaksInRange
                .Where(otherPeak => !featureProfile.Any(obsPeak => obsPeak.MZ == otherPeak.MZ))
                .Sum(otherPeak=>otherPeak.Intensity);
            return totalPeakSum / matchedPeaksSum;
        }

        public static float KLDivergence(this float[] P, float[] Q)
        {
            // Both arrays are compared position by position, so they must have the same length.
            if (P.Length != Q.Length)
                throw new ArgumentException("Samples are different sizes");

            var result = 0f;

            for (var i = 0; i < P.Length; i++)
            {
                // Absolute values are used, so negative entries count by their magnitude.
                var valueP = Math.Abs(P[i]);
                var valueQ = Math.Abs(Q[i]);
                if (valueP <= 0 && valueQ <= 0)
                {
                    continue;
                }

                // When P is zero the term becomes |ln(1/Q)|, so an entry present only in Q still
                // adds to the total.
                if (valueP <= 0)
                {
                    result += Math.Abs((float) Math.Log(1.0f / valueQ));
                    continue;
                }

                // When Q is zero the term becomes |P·ln P|, so the logarithm of zero is never
                // taken.
                if (valueQ <= 0)
                {
                    result += Math.Abs(valueP * (float) Math.Log(valueP));
                    continue;
                }

                // Each term is taken as an absolute value, so the sum can never go negative. For
                // example, P=0.5 and Q=0.25 add 0.5·ln 2 ≈ 0.347.
                result += Math.Abs(valueP * (float) Math.Log(valueP / valueQ));
            }

            return result;
        }

        /// <summary>
        /// Double-precision counterpart of the float overload, with the same term-by-term rules.
        /// </summary>
        public static double KLDivergence(this double[] P, double[] Q)
        {
            if (P.Length != Q.Length)
                throw new ArgumentException("Samples are different sizes");

            var result = 0D;

            for (var i = 0; i < P.Length; i++)
            {
                var valueP = Math.Abs(P[i]);
                var valueQ = Math.Abs(Q[i]);
                if (valueP <= 0 && valueQ <= 0)
                {
                    continue;
                }

                if (valueP <= 0)
                {
                    result += Math.Abs(Math.Log(1.0f / valueQ));
                    continue;
                }

                if (valueQ <= 0)
                {
                    result += Math.Abs(valueP * Math.Log(valueP));
                    continue;
                }
                
                result += Math.Abs(valueP * Math.Log(valueP / valueQ));
            }

            return result;
        }


        public static double[,] MinMaxScaleColumns(this double[,] matrix, bool inPlace = false)
        {
            // Without inPlace, a copy is scaled and the input matrix stays unchanged.
            var result = inPlace ? matrix : matrix.Copy();
            var numberOfColumns = matrix.GetLength(1);
            for (var i = 0; i < numberOfColumns; i++)
            {
                var values = result.GetColumn(i);
                var max = values.Max();
                var min = values.Min();
                // Each column is mapped to [0, 1] by (x - min) / range; for example, [2, 4, 6]
                // becomes [0, 0.5, 1]. A constant column has range 0, and each of its entries
                // becomes 0/0, which is NaN.
                var range = max - min;
                var minVector = new Vector<double>(min);
                var rangeVector = new Vector<double>(range);

                var index = 0;
                // The SIMD loop handles whole Vector<double> blocks, and the scalar loop below
                // finishes whatever is left or all of it when there is no acceleration.
                if (System.Numerics.Vector.IsHardwareAccelerated)
                {
                    for (; index <= values.Length - Vector<double>.Count; index += Vector<double>.Count)
                    {
                        var v = new Vector<double>(values, index);
                        var result1 = (v - minVector)/ rangeVector;
                        result1.CopyTo(values, index);
                    }
                }
                
                for (; index < values.Length; index++)
                {
                    values[index] = (values[index] - min) / range;

                }

                // GetColumn gives a separate array, so the scaled values must be written back into
                // the matrix.
                result.SetColumn(i, values);
            }

            return result;
        }
        
        /// <summary>
        /// Same scaling as the sequential overload, but each column runs as its own Parallel.For
        /// iteration under the given options.
        /// </summary>
        public static double[,] MinMaxScaleColumns(this double[,] matrix, ParallelOptions po,bool inPlace = false)
        {
            var result = inPlace ? matrix : matrix.Copy();
            var numberOfColumns = matrix.GetLength(1);
            Parallel.For(0, numberOfColumns, po, i =>
            {
                var values = result.GetColumn(i);
                var max = values.Max();
                var min = values.Min();
                var range = max - min;
                var minVector = new Vector<double>(min);
                var rangeVector = new Vector<double>(range);

                var index = 0;
                if (System.Numerics.Vector.IsHardwareAccelerated)
                {
                    // Any elements this vector loop leaves over are handled by the scalar loop
                    // that follows.
                    for (; index < values.Length - Vector<double>.Count; index += Vector<double>.Count)
                    {
                        var v = new Vector<double>(values, index);
                        var result1 = (v - minVector)/ rangeVector;
                        result1.CopyTo(values, index);
                    }
                }
                
                for (; index < values.Length; index++)
                {
                    values[index] = (values[index] - min) / range;

                }

                // Each iteration writes only its own column, so parallel iterations never write to
                // the same cells.
                result.SetColumn(i, values);   
           
            });
            

            return result;
        }
    }
}
