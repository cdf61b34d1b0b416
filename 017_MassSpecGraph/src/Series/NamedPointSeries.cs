using System.Collections.Generic;
using System.Windows.Media;

using MassSpecGraph.Series.Visualization;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// A NamedPointSeries is a set of X,Y values that are labeled with a name along the X axis.
    /// Note:  This series type does not present methods to add the names or colors.  
    /// </summary>
    public class NamedPointSeries : PointSeries
    {
        /// <summary>
        /// Names, and colors when supplied, are indexed with the same positions as the X and Y
        /// lists, so they need at least as many entries as xValues.
        /// </summary>
        private IList<string> names;
        private IList<Brush> colors;   // colors will be displayed if present.
                                    //  it is assumed that they are parallel to the list of values.

        public NamedPointSeries(IList<string> names,
                                IList<double> xValues,
                                IList<double> yValues)
            : base(xValues, yValues)
        {
            this.names = names;
            // Named series are always shown as bar charts.
            base.VisualizationType = new BarChartVisualization();
        }

        public NamedPointSeries(IList<string> names,
                                IList<double> xValues,
                                IList<double> yValues,
                                IList<Brush> colors)
            : base(xValues, yValues)
        {
            this.names = names;
            this.colors = colors;
            base.VisualizationType = new BarChartVisualization();
        }

        /// <summary>
        /// A new NamedDataPoint is created on every call. Without colors the point gets a
        /// transparent color.
        /// </summary>
        public override DataPoint GetDataPoint(int index)
        {
            if (colors != null)
            {
                return new NamedDataPoint(names[index], xValues[index], yValues[index], colors[index]);
            }
            else
            {
                return new NamedDataPoint(names[index], xValues[index], yValues[index]);
            }
        }

        /// <summary>
        /// Count follows xValues only.
        /// </summary>
        public override int Count { get { return xValues != null ? xValues.Count : 0; } }
    }
}
