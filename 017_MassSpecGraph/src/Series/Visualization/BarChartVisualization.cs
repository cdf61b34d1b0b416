/*
 * Bar chart drawing settings, defaulting to a transparent, zero-thickness border and a bar spacing
 * of 10, in units not fixed here.
 */
using System.Windows.Media;

namespace MassSpecGraph.Series.Visualization
{
    public class BarChartVisualization : VisualizationBase
    {
        public Brush BorderColor { get; set; }
        public double BorderThickness { get; set; }
        public double BarSpacing { get; set; }

        public BarChartVisualization()
        {
            //default values
            BorderColor = Brushes.Transparent;
            BorderThickness = 0;
            BarSpacing = 10;
        }
    }
}
