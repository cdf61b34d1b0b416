/*
 * Nudges visible labels sideways so they do not sit over the plotted line near their peak. For
 * each visible label, Execute finds the nearest data point and the label's width in data units.
 * LookForward then walks right and LookBackward walks left along the series, comparing each line
 * segment with the label's screen box. A crossing sets XLabelOffset and YLabelOffset on the
 * label's info. A crossing on the left, once an offset already exists, hides the label unless the
 * series ignores overlap exclusion.
 */
namespace MassSpecGraph.Label
{
    using System;
    using System.Linq;
    using System.Windows;
    using MassSpecGraph.Series;
    using MassSpecGraph.Series.Label;

    class LineOverlapHandler
    {
        public void Execute(LabelCollection labels, SeriesBase series, Size screenSize, DataRange visibleXRange, DataRange visibleYRange)
        {
            var visibleLabels = labels.Where(item => item.LabelInfo != null && item.LabelInfo.IsVisible);
            // ToList fixes the set of visible labels before any of them is hidden inside the loop.
            foreach (var label in visibleLabels.ToList())
            {
                var index = series.FindIndexOfNearestDataPoint(label.X);
                // Converts the label's pixel width to a data width by mapping it as a screen X and
                // subtracting the visible start.
                var labelWidthInDataPoints = DataPointConverter.ToDataPoint(label.LabelInfo.DesiredWidth, screenSize.Width, visibleXRange) - visibleXRange.Start;
                LookForward(index, label, screenSize, series, visibleYRange, visibleXRange, labelWidthInDataPoints);
                LookBackward(index, label, screenSize, series, visibleYRange, visibleXRange, labelWidthInDataPoints);
            }
        }

        private void LookForward(int index, LabelBase label, Size screenSize, SeriesBase series, DataRange visibleYRange, DataRange visibleXRange, double labelDataWidth)
        {
            int pointIndex = index;
            // Screen Y is flipped from the converter's value so that it grows downward, like
            // LabelScreenPoint.
            double screenY1 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint(pointIndex).Y, visibleYRange, screenSize.Height);
            // Walks right until half a label width past the peak or the last point, so pointIndex + 1
            // is always a valid index.
            while (series.GetDataPoint(pointIndex).X < label.X + (labelDataWidth / 2) && (pointIndex + 1) < series.Count)
            {
                double screenY2 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint((pointIndex + 1)).Y, visibleYRange, screenSize.Height);
                // A crossing is a segment whose left point lies below the label's top and whose
                // right point lies above its bottom. The check pointIndex > 0 keeps pointIndex - 1
                // a valid index.
                if ((screenY1 > label.LabelInfo.LabelScreenPoint.Y &&
                    screenY2 < label.LabelInfo.LabelScreenPoint.Y + label.LabelInfo.DesiredHeight) &&
                    pointIndex > 0)
                {
                    // Shifts the label so its right edge lands 10% further left than the point
                    // before the crossing. For example, a right edge at 300 px and that point at
                    // 280 px give -20, then -22.
                    label.LabelInfo.XLabelOffset = DataPointConverter.ToScreenValue(series.GetDataPoint(pointIndex - 1).X, visibleXRange, screenSize.Width) - (label.LabelInfo.LabelScreenPoint.X + label.LabelInfo.DesiredWidth);
                    label.LabelInfo.XLabelOffset *= 1.1;
                    label.LabelInfo.YLabelOffset = label.LabelInfo.DesiredHeight / 4;
                    return;
                }
                else
                {
                    screenY1 = screenY2;
                    pointIndex++;
                }
            }

        }

        private void LookBackward(int index, LabelBase label, Size screenSize, SeriesBase series, DataRange visibleYRange, DataRange visibleXRange, double labelDataWidth)
        {
            // Any offset set by LookForward moves the left search limit along with the shifted
            // label.
            var labelWidthInDataPoints = DataPointConverter.ToDataPoint(label.LabelInfo.XLabelOffset, screenSize.Width, visibleXRange) - visibleXRange.Start;
            int pointIndex = index;
            double screenY1 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint(pointIndex).Y, visibleYRange, screenSize.Height);
            // The check pointIndex - 1 > 0 ends the walk before the segment reaching index 0 is
            // ever compared.
            while (series.GetDataPoint(pointIndex).X > label.X + labelWidthInDataPoints - labelDataWidth / 2 && (pointIndex - 1) > 0)
            {
                double screenY2 = screenSize.Height - DataPointConverter.ToScreenValue(series.GetDataPoint((pointIndex - 1)).Y, visibleYRange, screenSize.Height);
                if ((screenY1 > label.LabelInfo.LabelScreenPoint.Y &&
                    screenY2 < label.LabelInfo.LabelScreenPoint.Y + label.LabelInfo.DesiredHeight))
                {
                    // A label that already got an offset from LookForward and also crosses on this
                    // side is hidden, unless the series sets IgnoreLabelOverlapExclusion.
                    if ((label.LabelInfo.XLabelOffset != 0) && (!series.IgnoreLabelOverlapExclusion))
                    {
                        label.LabelInfo.IsVisible = false;
                        return;
                    }
                    // Here the offset is measured from the unshifted base point, not from the
                    // current label point.
                    label.LabelInfo.XLabelOffset = DataPointConverter.ToScreenValue(series.GetDataPoint(pointIndex - 1).X, visibleXRange, screenSize.Width) - label.LabelInfo.BaseLabelScreenPoint.X;
                    label.LabelInfo.XLabelOffset *= 1.1;
                    label.LabelInfo.YLabelOffset = label.LabelInfo.DesiredHeight / 4;
                    return;
                }
                else
                {
                    screenY1 = screenY2;
                    pointIndex--;
                }
            }

        }
    }
}
