/*
 * Turns mouse drags on a plot into a horizontal selection that spans the plot's full height, and
 * publishes it to the data-series collection as a data range. Three flags, set by the
 * UserRequesting methods, choose the drag mode: move a single-point marker, move a whole range, or
 * move one edge. With no flag set, a drag draws a new range from the press point. The flags are
 * read in PrepareSingleClick and HandleMouseMove and stay set until ResetAfterMouseInteraction
 * clears them.
 */
namespace MassSpecGraph.Interaction
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using MassSpecGraph.Series;

    internal class PlotSelectionHandler : SelectionHandlerBase
    {
        Point selectionFirstClickPoint;
        Point selectionRangeStartPoint;
        Point selectionRangeEndPoint;

        bool userIsMovingSinglePointSelection, userIsMovingSelectionRange, userIsMovingSelectionEdge;

        public PlotSelectionHandler(DataSeriesCollection dataSeries, FrameworkElement plot)
            : base(dataSeries, plot, SelectionOrientation.Horizontal)
        {
        }

        /// <summary>
        /// Sets a fixed start point that PrepareSingleClick keeps instead of the press position, so
        /// the drag moves only the other edge.
        /// </summary>
        public void UserRequestingToChangeSelectionRange(Point mousePoint)
        {
            userIsMovingSelectionEdge = true;
            selectionStartPoint = mousePoint;
        }

        /// <summary>
        /// The two points are the current range edges in screen coordinates. They are shifted by
        /// the mouse's horizontal travel from the press point that PrepareSingleClick records.
        /// </summary>
        public void UserRequestingToMoveSelectionRange(Point startMousePoint, Point endMousePoint)
        {
            userIsMovingSelectionRange = true;
            selectionRangeStartPoint = startMousePoint;
            selectionRangeEndPoint = endMousePoint;
        }

        public void UserRequestingToMoveSinglePointSelection(Point mousePoint)
        {
            userIsMovingSinglePointSelection = true;
            selectionStartPoint = mousePoint;
        }

        internal override Rect GetSelectionRectangle(Rect originalZoomRectangle, FrameworkElement plot)
        {
            // Keeps only the horizontal extent of the dragged rectangle; the height always fills
            // the plot.
            return new Rect(originalZoomRectangle.TopLeft.X, 0, originalZoomRectangle.Width, plot.ActualHeight);
        }

        protected override void InitializeAdorner(SelectionAdorner selectionAdorner)
        {
            // Translucent gray, alpha 30 of 255.
            selectionAdorner.Fill = new SolidColorBrush(Color.FromArgb(30, 100, 100, 100));
            selectionAdorner.LabelPosition = SelectionLabelPosition.Top;
        }

        internal override void SendSelectionMade(Selection selection)
        {
            DataSeries.SelectionDirection = selection.Direction;
            // Both edges map to data through RenderSize.Width and the visible X range: the left
            // screen edge gives Start and the right edge gives End.
            DataSeries.SelectedDataRange = new DataRange(DataPointConverter.ToDataPoint(selection.SelectionRect.TopLeft.X, RenderSize.Width, DataSeries.VisibleXRange), 
                                                         DataPointConverter.ToDataPoint(selection.SelectionRect.BottomRight.X, RenderSize.Width, DataSeries.VisibleXRange));
        }

        internal override void SendDoubleClick(double dataPoint)
        {
            // A double click selects a zero-width range at that data point, with no direction.
            DataSeries.SelectionDirection = SelectionDirection.None;
            DataSeries.SelectedDataRange = new DataRange(dataPoint, dataPoint);
        }

        protected override void PrepareSingleClick(UIElement uiElement, MouseButtonEventArgs e)
        {
            if (!userIsMovingSelectionEdge)
            {
                selectionStartPoint = e.GetPosition(uiElement);
            }

            if (userIsMovingSelectionRange)
            {
                selectionFirstClickPoint = e.GetPosition(uiElement);
            }
        }

        protected override void HandleMouseMove(Point selectionEndPoint)
        {
            if (userIsMovingSinglePointSelection)
            {
                selectionStartPoint = selectionEndPoint;
                UpdateSelectionAdornerWithSinglePoint(selectionEndPoint);
                return;
            }
            if (userIsMovingSelectionRange)
            {
                // Example: range edges at 100 and 200 px, press at 150, mouse now at 170. Then dx
                // is 20 and the adorner spans 120 to 220; Y is 0 because only X matters.
                var dx = selectionEndPoint.X - selectionFirstClickPoint.X;
                UpdateSelectionAdorner(new Point(selectionRangeStartPoint.X + dx, 0), new Point(selectionRangeEndPoint.X + dx, 0));
            }
            else
            {
                UpdateSelectionAdorner(selectionEndPoint);
            }
        }

        protected override void ResetAfterMouseInteraction()
        {
            userIsMovingSelectionEdge = false;
            userIsMovingSinglePointSelection = false;
            userIsMovingSelectionRange = false;
        }
    }
}
