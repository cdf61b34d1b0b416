/*
 * Lays out top labels. Labels inside the visible X range, bounds included, that already have a
 * LabelInfo are marked visible. An OverlapDetector with both thresholds at one half then hides
 * crowded labels, and a BoundChecker runs on the result with the screen size.
 */
namespace MassSpecGraph.Label
{
    using System.Windows;
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Label;

    internal class TopLabelProvider : ILabelProvider
    {
        public void ProcessLabels(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            // Every label inside the visible range is shown first; the overlap detector below then
            // hides the ones that overlap.
            foreach (var label in labels)
            {
                if (label.X >= visibleXRange.Start && label.X <= visibleXRange.End)
                {
                    if (label.LabelInfo != null) 
                    {
                        label.LabelInfo.IsVisible = true;
                    }
                }
            }

            var overlapDetector = new OverlapDetector(.5, .5);
            overlapDetector.Execute(labels, series, screenSize, visibleXRange, visibleYRange);

            var boundChecker = new BoundChecker();
            boundChecker.Execute(labels, screenSize);
        }

    }
}
