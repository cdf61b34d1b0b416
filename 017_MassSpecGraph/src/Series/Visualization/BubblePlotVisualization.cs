/*
 * Bubble plot settings; the largest bubble size defaults to 32.
 */
namespace MassSpecGraph.Series.Visualization
{
    public class BubblePlotVisualization : VisualizationBase
    {
        public double MaximumBubbleSize { get; set; }

        public BubblePlotVisualization()
        {
            MaximumBubbleSize = 32;
        }
    }
}
