// Stands in for the outside library DeconTools.Backend: its peak detector (DeconToolsPeakDetectorV2)
// and the peaks it finds, on profile and centroid data.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeconTools.Backend
{
    /// <summary>
    /// Where a peak is placed: Apex puts it on its highest point; Unknown is a peak not fitted
    /// by the detector.
    /// </summary>
    public enum PeakFitType
    {
        Apex,
        Unknown
    }

    /// <summary>
    /// Weird is profile data of no particular instrument; OrbitrapFT is data already reduced to
    /// centroids, each point a peak.
    /// </summary>
    public enum RawDataType
    {
        Weird,
        OrbitrapFT
    }

    public class Peak
    {
        public Peak(double position, double height, double width, double signalToNoise, double backgroundIntensity)
        {
            Position = position;
            Height = height;
            Width = width;
            SignalToNoise = signalToNoise;
            BackgroundIntensity = backgroundIntensity;
        }

        /// <summary>
        /// A peak built by hand from a centroid: the fit type and the m/z bounds the caller gives
        /// are not kept, nothing reads them back.
        /// </summary>
        public Peak(double position, double height, double width, double signalToNoise, PeakFitType fitType, double start, double end, double backgroundIntensity, double area)
            : this(position, height, width, signalToNoise, backgroundIntensity)
        {
        }

        public double Position { get; }
        public double Height { get; }

        /// <summary>
        /// Full width at half height; 0 for centroid data.
        /// </summary>
        public double Width { get; }

        public double SignalToNoise { get; }
        public double BackgroundIntensity { get; }
    }

    public class DeconToolsPeakDetectorV2
    {
        public double PeakToBackgroundRatio { get; set; } = 2.0;

        /// <summary>
        /// Peaks whose height over the noise is below this are dropped; 0 keeps all.
        /// </summary>
        public double SignalToNoiseThreshold { get; set; }

        public PeakFitType PeakFitType { get; set; } = PeakFitType.Apex;
        public RawDataType RawDataType { get; set; } = RawDataType.Weird;

        /// <summary>
        /// True when the data's baseline was already cut away, so its lowest remaining intensity is
        /// the background; otherwise the background is the median intensity.
        /// </summary>
        public bool IsDataThresholded { get; set; }

        /// <summary>
        /// Finds the peaks of x/y data sorted by x. Only positive intensities count. A peak must
        /// reach PeakToBackgroundRatio times the background and SignalToNoiseThreshold times the
        /// noise (the spread of the points below that level around the background, or the
        /// background itself where they do not spread). In profile data a peak is a local maximum
        /// inside the data; in centroid data every point is one.
        /// </summary>
        public List<Peak> FindPeaks(IList<double> xvalues, IList<double> yvalues)
        {
            var peaks = new List<Peak>();
            var count = Math.Min(xvalues.Count, yvalues.Count);
            var positive = yvalues.Take(count).Where(y => y > 0).OrderBy(y => y).ToList();
            if (positive.Count == 0)
                return peaks;

            var background = IsDataThresholded ? positive[0] : Median(positive);
            var threshold = background * PeakToBackgroundRatio;
            var baseline = positive.Where(y => y < threshold).ToList();
            var spread = baseline.Count > 1 ? Math.Sqrt(baseline.Average(y => (y - background) * (y - background))) : 0;
            var noise = spread > 0 ? spread : background;
            var centroid = RawDataType == RawDataType.OrbitrapFT;

            for (var i = 0; i < count; i++)
            {
                var height = yvalues[i];
                if (height <= 0 || height < threshold || height / noise < SignalToNoiseThreshold)
                    continue;
                if (!centroid && !IsLocalMaximum(yvalues, count, i))
                    continue;
                var width = centroid ? 0 : HalfHeightWidth(xvalues, yvalues, count, i);
                peaks.Add(new Peak(xvalues[i], height, width, height / noise, background));
            }
            return peaks;
        }

        private static double Median(IList<double> sorted)
        {
            var middle = sorted.Count / 2;
            return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
        }

        /// <summary>
        /// Higher than the point before and not lower than the one after, so a flat top counts
        /// once; the first and last points, whose other side is unseen, never count.
        /// </summary>
        private static bool IsLocalMaximum(IList<double> y, int count, int i)
        {
            return i > 0 && i < count - 1 && y[i] > y[i - 1] && y[i] >= y[i + 1];
        }

        /// <summary>
        /// The width where the peak falls to half its height, interpolated on each side; a side
        /// that never falls that low takes the other side's half width, and 0 when neither does.
        /// </summary>
        private static double HalfHeightWidth(IList<double> x, IList<double> y, int count, int apex)
        {
            var half = y[apex] / 2;
            var left = HalfWidthToward(x, y, count, apex, -1, half);
            var right = HalfWidthToward(x, y, count, apex, 1, half);
            if (double.IsNaN(left) && double.IsNaN(right))
                return 0;
            if (double.IsNaN(left))
                return 2 * right;
            if (double.IsNaN(right))
                return 2 * left;
            return left + right;
        }

        private static double HalfWidthToward(IList<double> x, IList<double> y, int count, int apex, int step, double half)
        {
            for (var i = apex + step; i >= 0 && i < count; i += step)
            {
                if (y[i] <= half)
                {
                    var inner = i - step;
                    var xHalf = x[inner] + (x[i] - x[inner]) * (y[inner] - half) / (y[inner] - y[i]);
                    return Math.Abs(xHalf - x[apex]);
                }
            }
            return double.NaN;
        }
    }
}
