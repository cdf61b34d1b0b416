/*
 * Draws the stored x selection range as overlay shapes on a canvas and turns mouse presses on
 * those shapes into requests to a PlotSelectionHandler. Render converts the range's start and end
 * from data x to screen x over the visible x range. A range under one pixel wide becomes a single
 * draggable line. A wider range, when KeepSelectionVisible is set, becomes a shaded band with a
 * draggable line at each edge. The mouse handlers recompute edge positions from the current range,
 * using the screen size saved by the latest Render. RemoveEvents recognises the drag lines by
 * their string tags and detaches the matching handler.
 */
using MassSpecGraph.Series;
using System.Windows;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using MassSpecGraph.Interaction;
using System.Windows.Media.Effects;

namespace MassSpecGraph.Renderer
{
    class PlotSelectionRenderer : IRenderer
    {
        /// <summary>
        /// Each drag-line kind carries one of these tags so RemoveEvents can tell which handler to
        /// detach.
        /// </summary>
        private const string rightDragTag = "rightDrag";
        private const string leftDragTag = "leftDrag";
        private const string singleDragTag = "singleDrag";
        private PlotSelectionHandler selectionHandler;
        private DataSeriesCollection dataSeries;
        private Canvas canvas;
        /// <summary>
        /// Set by Render and read by the mouse handlers, so they convert with the size of the last
        /// drawn frame.
        /// </summary>
        private Size screenSize;

        public PlotSelectionRenderer(Canvas canvas, DataSeriesCollection dataSeries, PlotSelectionHandler selectionHandler)
        {
            this.canvas = canvas;
            this.dataSeries = dataSeries;
            this.selectionHandler = selectionHandler;
        }

        public void Render(SeriesBase series, System.Windows.Size screenSize)
        {
            this.screenSize = screenSize;

            // Nothing is drawn while the handler is mid-selection, when selection is disabled, or
            // when no range exists.
            if (!selectionHandler.IsSelecting && dataSeries.IsSelectionEnabled && dataSeries.SelectedDataRange != null)
            {
                double startX = DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.Start, dataSeries.VisibleXRange, screenSize.Width);
                double endX = DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.End, dataSeries.VisibleXRange, screenSize.Width);

                // Example: start at 100.4 and end at 101.2 give 101.4 > 101.2, so the range counts
                // as one point and gets a single line at startX.
                if (startX + 1 > endX)
                    DrawSingleDragLine(screenSize, startX);
                else
                {
                    // With KeepSelectionVisible off, a range wider than a pixel draws nothing at
                    // all.
                    if (dataSeries.KeepSelectionVisible)
                    {
                        endX = (startX + 1 > endX) ? endX + 1 : endX;
                        DrawSelectionBorder(screenSize, startX, endX);
                        DrawLeftDragLine(screenSize, startX);
                        DrawRightDragLine(screenSize, endX);
                    }
                }
            }
        }

        private void DrawSingleDragLine(Size screenSize, double startX)
        {
            Rectangle rectangle = new Rectangle();
            // Alpha 64 of 255 gives a translucent black line running from the top of the plot to
            // the full screen height.
            rectangle.Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
            // 2021-04-20: make it a little wider
            rectangle.Width = 1.5;
            rectangle.Height = screenSize.Height;
            rectangle.Tag = singleDragTag;
            Canvas.SetLeft(rectangle, startX);
            Canvas.SetTop(rectangle, 0);
            canvas.Children.Add(rectangle);
            // The horizontal-resize cursor marks the line as draggable sideways.
            rectangle.Cursor = Cursors.SizeWE;
            rectangle.MouseDown += singleDragLine_MouseDown;
        }

        private void DrawRightDragLine(Size screenSize, double endX)
        {
            Rectangle rectangle = new Rectangle();
            rectangle.Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
            // 2021-04-20: make it a little wider
            rectangle.Width = 1.5;
            rectangle.Height = screenSize.Height;
            // This tag is how RemoveEvents matches the rectangle to rightDragLine_MouseDown.
            rectangle.Tag = rightDragTag;
            Canvas.SetLeft(rectangle, endX);
            Canvas.SetTop(rectangle, 0);
            canvas.Children.Add(rectangle);
            rectangle.Cursor = Cursors.SizeWE;
            rectangle.MouseDown += rightDragLine_MouseDown;
        }

        private void DrawLeftDragLine(Size screenSize, double startX)
        {
            Rectangle rectangle = new Rectangle();
            rectangle.Fill = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0));
            // 2021-04-20: make it a little wider
            rectangle.Width = 1.5;
            rectangle.Height = screenSize.Height;
            rectangle.Tag = leftDragTag;
            Canvas.SetLeft(rectangle, startX);
            Canvas.SetTop(rectangle, 0);
            canvas.Children.Add(rectangle);
            rectangle.Cursor = Cursors.SizeWE;
            rectangle.MouseDown += leftDragLine_MouseDown;
        }

        private void DrawSelectionBorder(Size screenSize, double startX, double endX)
        {
            Rectangle rectangle = new Rectangle();
            // A faint grey band; its width is at least 1 because Render only reaches here when
            // endX is at least startX + 1.
            rectangle.Fill = new SolidColorBrush(Color.FromArgb(30, 100, 100, 100));
            rectangle.Width = endX - startX;
            rectangle.Height = screenSize.Height;
            Canvas.SetLeft(rectangle, startX);
            Canvas.SetTop(rectangle, 0);
            canvas.Children.Add(rectangle);
            rectangle.MouseDown += selectionBorder_MouseDown;
        }

        /// <summary>
        /// User moving selection
        /// </summary>
        void selectionBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both current edges are passed in screen x, with y fixed at 0, so the handler gets
            // the whole range to move.
            selectionHandler.UserRequestingToMoveSelectionRange(
                            new Point(DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.Start, dataSeries.VisibleXRange, screenSize.Width), 0),
                            new Point(DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.End, dataSeries.VisibleXRange, screenSize.Width), 0));
        }

        void leftDragLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the left edge hands the handler the end edge, the side not under the mouse.
            selectionHandler.UserRequestingToChangeSelectionRange(
                new Point(DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.End, dataSeries.VisibleXRange, screenSize.Width), 0));
        }

        void rightDragLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Pressing the right edge hands the handler the start edge, the side not under the
            // mouse.
            selectionHandler.UserRequestingToChangeSelectionRange(
                new Point(DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.Start, dataSeries.VisibleXRange, screenSize.Width), 0));
        }

        void singleDragLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The single line passes its own position, the range start, as the point to move.
            selectionHandler.UserRequestingToMoveSinglePointSelection(
                new Point(DataPointConverter.ToScreenValue(dataSeries.SelectedDataRange.Start, dataSeries.VisibleXRange, screenSize.Width), 0));
        }
        /// <summary>
        /// Returns true only when one of the three drag-line handlers was detached. Removing with a
        /// new delegate works because delegates compare equal by target and method.
        /// </summary>
        public bool RemoveEvents(FrameworkElement element)
        {
            // A Rectangle with a null Tag, for example one added by
            // DrawSelectionBorder, which sets no tag, matches none of the tags.
            if (element is Rectangle && (((Rectangle)element).Tag as string) == rightDragTag)
            {
                element.MouseDown -= new MouseButtonEventHandler(rightDragLine_MouseDown);
                return true;
            }
            if (element is Rectangle && (((Rectangle)element).Tag as string) == leftDragTag)
            {
                element.MouseDown -= new MouseButtonEventHandler(leftDragLine_MouseDown);
                return true;
            }
            if(element is Rectangle && (((Rectangle)element).Tag as string) == singleDragTag)
            {
                element.MouseDown -= new MouseButtonEventHandler(singleDragLine_MouseDown);
                return true;
            }
            return false;
        }
    }
}
