using System.Linq;
using MassSpecGraph.Series.Label;

namespace MassSpecGraph.Label
{
    /// <summary>
    /// Extracts the overlapping labels and process them individually
    /// </summary>
    internal class LabelOverlapHandler
    {
        /// <summary>
        /// This field is public and can be changed, so any caller can alter the threshold after
        /// construction.
        /// </summary>
        public double yOverlapThreshold = 0.25;

        public LabelOverlapHandler(double yOverlapThreshold)
        {
            this.yOverlapThreshold = yOverlapThreshold;
        }

        public void Execute(LabelCollection labels)
        {
            // The list is taken once here, so a label hidden later still stays in it; the
            // visibility check in the loop filters it out then.
            var overlappingLabels = labels.Where(item => item.LabelInfo != null && item.LabelInfo.IsVisible && item.LabelInfo.OverlappingLabels.Count > 0).ToList();

            for (var index = 0; index < overlappingLabels.Count; index++)
            {
                var current = overlappingLabels[index];

                // there could be a situation where by updating the offset for y we get in situation where a non-highlighted label collides with a highlighted one
                // to avoid such situations we need to check again
                if (overlappingLabels[index].LabelInfo.IsVisible)
                {
                    // Only the first overlapping label is looked at. Because screen Y grows
                    // downward, the taller peak is the one whose label gets lowered, by a fraction
                    // of the other label's height. For example, height 20 and threshold 0.25 give
                    // 5.
                    if (current.LabelInfo.PeakScreenPoint.Y < current.LabelInfo.OverlappingLabels.First().PeakScreenPoint.Y)
                    {
                        current.LabelInfo.YLabelOffset = current.LabelInfo.OverlappingLabels.First().DesiredHeight * yOverlapThreshold;
                    }
                    else
                    {
                        current.LabelInfo.OverlappingLabels.First().YLabelOffset = current.LabelInfo.DesiredHeight * yOverlapThreshold;
                    }
                }
            }
        }
    }
}
