/*
 * Decides which labels to show by hiding those outside the visible X range or too close to a label
 * already shown on screen. Execute builds a fresh LabelInfo for each label, measuring either a
 * custom view or the formatted X value. It walks the labels in list order and tests each one
 * against a list of accepted labels. ExecuteSecondPass repeats the walk over labels that are still
 * visible, reusing their existing LabelInfo. Both passes rely on labels in ascending X order:
 * FindFirstPeak skips to the first label at or past the visible start, and the overlap scan stops
 * at the first accepted label that ends before the new one.
 */
namespace MassSpecGraph.Label
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Label;

    internal class OverlapDetector
    {
        /// <summary>
        /// Fraction of an earlier label's width, measured from its left edge, within which a new
        /// label counts as overlapping. The constructor always replaces this default.
        /// </summary>
        public double xOverlapThreshold = .4;
        /// <summary>
        /// Fraction of an earlier label's height, above or below its Y, within which a new label
        /// counts as overlapping.
        /// </summary>
        public double yOverlapThreshold = .25;
        public OverlapDetector(double xOverlapThreshold, double yOverlapThreshold)
        {
            this.xOverlapThreshold = xOverlapThreshold;
            this.yOverlapThreshold = yOverlapThreshold;
        }

        public void Execute(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {

            IList<LabelInfo> visibleAnnotations = new List<LabelInfo>();
            if (labels.Count > 0)
            {
                // If every label lies left of the visible start, FindFirstPeak returns Count and
                // nothing more is done.
                int firstPeakIndex = FindFirstPeak(labels, visibleXRange);
                if (firstPeakIndex < labels.Count)
                {
                    // The first label in range is accepted without an overlap test.
                    visibleAnnotations.Add(CreateAnnotation(labels[firstPeakIndex], screenSize, visibleXRange, visibleYRange));
                    LabelInfo annotation = null;
                    for (int labelIndex = firstPeakIndex + 1; labelIndex < labels.Count; labelIndex++)
                    {
                        // Labels at or beyond the visible end are hidden without being measured.
                        if (labels[labelIndex].X < visibleXRange.End)
                        {
                            annotation = CreateAnnotation(labels[labelIndex], screenSize, visibleXRange, visibleYRange);
                            // When the series sets IgnoreLabelOverlapExclusion, every in-range
                            // label is accepted. AreLabelsOverlapped still runs, though, and can
                            // still add entries to OverlappingLabels.
                            if (AreLabelsOverlapped(visibleAnnotations, annotation) && !series.IgnoreLabelOverlapExclusion)
                            {
                                annotation.IsVisible = false;
                            }
                            else
                            {
                                annotation.IsVisible = true;
                                visibleAnnotations.Add(annotation);
                            }
                        }
                        else
                        {
                            if (labels[labelIndex].LabelInfo != null)
                            {
                                labels[labelIndex].LabelInfo.IsVisible = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pass in a already sorted list of labels
        /// </summary>
        public void ExecuteSecondPass(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            IList<LabelBase> labelsYOnly = labels.Where(item => item.LabelInfo != null && item.LabelInfo.IsVisible).ToList();
            IList<LabelInfo> visibleAnnotations = new List<LabelInfo>();
            LabelInfo annotation = null;
            // A single visible label has nothing to compare against, so it is left as it is.
            if (labelsYOnly.Count > 1)
            {
                int firstPeakIndex = FindFirstPeak(labelsYOnly, visibleXRange);
                if (firstPeakIndex < labelsYOnly.Count)
                {
                    // Reuses the stored LabelInfo instead of measuring again, so sizes and screen
                    // points from earlier steps carry over.
                    visibleAnnotations.Add(labelsYOnly[firstPeakIndex].LabelInfo);
                    for (int labelIndex = firstPeakIndex + 1; labelIndex < labelsYOnly.Count; labelIndex++)
                    {
                        if (labelsYOnly[labelIndex].X < visibleXRange.End)
                        {
                            annotation = labelsYOnly[labelIndex].LabelInfo;
                            if (AreLabelsOverlapped(visibleAnnotations, annotation) && !series.IgnoreLabelOverlapExclusion)
                            {
                                annotation.IsVisible = false;
                            }
                            else
                            {
                                annotation.IsVisible = true;
                                visibleAnnotations.Add(annotation);
                            }

                        }
                        else
                        {
                            // No null check is needed, since the filter above kept only labels
                            // that have a LabelInfo.
                            labelsYOnly[labelIndex].LabelInfo.IsVisible = false;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Hides each leading label whose X is left of the visible start. Returns the index of the
        /// first label with X at or past the start, or Count when there is none.
        /// </summary>
        private int FindFirstPeak(IList<LabelBase> labels, DataRange visibleXRange)
        {
            int firstPeakIndex = 0;
            while ((firstPeakIndex < labels.Count) && (labels[firstPeakIndex].X < visibleXRange.Start))
            {
                
                if (labels[firstPeakIndex].LabelInfo != null)
                {
                    labels[firstPeakIndex].LabelInfo.IsVisible = false;
                }
                firstPeakIndex++;
            }
            return firstPeakIndex;
        }

        private LabelInfo CreateAnnotation(LabelBase label, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            // Y is flipped so that screen Y grows downward from the top.
            var yScreenPoint = screenSize.Height - DataPointConverter.ToScreenValue(label.Y, visibleYRange, screenSize.Height);
            var xScreenPoint = DataPointConverter.ToScreenValue(label.X, visibleXRange, screenSize.Width);
            if (label.CustomViewType != null)
            {
                // The custom view type is built with the label as its single constructor argument,
                // then measured with unbounded space to get its natural size.
                var customView = (Control)Activator.CreateInstance(label.CustomViewType, new object[] { label });
                customView.Measure(new Size(double.MaxValue, double.MaxValue));
                label.LabelInfo = new LabelInfo(label, customView.DesiredSize.Width, customView.DesiredSize.Height, new Point(xScreenPoint, yScreenPoint));
            }
            else
            {
                // Without a custom view, the size comes from the X value printed with three
                // decimals in 11-point Calibri; 523.12345 becomes "523.123".
                var text = new FormattedText(label.X.ToString("F3", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Calibri"), 11, Brushes.Black);
                label.LabelInfo = new LabelInfo(label, text.Width, text.Height, new Point(xScreenPoint, yScreenPoint));
            }
            return label.LabelInfo;
        }

        /// <summary>
        /// Applies the same test as AreLabelsOverlapped, but to PeakScreenPoint instead of
        /// LabelScreenPoint.
        /// </summary>
        private bool IsLabelOverlapOverThreshold(IList<LabelInfo> previouslyVisibleLabels, LabelInfo secondLabel)
        {
            bool isOverlapping = false;
            for (int labelIndex = previouslyVisibleLabels.Count - 1; (labelIndex >= 0) && ((previouslyVisibleLabels[labelIndex].PeakScreenPoint.X + previouslyVisibleLabels[labelIndex].DesiredWidth) > secondLabel.PeakScreenPoint.X); labelIndex--)
            {
                var firstLabel = previouslyVisibleLabels[labelIndex];
                double labelXOverlap = firstLabel.DesiredWidth * xOverlapThreshold;
                double labelYOverlap = firstLabel.DesiredHeight * yOverlapThreshold;
                if (secondLabel.PeakScreenPoint.X < firstLabel.PeakScreenPoint.X + firstLabel.DesiredWidth)
                {
                    if ((secondLabel.PeakScreenPoint.Y < firstLabel.PeakScreenPoint.Y + firstLabel.DesiredHeight) && (secondLabel.PeakScreenPoint.Y > firstLabel.PeakScreenPoint.Y - firstLabel.DesiredHeight))
                    {
                        if ((secondLabel.PeakScreenPoint.X < firstLabel.PeakScreenPoint.X + labelXOverlap) || ((secondLabel.PeakScreenPoint.Y < firstLabel.PeakScreenPoint.Y + labelYOverlap) && (secondLabel.PeakScreenPoint.Y > (firstLabel.PeakScreenPoint.Y - labelYOverlap))))
                        {
                            isOverlapping = true;
                        }
                        else
                        {
                            firstLabel.OverlappingLabels.Add(secondLabel);
                        }
                    }
                }
            }
            return isOverlapping;
        }

        private bool AreLabelsOverlapped(IList<LabelInfo> previouslyVisibleLabels, LabelInfo secondLabel)
        {
            bool isOverlapping = false;
            // Scans accepted labels from the newest backward and stops at the first whose right
            // edge is at or left of the new label's X. The scan does not stop at a hit, so later
            // candidates can still gain OverlappingLabels entries.
            for (int labelIndex = previouslyVisibleLabels.Count - 1; (labelIndex >= 0) && ((previouslyVisibleLabels[labelIndex].LabelScreenPoint.X + previouslyVisibleLabels[labelIndex].DesiredWidth) > secondLabel.LabelScreenPoint.X); labelIndex--)
            {
                var firstLabel = previouslyVisibleLabels[labelIndex];
                double labelXOverlap = firstLabel.DesiredWidth * xOverlapThreshold;
                double labelYOverlap = firstLabel.DesiredHeight * yOverlapThreshold;
                // A candidate must start inside the earlier label's width and sit within one label
                // height above or below it.
                if (secondLabel.LabelScreenPoint.X < firstLabel.LabelScreenPoint.X + firstLabel.DesiredWidth)
                {
                    if ((secondLabel.LabelScreenPoint.Y < firstLabel.LabelScreenPoint.Y + firstLabel.DesiredHeight) && (secondLabel.LabelScreenPoint.Y > firstLabel.LabelScreenPoint.Y - firstLabel.DesiredHeight))
                    {
                        // Example with both thresholds at .5: an earlier label at (100, 50) is 40
                        // wide and 12 high. A new label at (115, 55) is left of 100 + 20, so it
                        // overlaps. One at (130, 58) is past 120 and outside 50 ± 6, so it is
                        // kept.
                        if ((secondLabel.LabelScreenPoint.X < firstLabel.LabelScreenPoint.X + labelXOverlap) || ((secondLabel.LabelScreenPoint.Y < firstLabel.LabelScreenPoint.Y + labelYOverlap) && (secondLabel.LabelScreenPoint.Y > (firstLabel.LabelScreenPoint.Y - labelYOverlap))))
                        {
                            isOverlapping = true;
                        }
                        else
                        {
                            // A partial overlap under both thresholds does not hide the label; it
                            // is only recorded on the earlier label's OverlappingLabels.
                            firstLabel.OverlappingLabels.Add(secondLabel);
                        }
                    }
                }
            }
            return isOverlapping;
        }
    }
}
