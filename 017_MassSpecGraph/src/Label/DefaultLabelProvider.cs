/*
 * Lays out and filters the labels of one series for the visible window. ProcessLabels sorts labels
 * by X and splits them into highlighted and other labels. It then runs a fixed sequence: overlap
 * detection, overlap offsets, a second pass for non-Ion labels, forcing in-range highlighted
 * labels visible, a bounds check, stepwise separation of colliding highlighted labels, and a final
 * bounds check. Visibility and offsets are all written into each label's LabelInfo, so every step
 * sees what the earlier ones did. The remaining helpers compute offsets that move a label aside
 * from the series line it would cover.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Label;
using System;

namespace MassSpecGraph.Label
{
    internal class DefaultLabelProvider : ILabelProvider
    {
        /// <summary>
        /// The horizontal threshold for the first OverlapDetector; the second pass builds its own
        /// detector with 0.9 for both axes.
        /// </summary>
        public const double XOverlapThreshold = 0.4;

        /// <summary>
        /// Used by the first overlap detection and by LabelOverlapHandler, which offsets a label by
        /// this fraction of its neighbour's height: a 20-unit-high label gives an offset of 5.
        /// </summary>
        public const double YOverlapThreshold = 0.25;

        public void ProcessLabels(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            // this collection holds all the labels we have to process
            var allLabels = new LabelCollection();

            // this collection holds the highlighted labels
            var highlightedLabels = new LabelCollection();

            // this collection holds the hidden unknown labels
            var unknownLabels = new LabelCollection();

            // build the collections
            foreach (var item in labels.OrderBy(item => item.X).ToList())
            {
                // Sorting by X first means every later collection and pass sees the labels from
                // left to right.
                allLabels.Add(item);
                // Each label goes into allLabels and into exactly one subset, so the subsets hold
                // the same label objects as allLabels.
                if (item.IsHighlighted)
                {
                    highlightedLabels.Add(item);
                }
                else
                {
                    unknownLabels.Add(item);
                }
            }

            var overlapDetector = new OverlapDetector(XOverlapThreshold, YOverlapThreshold);
            var overlapHandler = new LabelOverlapHandler(YOverlapThreshold);
            var lineOverlapHandler = new LineOverlapHandler();
            var boundChecker = new BoundChecker();

            // First detect overlaps for all labels
            overlapDetector.Execute(allLabels, series, screenSize, visibleXRange, visibleYRange);

            // The filtering needs to be before the overlap checker or there will be cases where
            // the highlighted label positions screw the unknowns
            // this is specificly for the ion series and graph labels
            if (allLabels.Any() && allLabels.First() is Ion)
            {
                // Only the first label's type is tested, so the whole collection is treated as Ion
                // labels when it starts with one. Every such label inside the visible X range,
                // bounds included, is made visible again before the overlap offsets are applied.
                foreach (var label in allLabels)
                {
                    if (label.X >= visibleXRange.Start && label.X <= visibleXRange.End)
                    {
                        if (label.LabelInfo != null)
                        {
                            label.LabelInfo.IsVisible = true;
                        }
                    }
                }
            }

            // Sets Y offsets on visible labels that the detector recorded as overlapping; labels
            // it hid are left alone.
            overlapHandler.Execute(allLabels);

            // Runs when the unknown set is empty or does not start with an Ion; Ion unknowns skip
            // the line overlap handling and the second detection pass.
            if (!unknownLabels.Any() || !(unknownLabels.First() is Ion))
            {
                // Second pass for unknown labels
                lineOverlapHandler.Execute(unknownLabels, series, screenSize, visibleXRange, visibleYRange);
                // A fresh detector with both thresholds at 0.9 rechecks only the non-highlighted
                // labels.
                overlapDetector = new OverlapDetector(0.9, 0.9);
                overlapDetector.ExecuteSecondPass(unknownLabels, series, screenSize, visibleXRange, visibleYRange);
            }

            // Final pass. For all highlighted labels display them all. These are plotted labels that
            // represent we have the exact data point. Although this might sounds wrong to show
            // no matter what, it is a chemists request.
            foreach (var highlightedLabel in allLabels)
            {
                // In-range highlighted labels override any hiding from the earlier passes, which
                // is why this comes after all of them and before the bounds check.
                if (highlightedLabel.IsHighlighted)
                {
                    if (highlightedLabel.X >= visibleXRange.Start && highlightedLabel.X <= visibleXRange.End)
                    {
                        if (highlightedLabel.LabelInfo != null)
                        {
                            highlightedLabel.LabelInfo.IsVisible = true;
                        }
                    }
                }
            }

            // Remove labels that do not fit on screen
            boundChecker.Execute(allLabels, screenSize);

            // Finally extract highlighted labels that are overlapping and avoid collision with neighbours by moving up.
            OptimalCollideHighlightedLabels(highlightedLabels);
            
            // One final pass to make sure all fits on screen
            boundChecker.Execute(allLabels, screenSize);
        }

        /// <summary>
        /// Converts the label's screen width into a width in data units, finds the series points
        /// under the span centred on label.X, and converts those points back to screen coordinates
        /// with Y measured from the top.
        /// </summary>
        private void OptimalAvoidDataHighlightedLabels(
            IList<LabelBase> highlightedLabels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            foreach (var label in highlightedLabels)
            {
                // Subtracting the range start turns the converted position into a width in data
                // units.
                var labelDataWidth = DataPointConverter.ToDataPoint(label.LabelInfo.DesiredWidth, screenSize.Width, visibleXRange)
                                     - visibleXRange.Start;

                // Half the width on each side centres the span on label.X; each index is the
                // series point nearest to that edge.
                var initialIndex = series.FindIndexOfNearestDataPoint(label.X - labelDataWidth/2);
                var finalIndex = series.FindIndexOfNearestDataPoint(label.X + labelDataWidth/2);
                var peakIndex = series.FindIndexOfNearestDataPoint(label.X);

                IList<DataPoint> dataPoints = new List<DataPoint>();

                for (var j = initialIndex; j <= finalIndex; j++)
                {
                    var x = DataPointConverter.ToScreenValue(series.GetDataPoint(j).X, visibleXRange, screenSize.Width);
                    // Screen Y grows downward, so the converted value is subtracted from the
                    // height.
                    var y = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint(j).Y, visibleYRange, screenSize.Height);
                    dataPoints.Add(new DataPoint(x, y));
                }
            }
        }

        /// <summary>
        /// Separates highlighted labels that collide with each other by raising each one's
        /// YLabelOffset in steps of 3. Labels are handled in list order, so a label moved earlier
        /// is seen at its new place by the ones after it.
        /// </summary>
        private void OptimalCollideHighlightedLabels(IList<LabelBase> highlightedLabels)
        {
            // A null or empty list needs no work.
            if (highlightedLabels == null || highlightedLabels.Count == 0)
            {
                return;
            }

            foreach (var currentLabel in highlightedLabels)
            {
                if (currentLabel.LabelInfo == null)
                {
                    continue;
                }

                var currentRect = new Rect(
                    currentLabel.LabelInfo.LabelScreenPoint.X,
                    currentLabel.LabelInfo.LabelScreenPoint.Y,
                    currentLabel.LabelInfo.DesiredWidth,
                    currentLabel.LabelInfo.DesiredHeight);

                // get a list of labels that overlap this one sorted by Y
                var overlappingLabels = highlightedLabels.Where(item => item.LabelInfo != null
                    && item != currentLabel
                    && item.LabelInfo.LabelScreenPoint.X <= currentLabel.LabelInfo.LabelScreenPoint.X + currentLabel.LabelInfo.DesiredWidth
                    && item.LabelInfo.LabelScreenPoint.X + item.LabelInfo.DesiredWidth >= currentLabel.LabelInfo.LabelScreenPoint.X)
                    .OrderBy(item => item.LabelInfo.LabelScreenPoint.Y);

                // overlappingLabels is a deferred query, so each check re-reads the neighbours'
                // current positions. The rectangle is rebuilt from LabelScreenPoint after every
                // step, so the loop only ends once that point follows the new YLabelOffset.
                // Rect.IntersectsWith counts touching edges as overlap, so the label keeps moving
                // until a gap remains.
                while (overlappingLabels.Any(item =>
                    currentRect.IntersectsWith(new Rect(
                    item.LabelInfo.LabelScreenPoint.X,
                    item.LabelInfo.LabelScreenPoint.Y,
                    item.LabelInfo.DesiredWidth,
                    item.LabelInfo.DesiredHeight))))
                {
                    currentLabel.LabelInfo.YLabelOffset += 3;
                    currentRect = new Rect(
                        currentLabel.LabelInfo.LabelScreenPoint.X,
                        currentLabel.LabelInfo.LabelScreenPoint.Y,
                        currentLabel.LabelInfo.DesiredWidth,
                        currentLabel.LabelInfo.DesiredHeight);
                }
            }
        }

        /// <summary>
        /// Walks right from index up to the label's right edge (label.X plus half of
        /// labelDataWidth), looking for the first line segment whose screen Y goes from below the
        /// label's top to above its bottom, which is where the line crosses the label box. At that
        /// crossing it shifts the label so its right edge sits at the previous point and sets a Y
        /// offset of a quarter of its height.
        /// </summary>
        private void LookForward(
            int index,
            LabelBase label,
            Size screenSize,
            SeriesBase series,
            DataRange visibleYRange,
            DataRange visibleXRange,
            double labelDataWidth)
        {
            var labelLineIndex = index;

            var y1 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint(index).Y, visibleYRange, screenSize.Height);

            // The Count check keeps the read of labelLineIndex + 1 inside the series.
            while (series.GetDataPoint(labelLineIndex).X < label.X + labelDataWidth/2 && labelLineIndex + 1 < series.Count)
            {
                var y2 = screenSize.Height -
                         DataPointConverter.ToScreenValue(series.GetDataPoint(labelLineIndex + 1).Y, visibleYRange, screenSize.Height);

                // labelLineIndex > 0 guards the read of the previous point.
                if (y1 > label.LabelInfo.LabelScreenPoint.Y && y2 < label.LabelInfo.LabelScreenPoint.Y + label.LabelInfo.DesiredHeight && labelLineIndex > 0)
                {
                    // If the previous point is at screen X 200 and the label's right edge is at
                    // 230, the offset is -30, which the next line widens to -33.
                    label.LabelInfo.XLabelOffset = DataPointConverter.ToScreenValue(
                        series.GetDataPoint(labelLineIndex - 1).X, visibleXRange, screenSize.Width) - (label.LabelInfo.LabelScreenPoint.X + label.LabelInfo.DesiredWidth);
                    label.LabelInfo.XLabelOffset *= 1.1;
                    label.LabelInfo.YLabelOffset = label.LabelInfo.DesiredHeight / 4;
                    return;
                }

                // The end of this segment becomes the start of the next one.
                y1 = y2;

                labelLineIndex++;
            }
        }

        /// <summary>
        /// The mirror of LookForward, walking left. The search stops at the label's left edge,
        /// shifted by any existing XLabelOffset, and the loop reads no point before index 1.
        /// </summary>
        private void LookBackward(
            int index,
            LabelBase label,
            Size screenSize,
            SeriesBase series,
            DataRange visibleYRange,
            DataRange visibleXRange,
            double labelDataWidth)
        {
            // Converts the existing screen offset into data units so the loop condition can shift
            // the label's left edge by it.
            var labelOffset = DataPointConverter.ToDataPoint(label.LabelInfo.XLabelOffset, screenSize.Width, visibleXRange)
                              - visibleXRange.Start;

            var labelLineIndex = index;

            var y1 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint(labelLineIndex).Y, visibleYRange, screenSize.Height);

            while (series.GetDataPoint(labelLineIndex).X > label.X + labelOffset - labelDataWidth / 2 &&
                labelLineIndex - 1 > 0)
            {
                var y2 = screenSize.Height -
                         DataPointConverter.ToScreenValue(series.GetDataPoint(labelLineIndex - 1).Y, visibleYRange, screenSize.Height);

                if (y1 > label.LabelInfo.LabelScreenPoint.Y && y2 < label.LabelInfo.LabelScreenPoint.Y + label.LabelInfo.DesiredHeight)
                {
                    // A label that already has an X offset keeps it unless the series sets
                    // IgnoreLabelOverlapExclusion; either way the search returns at the first
                    // crossing.
                    if (label.LabelInfo.XLabelOffset != 0 && !series.IgnoreLabelOverlapExclusion)
                    {
                        // nothing to do really, we are ignoring the overlapping... the default overlapping lookups will imporve the performance when more than 2 labels are overlapping
                    }
                    else
                    {
                        // The offset here is measured from BaseLabelScreenPoint rather than from
                        // the label's right edge as in LookForward, and is then widened by 10%.
                        label.LabelInfo.XLabelOffset = DataPointConverter.ToScreenValue(
                        series.GetDataPoint(labelLineIndex - 1).X, visibleXRange, screenSize.Width) - label.LabelInfo.BaseLabelScreenPoint.X;
                        label.LabelInfo.XLabelOffset *= 1.1;
                        label.LabelInfo.YLabelOffset = label.LabelInfo.DesiredHeight / 4;
                    }
                    return;
                }

                y1 = y2;

                labelLineIndex--;
            }
        }
    }
}
