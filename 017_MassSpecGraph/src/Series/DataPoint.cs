/*
 * Holds one x/y sample and tests whether its X falls inside a given visible X range.
 */
using System.Diagnostics;
namespace MassSpecGraph.Series
{
    [DebuggerDisplay("x:{X}, y:{Y}")]
    public class DataPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
        public DataPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
        public virtual bool IsVisible(DataRange visibleXRange)
        {
            // Both ends are inclusive, so an X equal to Start or End counts as visible.
            return ((X >= visibleXRange.Start) && (X <= visibleXRange.End));
        }
    }
}
