/*
 * Turns left-button mouse gestures on a plot element into data-space selections. A press captures
 * the mouse, records the start through PrepareSingleClick and, if an adorner layer exists, adds a
 * SelectionAdorner. Each move while IsSelecting goes to HandleMouseMove, which by default redraws
 * the rectangle from the start to the pointer. Every update runs UpdateRectangle, which sets the
 * shared rectangle, end point, direction and hasSelection flag; the button release reads these to
 * decide whether to send a Selection. Derived classes change the rectangle, start point, move
 * handling and label format through the virtual members, and ResetAfterMouseInteraction runs after
 * each gesture ends or is refused.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using MassSpecGraph.Axis;
using MassSpecGraph.Series;

namespace MassSpecGraph.Interaction
{
    /// <summary>
    /// Turns a left-button drag on a control into a selection: shows a SelectionAdorner while the
    /// mouse moves and hands the finished rectangle to SendSelectionMade. A double click goes to
    /// SendDoubleClick. A click without a drag selects nothing.
    /// </summary>
    internal abstract class SelectionHandlerBase
    {
        /// <summary>
        /// The control whose mouse events, render size and adorner layer are used; screen points
        /// are relative to it.
        /// </summary>
        private readonly FrameworkElement element;
        /// <summary>
        /// Decides which extent counts as a selection, which visible range turns points into data
        /// values, and whether a direction is reported.
        /// </summary>
        private readonly SelectionOrientation orientation;
        private SelectionAdorner selectionAdorner;
        /// <summary>
        /// Last rectangle from UpdateRectangle, after clamping and GetSelectionRectangle; the
        /// release sends this one.
        /// </summary>
        private Rect selectionRectangle;
        private Point selectionEndPoint;
        private SelectionDirection direction;
        /// <summary>
        /// hasSelection is set when the rectangle has extent along the orientation. isSinglePoint
        /// is set only by UpdateSelectionAdornerWithSinglePoint and cleared by the other updates.
        /// Either flag lets the release send a Selection.
        /// </summary>
        private bool hasSelection, isSinglePoint;

        /// <summary>
        /// Raw press position set by PrepareSingleClick; derived classes can set it too.
        /// </summary>
        protected Point selectionStartPoint;

        protected SelectionHandlerBase(DataSeriesCollection dataSeries, FrameworkElement element, SelectionOrientation orientation)
        {
            DataSeries = dataSeries;
            this.element = element;
            this.orientation = orientation;
        }

        protected DataSeriesCollection DataSeries { get; private set; }

        protected Size RenderSize
        {
            get { return element.RenderSize; }
        }

        public bool IsEnabled { get; set; }

        /// <summary>
        /// True from the button press until its release.
        /// </summary>
        public bool IsSelecting { get; private set; }

        /// <summary>
        /// Safe to call more than once (the control may be loaded again): handlers are never
        /// attached twice.
        /// </summary>
        public void AttachEventHandlers()
        {
            element.MouseLeftButtonDown -= Element_MouseLeftButtonDown;
            element.MouseMove -= Element_MouseMove;
            element.MouseLeftButtonUp -= Element_MouseLeftButtonUp;

            element.MouseLeftButtonDown += Element_MouseLeftButtonDown;
            element.MouseMove += Element_MouseMove;
            element.MouseLeftButtonUp += Element_MouseLeftButtonUp;
        }

        internal abstract void SendSelectionMade(Selection selection);

        internal abstract void SendDoubleClick(double dataPoint);

        /// <summary>
        /// Returns the rectangle unchanged; overrides can reshape it, and hasSelection is judged on
        /// what they return.
        /// </summary>
        internal virtual Rect GetSelectionRectangle(Rect originalZoomRectangle, FrameworkElement control)
        {
            return originalZoomRectangle;
        }

        internal virtual double GetDataPoint(Point screenPoint)
        {
            // Vertical positions are measured from the bottom, so Y is flipped first: with a
            // height of 400, Y = 100 is 300 from the bottom, which on a visible range of 0..1000
            // gives 750.
            return orientation == SelectionOrientation.Horizontal
                ? DataPointConverter.ToDataPoint(screenPoint.X, RenderSize.Width, DataSeries.VisibleXRange)
                : DataPointConverter.ToDataPoint(RenderSize.Height - screenPoint.Y, RenderSize.Height, DataSeries.VisibleYRange);
        }

        internal virtual LabelDisplay GetLabelFormat()
        {
            return LabelDisplay.DecimalPlaces;
        }

        protected virtual void InitializeAdorner(SelectionAdorner selectionAdorner)
        {
        }

        protected virtual void PrepareSingleClick(UIElement uiElement, MouseButtonEventArgs e)
        {
            selectionStartPoint = e.GetPosition(uiElement);
        }

        protected virtual void HandleMouseMove(Point selectionEndPoint)
        {
            UpdateSelectionAdorner(selectionEndPoint);
        }

        protected virtual void ResetAfterMouseInteraction()
        {
        }

        /// <summary>
        /// Keeps the drag end inside the control, so a drag that leaves it selects up to the edge.
        /// </summary>
        protected virtual Point GetRectangleEnd(Point selectionEnd, Size screenSize)
        {
            return new Point(Clamp(selectionEnd.X, screenSize.Width), Clamp(selectionEnd.Y, screenSize.Height));
        }

        protected void UpdateSelectionAdorner(Point selectionEndPoint)
        {
            // A drag ends any earlier single-point state, so only hasSelection decides the
            // release.
            isSinglePoint = false;
            UpdateRectangle(selectionStartPoint, selectionEndPoint);
            if (selectionAdorner != null)
            {
                // this.selectionEndPoint is the clamped end set by UpdateRectangle, not the raw
                // parameter, so the label matches the drawn edge.
                selectionAdorner.UpdateAndForceRender(selectionRectangle, this.selectionEndPoint, GetDataPoint(this.selectionEndPoint));
            }
        }

        /// <summary>
        /// Shows a selection between two given points, for example a range being moved as a whole.
        /// </summary>
        protected void UpdateSelectionAdorner(Point startPoint, Point endPoint)
        {
            isSinglePoint = false;
            UpdateRectangle(startPoint, endPoint);
            if (selectionAdorner != null)
            {
                // The label uses the raw start and the clamped end.
                selectionAdorner.UpdateAndForceRender(selectionRectangle, GetDataPoint(startPoint), GetDataPoint(selectionEndPoint));
            }
        }

        /// <summary>
        /// Shows a zero-width selection at one point; released there, it is sent as made.
        /// </summary>
        protected void UpdateSelectionAdornerWithSinglePoint(Point point)
        {
            UpdateRectangle(point, point);
            // Set after UpdateRectangle, which leaves hasSelection false for a zero-width
            // rectangle, so this flag alone lets the release send it.
            isSinglePoint = true;
            if (selectionAdorner != null)
            {
                selectionAdorner.UpdateSinglePointAndForceRender(selectionRectangle, selectionEndPoint, GetDataPoint(selectionEndPoint));
            }
        }

        private void UpdateRectangle(Point startPoint, Point endPoint)
        {
            // The start is clamped too, so the rectangle stays inside the control when the given
            // start lies outside it.
            startPoint = GetRectangleEnd(startPoint, RenderSize);
            selectionEndPoint = GetRectangleEnd(endPoint, RenderSize);
            selectionRectangle = GetSelectionRectangle(new Rect(startPoint, selectionEndPoint), element);
            // A drag back to where it started has no extent and selects nothing.
            hasSelection = orientation == SelectionOrientation.Horizontal ? selectionRectangle.Width > 0 : selectionRectangle.Height > 0;
            // Direction is judged on X for both orientations; the release reports it only for
            // horizontal ones.
            direction = selectionEndPoint.X < startPoint.X ? SelectionDirection.RightToLeft : SelectionDirection.LeftToRight;
        }

        private void Element_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var range = orientation == SelectionOrientation.Horizontal ? DataSeries.VisibleXRange : DataSeries.VisibleYRange;
            // Without data the range has no finite extent, so there is nothing to select.
            if (!IsEnabled || range.Delta == 0 || double.IsInfinity(range.Delta) || double.IsNaN(range.Delta))
            {
                ResetAfterMouseInteraction();
                return;
            }

            // The second press of a double click starts no selection, so its release finds
            // IsSelecting false and returns.
            if (e.ClickCount == 2)
            {
                SendDoubleClick(GetDataPoint(e.GetPosition(element)));
                ResetAfterMouseInteraction();
                return;
            }

            PrepareSingleClick(element, e);
            IsSelecting = true;
            // Clearing the flags here keeps the release from sending a rectangle left over from an
            // earlier gesture.
            hasSelection = false;
            isSinglePoint = false;
            // Capture keeps move and release events coming while the pointer is outside the
            // control, where GetRectangleEnd holds it to the edge.
            element.CaptureMouse();

            var adornerLayer = AdornerLayer.GetAdornerLayer(element);
            if (adornerLayer != null)
            {
                // Label decimal places follow the size of the visible range; InitializeAdorner and
                // GetLabelFormat then adjust the adorner before it is shown.
                selectionAdorner = new SelectionAdorner(element, selectionStartPoint, GetDataPoint(selectionStartPoint),
                    Calculator.GetStepDecimalPlaces(System.Math.Abs(range.Delta)), null, orientation);
                InitializeAdorner(selectionAdorner);
                selectionAdorner.LabelFormat = GetLabelFormat();
                adornerLayer.Add(selectionAdorner);
            }
        }

        private void Element_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsSelecting)
            {
                HandleMouseMove(e.GetPosition(element));
            }
        }

        private void Element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!IsSelecting)
            {
                return;
            }

            IsSelecting = false;
            element.ReleaseMouseCapture();
            if (selectionAdorner != null)
            {
                AdornerLayer.GetAdornerLayer(element)?.Remove(selectionAdorner);
                selectionAdorner = null;
            }

            if (hasSelection || isSinglePoint)
            {
                // Vertical selections get SelectionDirection.None.
                SendSelectionMade(new Selection(selectionRectangle, orientation == SelectionOrientation.Horizontal ? direction : SelectionDirection.None));
            }

            hasSelection = false;
            isSinglePoint = false;
            ResetAfterMouseInteraction();
        }

        private static double Clamp(double value, double maximum)
        {
            // Bounds to 0..maximum: with a width of 600, -5 gives 0 and 620 gives 600.
            return value < 0 ? 0 : (value > maximum ? maximum : value);
        }
    }
}
