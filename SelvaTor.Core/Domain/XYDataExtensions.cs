using System;

namespace SelvaTor.Core.Domain
{
    public static class XYDataExtensions
    {
        /// <summary>
        /// The area under the data between the range's bounds (trapezoids, with the curve cut at
        /// the bounds by linear interpolation); 0 where the data does not reach.
        /// </summary>
        public static double GetArea(this IXYData data, Range range)
        {
            if (data == null || data.Count < 2 || range == null) return 0;
            double area = 0;
            for (var i = 1; i < data.Count; i++)
            {
                double x0 = data.XValues[i - 1], x1 = data.XValues[i];
                double y0 = data.YValues[i - 1], y1 = data.YValues[i];
                var left = Math.Max(x0, range.Minimum);
                var right = Math.Min(x1, range.Maximum);
                if (right <= left || x1 <= x0) continue;
                double YAt(double x) => y0 + (y1 - y0) * (x - x0) / (x1 - x0);
                area += (YAt(left) + YAt(right)) / 2 * (right - left);
            }

            return area;
        }
    }
}
