/*
 * Holds parallel lists of X, Y and Z values for a bubble-plot series and keeps cached axis bounds
 * that are recomputed whenever points are appended. Each constructor chains to the parameterless
 * one, which creates empty lists and the bubble visualization, then appends any supplied values
 * through AddDataPoints, which raises the series-changed notification. GetDataPoint pairs the
 * three lists by index into a DataPoint3D, and Count follows the X list.
 */
using System.Collections.Generic;
using System.Linq;
using MassSpecGraph.Axis;
using MassSpecGraph.Series.Visualization;

namespace MassSpecGraph.Series
{
    public class PointSeries3D : SeriesBase
    {
        #region Private Members

        /// <summary>
        /// Cached bounds stay 0 until the first AddDataPoints call that appends values, and are
        /// only refreshed there.
        /// </summary>
        private double minimumXValue = 0;
        private double maximumXValue = 0;

        private double minimumYValue = 0;
        private double maximumYValue = 0;

        /// <summary>
        /// Span between the exact cached maximum X and the rounded minimum X.
        /// </summary>
        private double xValueRange;

        #endregion
        #region Public Properties

        public override double MinimumXValue { get { return minimumXValue; } }
        public override double MaximumXValue { get { return maximumXValue; } }

        public override double MinimumYValue { get { return minimumYValue; } }
        public override double MaximumYValue { get { return maximumYValue; } }

        public override double XValueRange { get { return xValueRange; } }
        #endregion

        #region Data Protected Properties
        protected IList<double> xValues;
        protected IList<double> yValues;
        protected IList<double> zValues;
        #endregion

        #region Constructors

        public PointSeries3D()
        {
            xValues = new List<double>();
            yValues = new List<double>();
            zValues = new List<double>();
            VisualizationType = new BubblePlotVisualization();
        }

        /// <summary>
        /// Chaining to this() first ensures the lists exist before the values are appended.
        /// </summary>
        public PointSeries3D(IList<double> xValues, IList<double> yValues, IList<double> zValues)
            : this()
        {
            AddDataPoints(xValues, yValues, zValues);
        }

        public PointSeries3D(string label, IList<double> xValues, IList<double> yValues, IList<double> zValues)
            : this(xValues, yValues, zValues)
        {

            this.Title = label;
        }

        public PointSeries3D(IList<double> xValues, IList<double> yValues,IList<double> zValues, Label.LabelCollection peakList)
            : this(xValues, yValues, zValues)
        {
            // The inherited peakList is assigned only after the data has been appended.
            this.peakList = peakList;
        }

        public PointSeries3D(string label, IList<double> xValues, IList<double> yValues,
                             IList<double> zValues, Label.LabelCollection peakList)
            : this(label, xValues, yValues, zValues)
        {
            this.peakList = peakList;
        }
        #endregion

        #region Helper Methods
        public void AddDataPoints(IList<double> xValues, IList<double> yValues, IList<double> zValues)
        {
            // Appends only when all three lists have at least one item; otherwise the call changes
            // nothing and raises no notification. Appending builds new lists, so with 3 stored
            // points and 2 new ones each field becomes a new 5-item list.
            if (xValues.Any() && yValues.Any() && zValues.Any())
            {
                this.xValues = this.xValues.Concat(xValues).ToList();
                this.yValues = this.yValues.Concat(yValues).ToList();
                this.zValues = this.zValues.Concat(zValues).ToList();

                // Both minimums are rounded to a decimal-place count that Calculator derives from
                // the span of all stored values, while the maximums are kept exact, so the bounds
                // describe the whole data set and not just the appended values.
                int ndxStepDecimalPlaces = Calculator.GetStepDecimalPlaces(
                   this.xValues.Max() - this.xValues.Min());
                int ndyStepDecimalPlaces = Calculator.GetStepDecimalPlaces(
                    this.yValues.Max() - this.yValues.Min());
                minimumXValue = Calculator.RoundToDecimalPlace(this.xValues.Min(), ndxStepDecimalPlaces);
                maximumXValue = this.xValues.Max();
                minimumYValue = Calculator.RoundToDecimalPlace(this.yValues.Min(), ndyStepDecimalPlaces);
                maximumYValue = this.yValues.Max();
                xValueRange = maximumXValue - minimumXValue;
                OnSeriesDataChanged();
            }
        }

        public override DataPoint GetDataPoint(int index)
        {
            // The index must be valid for all three lists, which are read at the same position.
            return new DataPoint3D(xValues[index], yValues[index], zValues[index]);
        }

        public override int Count { get { return xValues != null ? xValues.Count : 0; } }
        #endregion
    }
}
