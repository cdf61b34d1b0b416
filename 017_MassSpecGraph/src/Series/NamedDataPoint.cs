using System.Diagnostics;
using System.Windows.Media;

namespace MassSpecGraph.Series
{
    [DebuggerDisplay("x:{X}, y:{Y}, name:{Name}")]
    public class NamedDataPoint : DataPoint
    {
        /// <summary>
        /// Gets or sets the name for this data point (displayed on the X axis)
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the color for this data point
        /// </summary>
        public Brush Color { get; set; }

        public NamedDataPoint(string name, double x, double y)
            : base(x, y)
        {
            this.Color = Brushes.Transparent;
            this.Name = name;
        }

        public NamedDataPoint(string name, double x, double y, Brush color)
            : base(x, y)
        {
            this.Color = color;
            this.Name = name;
        }

        /// <summary>
        /// Always returns true, so named points are never culled by the visible X range; every bar
        /// is kept.
        /// </summary>
        public override bool IsVisible(DataRange visibleXRange)
        {
            // named data points are always visible
            return true;
        }
    }
}
