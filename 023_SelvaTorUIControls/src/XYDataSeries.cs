using MassSpecGraph.Series;
using SelvaTor.Core.Domain;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// Plots an x/y data set (spectrum, chromatogram, ...) as a MassSpecGraph series, titled after the
    /// data.
    /// </summary>
    public class XYDataSeries : PointSeries
    {
        public XYDataSeries(IXYData data)
            : base(data.Title, data.XValues, data.YValues)
        {
        }
    }
}
