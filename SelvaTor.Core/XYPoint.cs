/*
 * Holds a serializable x/y pair. The DataMember orders put X before Y in the contract, and the
 * parameterless constructor leaves both at 0.
 */
using System.Runtime.Serialization;

namespace SelvaTor.Core
{
    /// <summary>
    /// One data point of an x/y series.
    /// </summary>
    [DataContract]
    public class XYPoint
    {
        public XYPoint()
        {
        }

        public XYPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        [DataMember(Order = 0)]
        public double X { get; set; }

        [DataMember(Order = 1)]
        public double Y { get; set; }

        public override string ToString()
        {
            return $"({X}, {Y})";
        }
    }
}
