/*
 * Stores x/y series as two parallel lists. The constructors either split points into the two lists
 * or copy the given sequences, and a null input gives an empty list. The KnownType attributes let
 * the data contract serializer handle mass spectra and ion chromatograms where an XYData is
 * declared. XYZPoint adds a third value to a point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A series of x/y values held as two parallel lists.
    /// </summary>
    public interface IXYData
    {
        IList<double> XValues { get; }
        IList<double> YValues { get; }
        int Count { get; }
        string Title { get; set; }
    }

    [DataContract(IsReference = true)]
    [KnownType(typeof(MassSpectrum))]
    [KnownType(typeof(IonChromatogram))]
    public class XYData : IXYData
    {
        public XYData()
        {
            XValues = new List<double>();
            YValues = new List<double>();
        }

        public XYData(IEnumerable<XYPoint> points)
        {
            // The points are turned into a list once, so the input is enumerated a single time to
            // fill both lists.
            var list = points?.ToList() ?? new List<XYPoint>();
            XValues = list.Select(p => p.X).ToList();
            YValues = list.Select(p => p.Y).ToList();
        }

        public XYData(IEnumerable<double> xValues, IEnumerable<double> yValues)
        {
            XValues = xValues?.ToList() ?? new List<double>();
            YValues = yValues?.ToList() ?? new List<double>();
        }

        [DataMember(Order = 0)]
        public IList<double> XValues { get; set; }

        [DataMember(Order = 1)]
        public IList<double> YValues { get; set; }

        /// <summary>
        /// Only XValues is counted, and a null XValues counts as 0.
        /// </summary>
        public int Count => XValues == null ? 0 : XValues.Count;

        [DataMember(Order = 2)]
        public string Title { get; set; }

        public override string ToString()
        {
            // Falls back to the type name when no title is set.
            return Title ?? base.ToString();
        }
    }

    /// <summary>
    /// A point with a third value (weight, bubble size, ...).
    /// </summary>
    [DataContract]
    public class XYZPoint : XYPoint
    {
        public XYZPoint()
        {
        }

        public XYZPoint(double x, double y, double z) : base(x, y)
        {
            Z = z;
        }

        [DataMember(Order = 2)]
        public double Z { get; set; }
    }
}
