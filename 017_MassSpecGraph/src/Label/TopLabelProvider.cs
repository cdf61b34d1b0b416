namespace MassSpecGraph.Label
{
    using System.Windows;
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Label;

    internal class TopLabelProvider : ILabelProvider
    {
        public void ProcessLabels(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            // Allows up to half a label's width or height of overlap before a label is hidden.
            var overlapDetector = new OverlapDetector(.5, .5);
            overlapDetector.Execute(labels, series, screenSize, visibleXRange, visibleYRange);

            // Every label inside the visible range is then shown again, which overrides the hiding
            // done by the overlap detector.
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

            var boundChecker = new BoundChecker();
            boundChecker.Execute(labels, screenSize);
        }

    }
}
