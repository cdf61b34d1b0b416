/*
 * Line segment plot settings; thickness defaults to 1, and each SegmentSeries starts with this
 * visualization.
 */
namespace MassSpecGraph.Series.Visualization
{
    public class LineSegmentPlotVisualization : VisualizationBase
    {
        public double Thickness { get; set; }

        public LineSegmentPlotVisualization()
        {
            // default values
            Thickness = 1;
        }
    }
}
