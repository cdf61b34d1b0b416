using System.Collections.Generic;
using System.Linq;
using MassSpecGraph.Axis;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Series.Label;
using MassSpecGraph.Series.Visualization;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// A group of <see cref="DataSegment"/> that can be display on a <see cref="MassSpecGraph.GraphControl"/>.
    /// </summary>
    public class SegmentSeries : SeriesBase
    {
        private double minimumXValue;
        private double maximumXValue;
        private double minimumYValue;
        private double maximumYValue;
        private double xValueRange;

        private IList<double> x1Values;
        private IList<double> x2Values;
        private IList<double> yValues;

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
        /// Starts from empty lists and copies the arguments in through AddDataPoints, so later
        /// edits to the caller's lists never reach the series. Replaces the line style set by the
        /// base constructor with a segment style.
        /// </summary>
        public SegmentSeries(IList<double> x1Values, IList<double> x2Values, IList<double> yValues)
        {
            this.x1Values = new List<double>();
            this.x2Values = new List<double>();
            this.yValues = new List<double>();
            VisualizationType = new LineSegmentPlotVisualization();
            AddDataPoints(x1Values, x2Values, yValues);
        }

        /// <summary>
        /// Add multiple <see cref="DataSegment"/>'s to the series.
        /// </summary>
        /// <param name="x1Values">The collection of <see cref="DataSegment.XFirst"/> values required to make a <see cref="DataSegment"/>.</param>
        /// <param name="x2Values">The collection of <see cref="DataSegment.XSecond"/> values required to make a <see cref="DataSegment"/>.</param>
        /// <param name="yValues">The collection of <see cref="DataSegment.Y"/> values required to make a <see cref="DataSegment"/>.</param>
        public void AddDataPoints(IList<double> x1Values, IList<double>x2Values, IList<double> yValues)
        {
            // Nothing is added and no event fires unless all three lists have values. An empty
            // list in any one makes the whole call a no-op.
            if (x1Values.Any() && x2Values.Any() && yValues.Any())
            {
                //add data
                this.x1Values = this.x1Values.Concat(x1Values).ToList();
                this.x2Values = this.x2Values.Concat(x2Values).ToList();
                this.yValues = this.yValues.Concat(yValues).ToList();

                //get step decimal palces based on range of values
                int xRounder = Calculator.GetStepDecimalPlaces(this.x1Values.Max() - this.x1Values.Min());
                int yRounder = Calculator.GetStepDecimalPlaces(this.yValues.Max() - this.yValues.Min());

                //evaluate the new min/max based on the full collection
                minimumXValue = Calculator.RoundToDecimalPlace(this.x1Values.Min(), xRounder);
                // The X range runs from the lowest start (x1) to the highest end (x2), so the full
                // width of every segment is covered. Only the minimums are rounded.
                maximumXValue = this.x2Values.Max();
                minimumYValue = Calculator.RoundToDecimalPlace(this.yValues.Min(), yRounder);
                maximumYValue = this.yValues.Max();
                // Uses the rounded minimum. For example, a minimum of 300 and a maximum of 1800
                // give 1500.
                xValueRange = maximumXValue - minimumXValue;
                OnSeriesDataChanged();
            }
        }

        /// <summary>
        /// Returns the <see cref="DataSegment"/> at the spcified index.
        /// </summary>
        public override DataPoint GetDataPoint(int index)
        {
            // The three lists are read at the same index, so each must hold at least index + 1
            // entries.
            return new DataSegment(x1Values[index], x2Values[index], yValues[index]);
        }

        /// <summary>
        /// Get the number of DataPoints in the series.
        /// </summary>
        public override int Count
        {
            // Count comes from x1Values alone.
            get { return x1Values != null ? x1Values.Count : 0; }
        }
    }
}
