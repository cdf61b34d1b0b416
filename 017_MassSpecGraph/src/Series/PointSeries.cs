using System.Collections.Generic;
using System.Linq;

using MassSpecGraph.Axis;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// A group of <see cref="DataPoint"/> that can be display on a <see cref="MassSpecGraph.GraphControl"/>.
    /// </summary>
    public class PointSeries : SeriesBase
    {
        private double minimumXValue;
        private double maximumXValue;
        private double minimumYValue;
        private double maximumYValue;
        private double xValueRange;

        protected IList<double> xValues;
        protected IList<double> yValues;
        
        /// <summary>
        /// Get the lowest x value
        /// </summary>
        public override double MinimumXValue
        {
            get { return minimumXValue; }
        }

        /// <summary>
        /// Get the highest x value
        /// </summary>
        public override double MaximumXValue
        {
            get { return maximumXValue; }
        }

        /// <summary>
        /// Get the lowest y value
        /// </summary>
        public override double MinimumYValue
        {
            get { return minimumYValue; }
        }

        /// <summary>
        /// Get the highest y value
        /// </summary>
        public override double MaximumYValue
        {
            get { return maximumYValue; }
        }

        /// <summary>
        /// Get the range between the lowest x value and the highest x value
        /// </summary>
        public override double XValueRange
        {
            get { return xValueRange; }
        }

        /// <summary>
        /// Replaces the line style already set by the base constructor with a fresh instance of the
        /// same type.
        /// </summary>
        public PointSeries()
        {
            xValues = new List<double>();
            yValues = new List<double>();
            VisualizationType = new LinePlotVisualization();
        }

        public PointSeries(IList<double> xValues, IList<double> yValues) : this()
        {
            AddDataPoints(xValues, yValues);
        }

        public PointSeries(string label, IList<double> xValues, IList<double> yValues) : this(xValues, yValues)
        {
            this.Title = label;
        }

        /// <summary>
        /// Assigns the field directly, so the PeakList setter and its SeriesDataChanged are
        /// bypassed. No handler can be attached yet.
        /// </summary>
        public PointSeries(IList<double> xValues, IList<double> yValues, LabelCollection peakList) : this(xValues, yValues)
        {
            this.peakList = peakList;
        }

        public PointSeries(string label, IList<double> xValues, IList<double> yValues, LabelCollection peakList) : this(label, xValues, yValues)
        {
            this.peakList = peakList;
        }

        /// <summary>
        /// Add multiple <see cref="DataPoint"/>'s to the series.
        /// </summary>
        /// <param name="xValues">The collection of <see cref="DataPoint.X"/> values required to make a <see cref="DataPoint"/>.</param>
        /// <param name="yValues">The collection of <see cref="DataPoint.Y"/> values required to make a <see cref="DataPoint"/>.</param>
        public void AddDataPoints(IList<double> xValues, IList<double> yValues)
        {
            // An empty x or y list makes the call a no-op with no event. A null list throws from
            // Any().
            if (xValues.Any() && yValues.Any())
            {
                //add data
                this.xValues = this.xValues.Concat(xValues).ToList();
                this.yValues = this.yValues.Concat(yValues).ToList();

                //get step decimal palces based on range of values
                int xRounder = Calculator.GetStepDecimalPlaces(this.xValues.Max() - this.xValues.Min());
                int yRounder = Calculator.GetStepDecimalPlaces(this.yValues.Max() - this.yValues.Min());

                //evaluate the new min/max based on the full collection
                minimumXValue = Calculator.RoundToDecimalPlace(this.xValues.Min(), xRounder);
                maximumXValue = this.xValues.Max();
                minimumYValue = Calculator.RoundToDecimalPlace(this.yValues.Min(), yRounder);
                maximumYValue = this.yValues.Max();
                // For example, a rounded minimum of 200 and a maximum of 1500 give 1300.
                xValueRange = maximumXValue - minimumXValue;
                OnSeriesDataChanged();
            }
        }

        /// <summary>
        /// Returns the <see cref="DataPoint"/> at the spcified index.
        /// </summary>
        public override DataPoint GetDataPoint(int index)
        {
            // The x and y lists are paired by index.
            return new DataPoint(xValues[index], yValues[index]);
        }

        /// <summary>
        /// Get the number of DataPoints in the series.
        /// </summary>
        public override int Count
        {
            get { return xValues != null ? xValues.Count : 0; }
        }
    }
}
