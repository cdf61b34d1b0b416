using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Processing.Steps
{
    /// <summary>
    /// A chromatographic (retention time) peak detector: the peaks of the chromatogram with their
    /// apex, bounds (apex plus and minus half the peak width) and area within the bounds.
    /// </summary>
    [Export]
    [Export(typeof(IChromatographicPeakDetection))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ChromatographicPeakDetection : PeakDetectionBase, IChromatographicPeakDetection
    {
        [ImportingConstructor]
        public ChromatographicPeakDetection(IEventAggregator eventAggregator) : base(eventAggregator)
        {
            Name = "Basic RT Peak Detector";
        }

        public IList<ChromatographicPeak> Execute(IXYData xyData)
        {
            var peaks = new List<ChromatographicPeak>();
            if (xyData == null || xyData.Count == 0)
            {
                return peaks;
            }

            foreach (var peak in GetDeconToolsPeaks(xyData).Where(p => p.Height > 0))
            {
                var start = peak.Position - peak.Width / 2;
                var end = peak.Position + peak.Width / 2;
                peaks.Add(new ChromatographicPeak(peak.Position, peak.Height, Area(xyData, start, end), start, end));
            }

            Output?.Publish("     " + peaks.Count + " chromatographic peaks found.");
            return peaks;
        }

        /// <summary>
        /// The trapezoid area under the points whose x lies within the bounds.
        /// </summary>
        private static double Area(IXYData xyData, double start, double end)
        {
            double area = 0;
            for (var i = 1; i < xyData.Count; i++)
            {
                if (xyData.XValues[i - 1] >= start && xyData.XValues[i] <= end)
                {
                    area += (xyData.XValues[i] - xyData.XValues[i - 1]) * (xyData.YValues[i] + xyData.YValues[i - 1]) / 2;
                }
            }

            return area;
        }
    }
}
