/*
 * Compares an observed precursor peak pattern with an expected one through six agreement measures
 * held in a value type. The pair constructor runs each side through NormalizeSum and passes the
 * intensities, in pair order, to the array constructor. That constructor fills every measure and
 * substitutes a fixed worst-case value whenever a calculation throws. ToArray hands the measures
 * out in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using Accord.Math.Distances;
using Accord.Statistics;
using Accord.Statistics.Testing;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Domain;

namespace CrossLink.Processing.Steps.Scoring
{
    public struct PrecursorMatchScores
    {

        public double SAD { get; set; }
        public double Cosine { get; set; }
        public double P { get; set; }
        public double KS { get; set; }
        public double KL { get; set; }
        public double Pearson { get; set; }

        public PrecursorMatchScores(List<(MSPeak Observed, MSPeak Expected)> paired)
            :this(
                 paired.Select(t => t.Observed).ToList().NormalizeSum().Select(pk => pk.Intensity).ToArray(), 
                 paired.Select(t => t.Expected).ToList().NormalizeSum().Select(pk => pk.Intensity).ToArray())
        {
            
        }

        public PrecursorMatchScores(double[] observedIntensities, double[] expectedIntensities)
        {
            // Fewer than two expected peaks leave no degrees of freedom for the chi-square test,
            // so every measure gets its fallback: 0 for the p-values and similarities, 500 for the
            // two distances.
            var degreesOfFreedom = expectedIntensities.Length - 1;
            if (degreesOfFreedom < 1)
            {
                P = 0;
                Cosine = 0;
                SAD = 500;
                KS = 0;
                KL = 500;
                Pearson = 0;
            }
            else
            {

                try
                {
                    var chisq = new ChiSquareTest(expectedIntensities, observedIntensities, degreesOfFreedom);
                    // Each measure is cast to float before being stored, so the double properties
                    // carry single precision.
                    P = (float)chisq.PValue;
                }
                catch
                {
                    P = 0;
                }

                try
                {
                    Cosine = (float)new Cosine().Similarity(expectedIntensities, observedIntensities);
                }
                catch
                {
                    Cosine = 0;
                }

                SAD = 0;

                // The loop runs over the expected length, so the observed array must be at least
                // as long; observed 0.6 and 0.4 against expected 0.5 and 0.5 give SAD = 0.1 + 0.1
                // = 0.2.
                for (var i = 0; i < expectedIntensities.Length; i++)
                {
                    SAD += (float)System.Math.Abs(observedIntensities[i] - expectedIntensities[i]);
                }

                try
                {
                    var test = new TwoSampleKolmogorovSmirnovTest(observedIntensities, expectedIntensities);
                    KS = (float)test.PValue;
                }
                catch
                {
                    KS = 0;
                }

                try
                {
                    this.KL = (float)PrecursorHelper.KLDivergence(observedIntensities, expectedIntensities);
                }
                catch
                {
                    KL = 500;
                }

                try
                {
                    this.Pearson = (float)new PearsonCorrelation().Similarity(expectedIntensities, observedIntensities);
                    // Negative correlation is clipped to 0, so anti-correlated patterns score the
                    // same as uncorrelated ones.
                    if (this.Pearson < 0)
                    {
                        this.Pearson = 0;
                    }
                }
                catch
                {
                    Pearson = 0;
                }
            }
        }

        /// <summary>
        /// The order is Pearson, Cosine, P, KS, SAD, KL, unlike the property order, and readers of
        /// the array must index by this position.
        /// </summary>
        public double[] ToArray()
        {
            return new[]
                       {
                           this.Pearson,
                           this.Cosine,
                           this.P,
                           this.KS,
                           this.SAD,
                           this.KL
                       };
        }
    }
}
