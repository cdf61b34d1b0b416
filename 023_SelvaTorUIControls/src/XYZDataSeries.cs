using System.Collections.Generic;
using System.Linq;
using MassSpecGraph.Series;
using SelvaTor.Core.Domain;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// Plots points with a third value (shown as bubble size by default).
    /// </summary>
    public class XYZDataSeries : PointSeries3D
    {
        public XYZDataSeries(string title, IEnumerable<XYZPoint> points)
            : this(title, points.ToList())
        {
        }

        private XYZDataSeries(string title, IList<XYZPoint> points)
            : base(title, points.Select(p => p.X).ToList(), points.Select(p => p.Y).ToList(), points.Select(p => p.Z).ToList())
        {
        }
    }
}
