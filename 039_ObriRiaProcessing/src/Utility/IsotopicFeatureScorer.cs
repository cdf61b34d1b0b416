/*
 * Scores how well an observed isotopic profile matches an expected one. AlignProfiles runs first
 * and pads each profile with the isotopes only the other one has. ScoreFeatureLocally then
 * normalises both intensity lists so that each sums to 100. From these it computes distance and
 * similarity measures, plus smoothed difference series for observed m/z and intensity that it
 * labels velocity, acceleration and jerk. KernelDerivative does not depend on the other two
 * methods.
 */
using Accord.Math;
using Accord.Math.Distances;
using Accord.Statistics.Testing;
using SelvaTor.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Domain;

namespace ObriRia.Processing.Utility
{
    public class IsotopicFeatureScorer
    {
        /// <summary>
        /// Each isotope index that one profile has and the other lacks gets a placeholder peak in
        /// the lacking list. The placeholder takes the m/z of the real peak and the negated
        /// intensity of the real peak. For example, if only the expected profile has isotope 2, at
        /// intensity 30, the observed list gains a peak at that m/z with intensity -30. Both lists
        /// are sorted by m/z, so equal positions line up by isotope when the two profiles share
        /// spacing.
        /// </summary>
        public (List<MSPeak> ObservedProfile, List<MSPeak> ExpectedProfile) AlignProfiles(IsotopicProfile observed, IsotopicProfile expected)
        {
            var missingExpectedPeaks = new List<MSPeak>();
            var missingObservedPeaks = new List<MSPeak>();
            for (var i = observed.FirstPeakIndex; i < observed.LastPeakIndex + 1; i++)
            { 
                // If we observe an isotope in the experimental, but it isn't expected in the profile, add it as a missing isotope to the expected
                if (observed.HasIsotope(i) && !expected.HasIsotope(i))
                {
                    missingObservedPeaks.Add(new MSPeak(observed[i].MZ, -observed[i].Intensity, 0, 0, 0));
                }
            }

            for (int i = expected.FirstPeakIndex; i < expected.LastPeakIndex + 1; i++)
            {
                // If we expect an isotope, but don't observe the isotope in the experimental, add it as a missing isotope to the observed
                if (expected.HasIsotope(i) && !observed.HasIsotope(i))
                {
                    missingExpectedPeaks.Add(new MSPeak(expected[i].MZ, -expected[i].Intensity, 0, 0, 0));
                }
            }


            var expandedObservedProfile = observed.Peaks.Concat(missingExpectedPeaks)
                .OrderBy(p => p.MZ)
                .ToList();

             var expandedExpectedProfile = expected.Peaks.Concat(missingObservedPeaks)
                 .OrderBy(p => p.MZ)
                 .ToList();

            return (expandedObservedProfile, expandedExpectedProfile);
        }

        /// <summary>
        /// Convolves X with [1, 0, -1] one, two and three times in succession. The first tuple
        /// element holds the single convolution, the second the double and the third the triple,
        /// whatever the element names say.
        /// </summary>
        public (double[] Iobs, double[] KA, double[] KD) KernelDerivative(double[] X)
        {
            var kernel = new double[] { 1, 0, -1 };
            var KA = X.Convolve(kernel, true);
            var KD = KA.Convolve(kernel, true);

            var KDD = KD.Convolve(kernel, true);
            
            return (KA, KD, KDD);
        }

        public IsotopicFeatureComponents ScoreFeatureLocally(IsotopicProfile observed, IsotopicProfile expected, double rt)
        {
            var observedExpected = AlignProfiles(observed, expected);

            var observedMZ = observedExpected.ObservedProfile.Select(x => x.MZ).ToArray();
            var expectedMZ = observedExpected.ExpectedProfile.Select(x => x.MZ).ToArray();

            var observedIntensities = observedExpected.ObservedProfile.Select(x => x.Intensity).ToArray();
            var expectedIntensities = observedExpected.ExpectedProfile.Select(x => x.Intensity).ToArray();

            var Iobs = observedIntensities;

            // Each intensity list is scaled to sum to 100, and any negative placeholders from
            // alignment count toward that sum. For example, observed [60, 40, -20] sums to 80 and
            // becomes [75, 50, -25]. A list that sums to zero gives non-finite values.
            Iobs = Accord.Math.Elementwise.Divide(Iobs, Matrix.Sum(Iobs));
            expectedIntensities = Accord.Math.Elementwise.Divide(expectedIntensities, Matrix.Sum(expectedIntensities));

            Iobs = Iobs.MultiplySIMD(100);
            expectedIntensities = expectedIntensities.MultiplySIMD(100);

            // The first kernel [0.25, 0.5, 0.25] smooths. The second, [0.25, -0.25], takes a
            // quarter-scaled difference of neighbours.
            var kernel = new double[] { 1, 2, 1 }.DivideSIMD(4);
            var firstKernel = new double[] { 1, -1 }.DivideSIMD(4);

            var KMZ = observedMZ;

            // With fewer than two points the m/z series is smoothed twice and then differenced.
            // Otherwise it is smoothed once and differenced, the first element is dropped and at
            // most Length - 1 elements are kept. The intensity velocity below follows the same
            // trimming.
            var KMZ3 = observedMZ.Length < 2 ?
                 KMZ.Convolve(kernel, true).Convolve(kernel, true).Convolve(firstKernel, true) :
                 KMZ.Convolve(kernel, true).Convolve(firstKernel, true)
                    .Skip(1)
                    .TakeWhile((x, i) => i < observedMZ.Length - 1)
                    .ToArray();

            var KI3 = Iobs.Length < 2 ?
                 Iobs.Convolve(kernel, true).Convolve(firstKernel, true) :
                 Iobs.Convolve(kernel, true).Convolve(firstKernel, true)
                    .Skip(1)
                    .TakeWhile((x, i) => i < Iobs.Length - 1)
                    .ToArray();            

            var KMZ2 = KMZ3;

            // KMZ4 is the intensity acceleration, a difference of KI3, and AI is the intensity
            // jerk. KMZ3_1 and AMZ are the m/z counterparts.
            var KMZ4 = KI3.Length < 2 ?
                KI3.Convolve(firstKernel, true) :
                KI3.Convolve(firstKernel, true).Skip(1).Take(KI3.Length - 2).ToArray();

            var KMZ3_1 = KMZ2.Length < 2 ?
               KMZ2.Convolve(firstKernel, true) :
               KMZ2.Convolve(firstKernel, true).Skip(1).Take(KMZ2.Length - 2).ToArray();

            var AI = KMZ4.Length < 2 ?
                KMZ4.Convolve(firstKernel, true) :
                KMZ4.Convolve(firstKernel, true).Take(KMZ4.Length - 2).ToArray();

            var AMZ = KMZ3_1.Length < 2 ?
                KMZ3_1.Convolve(firstKernel, true) :
                KMZ3_1.Convolve(firstKernel, true).Take(KMZ3_1.Length - 2).ToArray();

            var IFeature = new IsotopicFeatureComponents()
            {
                SAD = expectedIntensities.Select((e, i) => Math.Abs(e - Iobs[i])).Sum(),
                OERatio = (double)observed.Count / (double)expected.Count,
                IntensityCosine = new Cosine().Similarity(Iobs, expectedIntensities),
                IntensityKSTestP = new TwoSampleKolmogorovSmirnovTest(Iobs, expectedIntensities).PValue,
                Iexp = expectedIntensities,
                Iobs = Iobs,
                IAcceleration = KMZ4,
                IVelocity = KI3,                
                IJerk = AI,
                MZexp = expectedMZ,
                MZobs = observedMZ,                
                MZAcceleration = KMZ3_1,                
                MZVelocity = KMZ2,
                MZJerk = AMZ,
                RT = rt,
                Charge = expected.Charge
            };

            return IFeature;
        }



    }    
}
