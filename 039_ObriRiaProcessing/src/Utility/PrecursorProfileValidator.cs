/*
 * Decides whether an expected isotopic profile is supported by the peaks of a spectrum around a
 * selected precursor m/z. Up to six checks can be switched off one by one, and the numeric
 * properties set their thresholds. ValidateProfile returns false at the first enabled check that
 * fails. ScoreValidatedProfile runs every check and adds 0.166 for each one that passes or is
 * disabled. Both methods first narrow the peaks with FilterPeaks, and all but CheckSelectedPeak
 * look only at the narrowed list.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObriRia.Processing.Utility
{
    public class PrecursorProfileValidator
    {
        public bool ShouldCheckCharge { get; set; } = true;
        public bool ShouldCheckMonoisotopicExists { get; set; } = true;
        public bool ShouldCheckSelectedPeakIsInsideProfile { get; set; } = true;
        public bool ShouldCheckForeignCharges { get; set; } = true;
        public bool ShouldCheckIncomingOverlaps { get; set; } = true;
        public bool ShouldCheckSpectralComplexity { get; set; } = true;
        /// <summary>
        /// These bound the charge states tried by CheckForeignCharges, inclusive, so 1 through 8 by
        /// default.
        /// </summary>
        public int MinForeignCharge { get; set; } = 1;
        public int MaxForeignCharge { get; set; } = 8;
        /// <summary>
        /// This ratio serves two checks. A monoisotopic peak must exceed 20% of the most intense
        /// isotope to be required. Multiplied by 100, it is also the percent cutoff for the
        /// isotopes that CheckSpectralComplexity counts.
        /// </summary>
        public double MonoisotopicIntensityCutoffRatio { get; set; } = 0.20;
        public double MajorProfilePeaksIntensityCutoffRatio { get; set; } = 0.90;
        /// <summary>
        /// Peaks weaker than this fraction of the matched monoisotopic peak are ignored, both as
        /// foreign-charge evidence and as an incoming overlap.
        /// </summary>
        public double ForeignPeakIntensityCutoffRatio { get; set; } = 0.20;
        public double TotalForeignPeakIntensityMultiplier { get; set; } = 5;
        public double TotalSpectralComplexityIntensityMultiplier { get; set; } = 10;


        /// <summary>
        /// Null arguments throw, and an empty peak list fails at once. The checks then run in a
        /// fixed order and stop at the first failure, so later checks never see a profile that
        /// failed an earlier one.
        /// </summary>
        public bool ValidateProfile(IsotopicProfile expectedProfile,
            IList<MSPeak> existingPeaks,
            double selectedMz,
            double mzTolerance)
        {
            if (expectedProfile == null)
            {
                throw new ArgumentNullException(nameof(expectedProfile));
            }
            if (existingPeaks == null)
            {
                throw new ArgumentNullException(nameof(existingPeaks));
            }
            if (existingPeaks.Count == 0)
            {
                return false;
            }

            //Filter these peaks to the range around the expected profile and selected MZ
            IList<MSPeak> filteredPeaks = FilterPeaks(existingPeaks, expectedProfile, mzTolerance);

            if (ShouldCheckSelectedPeakIsInsideProfile)
            {
                if (!CheckSelectedPeak(expectedProfile, selectedMz, mzTolerance))
                {
                    return false;
                }
            }
            if (ShouldCheckCharge)
            {
                if (!CheckCharge(expectedProfile, filteredPeaks, selectedMz, mzTolerance))
                {
                    return false;
                }
            }
            if (ShouldCheckMonoisotopicExists)
            {
                if (!CheckMonoisotopicExists(expectedProfile, filteredPeaks, mzTolerance))
                {
                    return false;
                }
            }
            if (ShouldCheckForeignCharges)
            {
                if (!CheckForeignCharges(expectedProfile, filteredPeaks, mzTolerance))
                {
                    return false;
                }
            }
            if (ShouldCheckIncomingOverlaps)
            {
                if (!CheckIncomingOverlaps(expectedProfile, filteredPeaks, mzTolerance))
                {
                    return false;
                }
            }
            if (ShouldCheckSpectralComplexity)
            {
                if (!CheckSpectralComplexity(expectedProfile, filteredPeaks, selectedMz, mzTolerance))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// All six checks are evaluated, with no early exit. Disabled checks still add their share,
        /// so turning every check off gives the highest score, 6 × 0.166 = 0.996. An empty peak
        /// list scores 0.
        /// </summary>
        public double ScoreValidatedProfile(IsotopicProfile expectedProfile,
            IList<MSPeak> existingPeaks,
            double selectedMz,
            double mzTolerance)
        {
            if (expectedProfile == null)
            {
                throw new ArgumentNullException(nameof(expectedProfile));
            }
            if (existingPeaks == null)
            {
                throw new ArgumentNullException(nameof(existingPeaks));
            }

            double score = 0;

            if (existingPeaks.Count == 0)
            {
                return score;
            }

            //Filter these peaks to the range around the expected profile and selected MZ
            IList<MSPeak> filteredPeaks = FilterPeaks(existingPeaks, expectedProfile, mzTolerance);

            if (!ShouldCheckSelectedPeakIsInsideProfile || CheckSelectedPeak(expectedProfile, selectedMz, mzTolerance))
            {
                score += 0.166;
            }
            if (!ShouldCheckCharge || CheckCharge(expectedProfile, filteredPeaks, selectedMz, mzTolerance))
            {
                score += 0.166;
            }
            if (!ShouldCheckMonoisotopicExists || CheckMonoisotopicExists(expectedProfile, filteredPeaks, mzTolerance))
            {
                score += 0.166;
            }
            if (!ShouldCheckForeignCharges || CheckForeignCharges(expectedProfile, filteredPeaks, mzTolerance))
            {
                score += 0.166;
            }
            if (!ShouldCheckIncomingOverlaps || CheckIncomingOverlaps(expectedProfile, filteredPeaks, mzTolerance))
            {
                score += 0.166;
            }
            if (!ShouldCheckSpectralComplexity || CheckSpectralComplexity(expectedProfile, filteredPeaks, selectedMz, mzTolerance))
            {
                score += 0.166;
            }
            return score;
        }

        /// <summary>
        /// Passes only when the spectrum holds a peak within tolerance of the profile peak nearest
        /// the selected m/z, and another near the profile peak that follows it. Two matched peaks
        /// at the expected spacing support the profile's charge.
        /// </summary>
        public bool CheckCharge(IsotopicProfile expectedProfile, IList<MSPeak> existingPeaks,
            double selectedMz, double mzTolerance)
        {
            if (existingPeaks.Count == 0)
            {
                return false;
            }

            // On a tie in distance, the first such peak in Peaks order is chosen, using a 1e-8
            // slack.
            double closestPeakDistance = expectedProfile.Peaks.Min(peak => Math.Abs(selectedMz - peak.MZ));
            MSPeak closestPeak = expectedProfile.Peaks
                                                .First(peak => Math.Abs(Math.Abs(selectedMz - peak.MZ) - closestPeakDistance) <= 1e-8);
            bool chosenPeakFound = false;
            MSPeak nextPeak = null;
            // The successor is taken from enumerating the profile itself. If the closest peak is
            // the last one, nextPeak stays null and the check fails.
            foreach (var peak in expectedProfile)
            {
                if (peak == closestPeak)
                {
                    chosenPeakFound = true;
                }
                else if (chosenPeakFound)
                {
                    nextPeak = peak;
                    break;
                }
            }

            var hasExactMZPeak = existingPeaks.Any(peak => Math.Abs(peak.MZ - closestPeak.MZ) <= mzTolerance);
            var hasExactNextPeak = nextPeak != null ? existingPeaks.Any(peak => Math.Abs(peak.MZ - nextPeak.MZ) <= mzTolerance) : false;
            return hasExactMZPeak && hasExactNextPeak;
        }

        public bool CheckMonoisotopicExists(IsotopicProfile expectedProfile, IList<MSPeak> existingPeaks, double mzTolerance)
        {
            // The monoisotopic peak must be observed only if the profile predicts it to be
            // visible. A weak predicted monoisotope passes without a match.
            if (ProfileHasVisibleMonoisotopic(expectedProfile))
            {
                var hasExactMZPeak = existingPeaks.Any(peak => Math.Abs(peak.MZ - expectedProfile.MonoisotopicPeak.MZ) <= mzTolerance);

                if (!hasExactMZPeak)
                    return false;
            }

            return true;
        }

        public bool ProfileHasVisibleMonoisotopic(IsotopicProfile expectedProfile)
        {
            var majorPeakIntensity = expectedProfile.Max(item => item.Intensity);
            return expectedProfile.MonoisotopicPeak.Intensity > MonoisotopicIntensityCutoffRatio * majorPeakIntensity;
        }
        //We should be selecting the precursor in the isolation window
        public bool CheckSelectedPeak(IsotopicProfile expectedProfile, double selectedMz, double mzTolerance)
        {
            // The selected m/z must fall within tolerance of one of the isotopes that the profile
            // returns for a 90 percent total-intensity cutoff.
            return expectedProfile.GetIsotopesWithinTotalPercentIntensityCutoff(MajorProfilePeaksIntensityCutoffRatio * 100)
                                  .Any(peak => Math.Abs(peak.MZ - selectedMz) <= mzTolerance);
        }

        public bool CheckForeignCharges(IsotopicProfile expectedProfile,
            IList<MSPeak> existingPeaks,
            double mzTolerance)
        {
            // The intensity filter is anchored on the strongest observed peak at the monoisotopic
            // m/z. If none is found, every peak counts as possible evidence.
            MSPeak matchingMonoisotopicPeak = GetMostIntensePeakInRange(existingPeaks,
                                                                        expectedProfile.MonoIsotopicMZ - mzTolerance,
                                                                        expectedProfile.MonoIsotopicMZ + mzTolerance);

            IList<MSPeak> similarIntensityPeaks = matchingMonoisotopicPeak == null
                ? existingPeaks
                : existingPeaks.Where(peak => peak.Intensity >= matchingMonoisotopicPeak.Intensity * ForeignPeakIntensityCutoffRatio).ToList();

            // For each charge z in range, a peak one isotope spacing divided by z both below and
            // above the monoisotopic m/z suggests that it sits inside an envelope of charge z.
            // Both must be present to fail. The profile's own charge is also tried, so a strong
            // peak one spacing below the monoisotope fails it as well.
            for (int chargeState = MinForeignCharge; chargeState <= MaxForeignCharge; chargeState++)
            {
                double previousPeakMz = expectedProfile.MonoIsotopicMZ - ((double)IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / chargeState);
                double nextPeakMz = expectedProfile.MonoIsotopicMZ + ((double)IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / chargeState);

                var foreignChargeBalancedHalfPeakOccurs = similarIntensityPeaks.Any(peak => Math.Abs(peak.MZ - previousPeakMz) <= mzTolerance);
                var foreignChargeFirstHalfPeakOccurs = similarIntensityPeaks.Any(peak => Math.Abs(peak.MZ - nextPeakMz) <= mzTolerance);

                if (foreignChargeBalancedHalfPeakOccurs && foreignChargeFirstHalfPeakOccurs)
                {
                    return false;
                }
            }
            return true;
        }

        public bool CheckIncomingOverlaps(IsotopicProfile expectedProfile,
            IList<MSPeak> existingPeaks,
            double mzTolerance)
        {
            // Looks below the monoisotope, at the profile's charge spacing, for another envelope
            // running into this one. The strongest peak within tolerance is used at each position.
            MSPeak monoIsotope = GetMostIntensePeakInRange(existingPeaks,
                                                           expectedProfile.MonoIsotopicMZ - mzTolerance,
                                                           expectedProfile.MonoIsotopicMZ + mzTolerance);
            //if no mono, the profile cannot overlap
            if (monoIsotope == null)
            {
                return true;
            }

            //positive charge means we work within the higher MZ of the overlapping mixture
            double incomingOverlapPeakMz = expectedProfile.MonoIsotopicMZ - ((double)IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / expectedProfile.Charge);
            // A missing or weak peak one spacing below passes at once, without checking positions
            // further down.
            var firstOverlappingPeak = GetMostIntensePeakInRange(existingPeaks,
                incomingOverlapPeakMz - mzTolerance,
                incomingOverlapPeakMz + mzTolerance);

            //if nothing between the two peaks, likely trailing the previous feature. (some noise between)
            //this is enough to discount without needing to check lesser peaks
            if (firstOverlappingPeak == null || firstOverlappingPeak.Intensity < (monoIsotope.Intensity * ForeignPeakIntensityCutoffRatio))
            {
                return true;
            }

            //now we have at least one intense peak in an overlap.
            double thirdIsotopeMz = expectedProfile.MonoIsotopicMZ - 2 * ((double)IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / expectedProfile.Charge);
            // If the peak two or three spacings below is absent, the check passes.
            var thirdIsotope = GetMostIntensePeakInRange(existingPeaks,
                thirdIsotopeMz - mzTolerance,
                thirdIsotopeMz + mzTolerance);

            if (thirdIsotope == null)
            {
                return true;
            }

            double fourthIsotopeMz = expectedProfile.MonoIsotopicMZ - 3 * ((double)IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / expectedProfile.Charge);
            var fourthIsotope = GetMostIntensePeakInRange(existingPeaks,
                fourthIsotopeMz - mzTolerance,
                fourthIsotopeMz + mzTolerance);

            if (fourthIsotope == null)
            {
                return true;
            }

            //now we have an intense peak with at least three isotopes found around it
            //we can discount the possibility of being a tail-end
            if (fourthIsotope.Intensity < thirdIsotope.Intensity &&
                thirdIsotope.Intensity < firstOverlappingPeak.Intensity)
            {
                // Intensities rise steadily toward the monoisotope across the three lower
                // positions, so the check fails outright.
                return false;
            }

            //we must heavily score if there is an intense peak that echoes the isotope distribution from the current profile space
            List<MSPeak> matchingIsotopicPeaks = new List<MSPeak>();
            // The observed peaks matching the profile's isotopes past its maximum, down to the 5
            // percent cutoff, form the reference sum.
            foreach (var peak in expectedProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(5))
            {
                var actualPeak = GetMostIntensePeakInRange(existingPeaks, peak.MZ - mzTolerance, peak.MZ + mzTolerance);
                if (actualPeak != null)
                {
                    matchingIsotopicPeaks.Add(actualPeak);
                }
            }

            var sumIntensitieMatchingIsotopicPeaks = matchingIsotopicPeaks.Count > 0 ? matchingIsotopicPeaks.Sum(peak => peak.Intensity) : 0;

            //predicated on intensity of the local maximum peaks themselves
            var sumIntensityLocalMaxIsotopicPeaks = firstOverlappingPeak.Intensity + thirdIsotope.Intensity + fourthIsotope.Intensity;

            // For example, lower peaks of 100 + 60 + 40 = 200 against a matched sum of 50 pass,
            // since 200 ≤ 5 × 50. With a matched sum of 30 they fail, since 200 > 150.
            return sumIntensityLocalMaxIsotopicPeaks <= (TotalForeignPeakIntensityMultiplier * sumIntensitieMatchingIsotopicPeaks);
        }

        public bool CheckSpectralComplexity(IsotopicProfile expectedProfile,
            IList<MSPeak> existingPeaks,
            double selectedMz,
            double mzTolerance)
        {
            var expectedPeaks = expectedProfile.GetIsotopesAbovePercentIntensityCutoff(MonoisotopicIntensityCutoffRatio * 100).ToList();

            // A spectrum peak near several expected isotopes is still counted once. The match here
            // uses strict less-than, unlike the ≤ in the other checks.
            var sumIntensitieExpectedIsotopicPeaks = existingPeaks.Where(peak => expectedPeaks.Any(exp => Math.Abs(exp.MZ - peak.MZ) < mzTolerance) )
                                                                  .Sum(peak => peak.Intensity);

            // The window runs from 1 below to 2 above the selected m/z, both ends included.
            var sumIntensitieWindowPeaks = existingPeaks.Where(peak => peak.MZ >= (selectedMz - 1) && peak.MZ <= (selectedMz + 2))
                                                        .Sum(peak => peak.Intensity);

            // For example, a window sum of 800 over an expected sum of 100 gives 8 and passes,
            // while an expected sum of 50 gives 16 and fails. An expected sum of zero makes the
            // ratio infinite or NaN, so the check fails.
            return (sumIntensitieWindowPeaks / sumIntensitieExpectedIsotopicPeaks) < TotalSpectralComplexityIntensityMultiplier;
        }

        private IEnumerable<MSPeak> GetPeaksInRange(IList<MSPeak> peaks, double startMz, double stopMz)
        {
            // The range bounds are dummy peaks that carry only an m/z and are compared with
            // MSPeak.MZComparer.
            return peaks.GetRange(new MSPeak(startMz, 0, 0, 0, 0), new MSPeak(stopMz, 0, 0, 0, 0), MSPeak.MZComparer);
        }

        private MSPeak GetMostIntensePeakInRange(IList<MSPeak> peaks, double startMz, double stopMz)
        {
            return GetPeaksInRange(peaks, startMz, stopMz).OrderByDescending(peak => peak.Intensity).FirstOrDefault();
        }

        private IList<MSPeak> FilterPeaks(IList<MSPeak> existingPeaks, IsotopicProfile expectedProfile, double mzTolerance)
        {
            var filteredPeaks = new List<MSPeak>(existingPeaks);
            // Only the first peak is compared. The list is narrowed only when that peak lies more
            // than 5 below the monoisotopic m/z, and otherwise every peak is kept in a copy.
            double closestPeakDistance = expectedProfile.MonoIsotopicMZ - existingPeaks.First().MZ;

            if (closestPeakDistance > 5.0)
            {
                //remove peaks that are too large for this isotopic profile
                MSPeak lastValidPeak = expectedProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(1).Last();
                double maxPeakMz = lastValidPeak.MZ;
                // The kept range is 3 + tolerance below the monoisotope up to 3 + tolerance above
                // the last isotope at the 1 percent cutoff. For example, with the monoisotope at
                // 800, the last isotope at 803 and tolerance 0.01, peaks from 796.99 to 806.01
                // remain.
                filteredPeaks = GetPeaksInRange(existingPeaks, expectedProfile.MonoIsotopicMZ - 3 - mzTolerance, maxPeakMz + 3 + mzTolerance).ToList();
            }

            return filteredPeaks;
        }
    }
}
