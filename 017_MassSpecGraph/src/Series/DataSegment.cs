using System.Diagnostics;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// A data segment has two X values and a single Y value.  This could be rendered as a horizontal line.
    /// </summary>
    [DebuggerDisplay("x1:{X1}, x2:{X2}, y:{Y}")]
    public class DataSegment : DataPoint
    {
        /// <summary>
        /// Gets or sets the X2 value of this data segment
        /// </summary>
        public double X2 { get; set; }

        /// <summary>
        /// X is used as the first X value of the segment.
        /// </summary>
        public DataSegment(double x1, double x2, double y) : base(x1, y) { X2 = x2; }

        /// <summary>
        /// Visible unless both ends lie on the same side outside the range. A segment spanning the
        /// whole range counts as visible; for example, with a range of 10 to 20, a segment from 5
        /// to 25 is visible, while one from 21 to 30 is not.
        /// </summary>
        public override bool IsVisible(DataRange visibleXRange)
        {
            return (!(this.X < visibleXRange.Start && this.X2 < visibleXRange.Start) &&
                    !(this.X > visibleXRange.End && this.X2 > visibleXRange.End));
        }
    }
}
