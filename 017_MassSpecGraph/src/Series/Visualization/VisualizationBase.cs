using System.Runtime.Serialization;
using System.Windows.Media;

namespace MassSpecGraph.Series.Visualization
{
    /// <summary>
    /// Contains the required methods and properties to draw a graph.
    /// </summary>
    public abstract class VisualizationBase
    {
        /// <summary>
        /// Represents the color that this visualization should be.
        /// </summary>
        public Brush Color { get; set; }
        /// <summary>
        /// Represents the color that the visualization should be when dimmed.
        /// </summary>
        [IgnoreDataMember]
        public double DimmedPercentage { get; set; }

        public VisualizationBase()
        {
            // A new visualization stays transparent until Color is set.
            Color = Brushes.Transparent;
            // This is a fraction, not a percent: 0.25 means 25 percent.
            DimmedPercentage = 0.25;
        }
    }
}
