/*
 * Scatter plot settings; each point defaults to a circle of size 2, in units this code does not
 * fix.
 */
namespace MassSpecGraph.Series.Visualization
{
    public class ScatterPlotVisualization : VisualizationBase
    {
        public PointShape PointShape { get; set; }
        public double PointSize { get; set; }

        public ScatterPlotVisualization()
        {
            PointSize = 2;
            PointShape = PointShape.Circle;
        }
    }
}
