using System;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using SelvaTor.Core.Domain;

namespace SelvaTor.Processing.Steps.Algorithms
{
    /// <summary>
    /// Savitzky-Golay smoothing of evenly spaced data: each point is replaced by the value at that
    /// point of the least-squares polynomial fitted over the window around it.
    /// </summary>
    public class SavitzkyGolaySmoother
    {
        /// <summary>
        /// The window holds this many points on each side together (an even count gets one more,
        /// so the point sits in the middle).
        /// </summary>
        public int PointsForSmoothing { get; set; } = 7;

        public int PolynomialOrder { get; set; } = 2;

        /// <summary>
        /// When false, negative smoothed values are set to 0.
        /// </summary>
        public bool NegativeValues { get; set; } = true;

        /// <summary>
        /// Near the ends the window is moved inward to stay inside the data and the polynomial is
        /// evaluated off its middle. X values are kept.
        /// </summary>
        public IXYData Smooth(IXYData xyData)
        {
            var count = xyData.Count;
            var window = Math.Min(count, 2 * (Math.Max(1, PointsForSmoothing) / 2) + 1);
            var order = Math.Max(0, Math.Min(PolynomialOrder, window - 1));
            if (count == 0 || order == window - 1)
                return new XYData(xyData.XValues.ToList(), xyData.YValues.ToList());

            // Row q holds the weights that give the fitted value at position q of the window.
            var weights = new double[window][];
            for (var q = 0; q < window; q++)
            {
                var vandermonde = Matrix<double>.Build.Dense(window, order + 1, (j, p) => Math.Pow(j - q, p));
                weights[q] = vandermonde.PseudoInverse().Row(0).ToArray();
            }

            var half = window / 2;
            var y = xyData.YValues;
            var smoothed = new double[count];
            for (var i = 0; i < count; i++)
            {
                var start = Math.Max(0, Math.Min(i - half, count - window));
                var w = weights[i - start];
                var value = 0d;
                for (var j = 0; j < window; j++)
                    value += w[j] * y[start + j];
                smoothed[i] = NegativeValues ? value : Math.Max(0, value);
            }

            return new XYData(xyData.XValues.ToList(), smoothed);
        }
    }
}
