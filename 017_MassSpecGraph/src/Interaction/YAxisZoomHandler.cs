/*
 * Works as the vertical counterpart of the X zoom handler. A drag on the Y axis selects a
 * full-width band whose edges become the new visible Y range, with the same Shift-driven undo
 * stack. Screen Y grows downward, so each position is measured from the bottom before it is
 * converted to a data value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using MassSpecGraph.Series;
using MassSpecGraph.UI;

namespace MassSpecGraph.Interaction
{
    internal class YAxisZoomHandler : SelectionHandlerBase
    {
        private readonly Stack<DataRange> zoomStack;

        public YAxisZoomHandler(DataSeriesCollection dataSeries, AxisControlBase parent)
            : base(dataSeries, parent, SelectionOrientation.Vertical)
        {
            zoomStack = new Stack<DataRange>();
        }

        internal override Rect GetSelectionRectangle(Rect originalZoomRectangle, FrameworkElement axis)
        {
            return new Rect(0, originalZoomRectangle.TopRight.Y, axis.ActualWidth, originalZoomRectangle.Height);
        }

        internal override void SendSelectionMade(Selection selection)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                zoomStack.Push(DataSeries.VisibleYRange);
            }

            // With height 400 and a band from 100 to 300, the bottom edge is 100 pixels up and its
            // data value becomes the range start. The top edge, 300 pixels up, becomes the end.
            DataSeries.VisibleYRange = new DataRange(DataPointConverter.ToDataPoint(RenderSize.Height - selection.SelectionRect.BottomRight.Y, RenderSize.Height, DataSeries.VisibleYRange), DataPointConverter.ToDataPoint(RenderSize.Height - selection.SelectionRect.TopLeft.Y, RenderSize.Height, DataSeries.VisibleYRange));
        }

        protected override Point GetRectangleEnd(Point selectionEnd, Size screenSize)
        {
            return selectionEnd;
        }

        internal override double GetDataPoint(Point screenPoint)
        {
            // Clamped to the visible range, so a pointer above or below the axis reports the
            // nearest end value.
            double result = DataPointConverter.ToDataPoint(RenderSize.Height - screenPoint.Y, RenderSize.Height, DataSeries.VisibleYRange);
            result = (result < DataSeries.VisibleYRange.Start) ? DataSeries.VisibleYRange.Start : result;
            result = (result > DataSeries.VisibleYRange.End) ? DataSeries.VisibleYRange.End : result;
            return result;
        }

        internal virtual bool ArePointsEqual(Point startPoint, Point endPoint)
        {
            // Only the vertical coordinates matter; points with different X but equal Y count as
            // equal.
            return startPoint.Y == endPoint.Y;
        }

        internal override LabelDisplay GetLabelFormat()
        {
            return LabelDisplay.Commas;
        }

        internal override void SendDoubleClick(double dataPoint)
        {
            // Shift with an empty stack resets the range instead.
            if (zoomStack.Count > 0 && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                DataSeries.VisibleYRange = zoomStack.Pop();
            }
            else
            {
                DataSeries.ResetVisibleYDataRange();
            }
        }
    }
}
