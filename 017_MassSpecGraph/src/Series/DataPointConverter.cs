using System.Windows;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Converts between data values and screen positions along an axis. Screen values are measured
    /// from the start of the axis (left edge for X, bottom edge for Y); ToScreenPoint flips Y into
    /// WPF's top-down coordinates.
    /// </summary>
    public static class DataPointConverter
    {
        /// <summary>
        /// For example, 150 on a 500 px axis showing 100..200 gives 250.
        /// </summary>
        public static double ToScreenValue(double dataValue, DataRange range, double screenLength)
        {
            return (dataValue - range.Start) / range.Delta * screenLength;
        }

        /// <summary>
        /// Length on screen of a data distance; for example, 20 on a 500 px axis showing 100..200
        /// gives 100.
        /// </summary>
        public static double ToScreenStepSize(double dataStep, DataRange range, double screenLength)
        {
            return dataStep / range.Delta * screenLength;
        }

        public static Point ToScreenPoint(DataPoint dataPoint, DataRange xRange, DataRange yRange, Size screenSize)
        {
            return new Point(ToScreenValue(dataPoint.X, xRange, screenSize.Width),
                             screenSize.Height - ToScreenValue(dataPoint.Y, yRange, screenSize.Height));
        }

        /// <summary>
        /// Inverse of ToScreenValue; for example, 50 px on a 500 px axis showing 100..200 gives 110.
        /// </summary>
        public static double ToDataPoint(double screenValue, double screenLength, DataRange range)
        {
            return range.Start + screenValue / screenLength * range.Delta;
        }
    }
}
