using System.Diagnostics;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Adds a third value, Z, to a point; used by bubble series.
    /// </summary>
    [DebuggerDisplay("x:{X}, y:{Y}, z:{Z}")]
    public class DataPoint3D : DataPoint
    {
        /// <summary>
        /// Gets or sets the Z value of this data point
        /// </summary>
        public double Z { get; set; }

        public DataPoint3D(double x, double y, double z) : base(x, y) { Z = z; }
    }
}
