/*
 * Turns a horizontal drag on the X axis into a zoom of the series' visible X range. The selection
 * spans the full axis height. Holding Shift while selecting pushes the previous range on a stack,
 * and a Shift double-click pops it back; any other double-click resets the range.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using MassSpecGraph.Series;
using MassSpecGraph.UI;

namespace MassSpecGraph.Interaction
{
    internal class XAxisZoomHandler : SelectionHandlerBase
    {
        private readonly Stack<DataRange> zoomStack;

        public XAxisZoomHandler(DataSeriesCollection dataSeries, AxisControlBase axis)
            : base(dataSeries, axis, SelectionOrientation.Horizontal)
        {
            zoomStack = new Stack<DataRange>();
        }

        internal override Rect GetSelectionRectangle(Rect originalZoomRectangle, FrameworkElement axis)
        {
            return new Rect(originalZoomRectangle.TopLeft.X, 0, originalZoomRectangle.Width, axis.ActualHeight);
        }

        internal override void SendSelectionMade(Selection selection)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                zoomStack.Push(DataSeries.VisibleXRange);
            }

            // Both edges are converted against the range still in force, because the arguments are
            // evaluated before the setter runs.
            DataSeries.VisibleXRange = new DataRange(DataPointConverter.ToDataPoint(selection.SelectionRect.TopLeft.X, RenderSize.Width, DataSeries.VisibleXRange), DataPointConverter.ToDataPoint(selection.SelectionRect.BottomRight.X, RenderSize.Width, DataSeries.VisibleXRange));
        }

        internal override void SendDoubleClick(double dataPoint)
        {
            // Shift with an empty stack falls through to a full reset; the modifier test is exact,
            // so Shift plus Ctrl does not count.
            if (zoomStack.Count > 0 && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                DataSeries.VisibleXRange = zoomStack.Pop();
            }
            else
            {
                DataSeries.ResetVisibleXDataRange();
            }
        }
    }
}
