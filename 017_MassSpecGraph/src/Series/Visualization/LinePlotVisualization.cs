/*
 * Line plot settings; thickness defaults to 0.5, and new PointSeries objects start with this
 * visualization.
 */
namespace MassSpecGraph.Series.Visualization
{
    public class LinePlotVisualization : VisualizationBase
    {
        public double Thickness { get; set; }

        public LinePlotVisualization()
        {
            // default values
            Thickness = 0.5;
        }
    }
}
