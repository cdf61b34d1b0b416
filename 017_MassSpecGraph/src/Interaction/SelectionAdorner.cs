#region

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Point = System.Windows.Point;
using SystemParameters = System.Windows.SystemParameters;

#endregion

namespace MassSpecGraph.Interaction
{
    /// <summary>
    ///     Adorner which draws the selection rectangle and reflects the current start and end values
    ///     when rendering.
    /// </summary>
    public sealed class SelectionAdorner : Adorner
    {
        /// <summary>
        /// The default fades from alpha 60 at the top to alpha 1 at the bottom of the rectangle.
        /// AffectsRender redraws the adorner when Fill changes.
        /// </summary>
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register(
                "Fill",
                typeof (Brush),
                typeof (SelectionAdorner),
                new FrameworkPropertyMetadata(
                    new LinearGradientBrush(
                        Color.FromArgb(60, 100, 100, 100), // Start color.
                        Color.FromArgb(1, 100, 100, 100), // End color.
                        new Point(0, 0), // Start point.
                        new Point(0, 1)), // End point.
                    FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Fill
        {
            get { return (Brush) GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        /// <summary>
        /// Neither this nor LabelFormat has AffectsRender, so a change shows only at the next
        /// redraw.
        /// </summary>
        public static readonly DependencyProperty LabelPositionProperty =
            DependencyProperty.Register(
                "LabelPosition",
                typeof (SelectionLabelPosition),
                typeof (SelectionAdorner),
                new PropertyMetadata(SelectionLabelPosition.Bottom));

        public SelectionLabelPosition LabelPosition
        {
            get { return (SelectionLabelPosition) GetValue(LabelPositionProperty); }
            set { SetValue(LabelPositionProperty, value); }
        }

        public static readonly DependencyProperty LabelFormatProperty =
            DependencyProperty.Register(
                "LabelFormat",
                typeof (LabelDisplay),
                typeof (SelectionAdorner),
                new PropertyMetadata(LabelDisplay.DecimalPlaces));

        public LabelDisplay LabelFormat
        {
            get { return (LabelDisplay) GetValue(LabelFormatProperty); }
            set { SetValue(LabelFormatProperty, value); }
        }

        /// <summary>
        /// Only this fraction of the system cursor size counts as space the pointer occupies. A 32
        /// by 32 cursor gives 16 high and 12.8 wide.
        /// </summary>
        private const double CursorHeightPaddingFactor = 0.5;

        private const double CursorWidthPaddingFactor = 0.4;

        private static double CursorHeight
        {
            get { return SystemParameters.CursorHeight*CursorHeightPaddingFactor; }
        }

        private static double CursorWidth
        {
            get { return SystemParameters.CursorWidth*CursorWidthPaddingFactor; }
        }

        private Pen pen;

        /// <summary>
        ///     Pen used to outline the filled selection area.
        /// </summary>
        private Pen blankPen;

        /// <summary>
        /// Starting value for the selection.
        /// </summary>
        private double startValue;
        /// <summary>
        /// Ending value for the selection.
        /// </summary>
        private double endValue;

        /// <summary>
        /// Decimal places to show in the selection adorner.
        /// </summary>
        private int decimalPlaces;
        /// <summary>
        /// Start and end mouse positions for determining where to draw the adorner.
        /// </summary>
        private System.Windows.Point startMousePosition;
        private System.Windows.Point endMousePosition;
        private SelectionOrientation orientation = SelectionOrientation.Horizontal;

        private int DecimalPlaces
        {
            get { return decimalPlaces; }
            set
            {
                // Maps the requested count as follows. Anything above 1 shows no decimals.
                // Anything else shows one more than its magnitude: 1 gives 2, 0 gives 1, -2 gives
                // 3, 5 gives 0.
                if ( value > 1 )
                {
                    decimalPlaces = 0;
                }
                else
                {
                    decimalPlaces = Math.Abs(value) + 1;
                }
            }
        }

        private Rect? border = null;

        public SelectionAdorner(UIElement element, Point startMousePosition, double startValue, int decimalPlaces, Rect? selectionRectangle, SelectionOrientation orientation)
            : base(element)
        {
            pen = new Pen(Brushes.Black, 0.2);
            // Fill is read once here, so a later Fill change does not reach this zero-width pen.
            blankPen = new Pen(Fill, 0);
            this.startValue = startValue;
            this.border = selectionRectangle;
            this.orientation = orientation;
            this.startMousePosition = startMousePosition;
            DecimalPlaces = decimalPlaces;
        }

        /// <summary>
        /// Update the endpoints and redraw the adorner.
        /// </summary>
        /// <param name="selectionRectangle">New selection rectangle.</param>
        /// <param name="selectionEndPoint">New end mouse position.</param>
        /// <param name="endValue">New end value.</param>
        public void UpdateAndForceRender(Rect? selectionRectangle, Point selectionEndPoint, double endValue)
        {
            this.endValue = endValue;
            this.endMousePosition = selectionEndPoint;
            border = selectionRectangle;
            InvalidateVisual();
        }

        /// <summary>
        /// Update the endpoints and redraw the adorner.
        /// </summary>
        /// <param name="selectionRectangle">New selection rectangle.</param>
        /// <param name="startValue">New start value.</param>
        /// <param name="endValue">New end value.</param>
        public void UpdateAndForceRender( Nullable<Rect> selectionRectangle, double startValue, double endValue)
        {
            this.endValue = endValue;
            this.startValue = startValue;
            // No pointer position comes with this overload, so the mouse-avoidance test treats the
            // pointer as at the origin.
            this.endMousePosition = new System.Windows.Point(0, 0);
            border = selectionRectangle;
            InvalidateVisual();
        }

        /// <summary>
        /// Update the point and redraw the adorner.
        /// </summary>
        /// <param name="selectionRectangle">New selection rectangle.</param>
        /// <param name="selectionPoint">New selection position.</param>
        /// <param name="value">New value.</param>
        public void UpdateSinglePointAndForceRender(Nullable<Rect> selectionRectangle, Point selectionPoint, double value)
        {
            // Start and end become equal, so only one label is drawn.
            startValue = value;
            UpdateAndForceRender(selectionRectangle, selectionPoint, value);
        }

        /// <summary>
        ///     Draw the Geometry
        /// </summary>
        /// <param name="drawingContext"></param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // Nothing is drawn without a rectangle or while either value is NaN. endValue stays 0
            // until the first update, so a rectangle passed to the constructor is labelled with an
            // end of 0.
            if (border.HasValue && !Double.IsNaN(startValue) && !Double.IsNaN(endValue))
            {
                // The fill has no visible outline. Only the edges at the start and end values get
                // black lines: left and right for horizontal, top and bottom for vertical.
                DrawSelectionRectangle(drawingContext);
                DrawStartAndEndValue(drawingContext);
            }
        }

        /// <summary>
        /// Draw the selection rectangle bordering lines, but omit the side that represents the values.
        /// </summary>
        /// <param name="drawingContext"></param>
        private void DrawSelectionRectangle(System.Windows.Media.DrawingContext drawingContext)
        {
            // Draw the blank portion between start and end value.
            drawingContext.DrawRectangle(Fill, blankPen, border.Value);

            // Start column line.
            drawingContext.DrawLine(pen, border.Value.TopLeft, orientation == SelectionOrientation.Horizontal ? border.Value.BottomLeft : border.Value.TopRight);

            // End column line.
            drawingContext.DrawLine(pen, orientation == SelectionOrientation.Horizontal ? border.Value.TopRight : border.Value.BottomLeft, border.Value.BottomRight);
        }

        /// <summary>
        /// Draw the start and end value labels, if applicable (end value if the selection is not a single line/point).
        /// </summary>
        /// <param name="drawingContext"></param>
        private void DrawStartAndEndValue(System.Windows.Media.DrawingContext drawingContext)
        {
            // Draw the correct start value.
            if (startValue < endValue)
            {
                // The smaller value is always drawn as the start label (left, or bottom when
                // vertical) and the larger as the end label, whichever way the user dragged.
                DrawStartValue(drawingContext, startValue);
                DrawEndValueIfNecessary(drawingContext, endValue);
            }
            else
            {
                DrawStartValue(drawingContext, endValue);
                DrawEndValueIfNecessary(drawingContext, startValue);
            }
        }

        /// <summary>
        /// Draw the specified start value.
        /// </summary>
        /// <param name="drawingContext">Drawing context.</param>
        /// <param name="start">Value to draw.</param>
        private void DrawStartValue(System.Windows.Media.DrawingContext drawingContext, double start)
        {
            var startLabel = new FormattedText(
                GetValueString(start),
                CultureInfo.CurrentCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface("Calibri"),
                // Font size.
                10,
                // Brush.
                Brushes.Black);
            switch (orientation)
            {
                case SelectionOrientation.Horizontal:
                    switch (LabelPosition)
                    {
                        case SelectionLabelPosition.Top:
                            // Top labels sit at Y = 0 of the adorned element, with their right
                            // edge 2 px left of the rectangle.
                            drawingContext.DrawText(startLabel, new Point(border.Value.TopLeft.X - startLabel.Width - 2, 0));
                            break;
                        default:
                        case SelectionLabelPosition.Bottom:
                            // Y comes from the rectangle's height, not its Bottom. The label sits
                            // on the rectangle's bottom edge only when the rectangle starts at Y =
                            // 0.
                            drawingContext.DrawText(startLabel, new Point(border.Value.TopLeft.X - startLabel.Width - 2, border.Value.Height - startLabel.Height));
                            break;
                    }
                    break;
                case SelectionOrientation.Vertical:
                    // The start label goes right of the rectangle with its top at the bottom edge.
                    // The end label sits above the top edge, so vertical labels are never shifted
                    // for the pointer.
                    drawingContext.DrawText(startLabel, new Point(border.Value.BottomRight.X + 2, border.Value.BottomRight.Y));
                    break;
            }
        }

        /// <summary>
        /// Draw the specified end value if it is necessary.
        /// </summary>
        /// <param name="drawingContext">Drawing context.</param>
        /// <param name="end">Value to draw.</param>
        private void DrawEndValueIfNecessary(System.Windows.Media.DrawingContext drawingContext, double end)
        {
            // Compares the fields, not the argument, so equal start and end values (a single
            // point) draw only one label.
            if (endValue != startValue)
            {
                var endLabel = new FormattedText(
                    GetValueString(end),
                    CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new System.Windows.Media.Typeface("Calibri"),
                    // Font size.
                    10,
                    // Brush.
                    Brushes.Black);

                // Indent the end label to account for the presence of the mouse.
                var xPosition = DoesMouseIntersectEndValue(endLabel) ? border.Value.TopRight.X + LabelSpaceForNoIntersection() : border.Value.TopRight.X + 2;

                // In horizontal layout the end label starts 2 px right of the rectangle. When the
                // pointer would cover it, LabelSpaceForNoIntersection sets the offset instead. The
                // vertical case ignores xPosition.
                switch (orientation)
                {
                    case SelectionOrientation.Horizontal:
                        switch (LabelPosition)
                        {
                            case SelectionLabelPosition.Top:
                                drawingContext.DrawText(endLabel, new Point(xPosition, 0));
                                break;
                            default:
                            case SelectionLabelPosition.Bottom:
                                drawingContext.DrawText(endLabel, new Point(xPosition, border.Value.Height - endLabel.Height));
                                break;
                        }
                        break;
                    case SelectionOrientation.Vertical:
                        drawingContext.DrawText(endLabel, new Point(border.Value.TopRight.X + 2, border.Value.TopRight.Y - endLabel.Height));
                        break;
                }
            }
        }

        /// <summary>
        /// True when the scaled cursor box at endMousePosition reaches into the label row and
        /// extends past the drag start on X. Only the horizontal layout uses the result.
        /// </summary>
        private bool DoesMouseIntersectEndValue(FormattedText label)
        {
            switch (LabelPosition)
            {
                case SelectionLabelPosition.Top:
                    // If the mouse is too far to the right and up, does it intersect the end value label and the start value?
                    return endMousePosition.Y - label.Height <= 0
                             && endMousePosition.X + CursorWidth > startMousePosition.X;
                default:
                case SelectionLabelPosition.Bottom:
                    // If the mouse is too far to the right and down.
                    return endMousePosition.Y + CursorHeight + label.Height > border.Value.Height
                             && endMousePosition.X + CursorWidth > startMousePosition.X;
            }
        }

        /// <summary>
        /// Get the label indent space needed to squeeze the end value label between the cursor and the start value label
        /// after it should be drawn.
        /// </summary>
        /// <returns></returns>
        private double LabelSpaceForNoIntersection()
        {
            // Equals CursorWidth plus how far the pointer has moved right of the drag start.
            // Dragging right always exceeds CursorWidth, so the cap returns CursorWidth. Dragging
            // left by 5 with a 12.8 cursor width gives 7.8. The intersection test passes only
            // while a leftward move is under CursorWidth, so the result stays positive there.
            var distanceBetweenCursorsOnX = CursorWidth - (startMousePosition.X - endMousePosition.X);
            if (distanceBetweenCursorsOnX > CursorWidth )
            {
                return CursorWidth;
            }
            return distanceBetweenCursorsOnX;
        }

        /// <summary>
        /// Get the string representation of a double beginning and ending selection value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private string GetValueString(double value)
        {
            switch ( LabelFormat )
            {
                case LabelDisplay.Commas:
                    // Rounds to whole numbers with the current culture's group separator. A value
                    // that rounds to zero formats as an empty string.
                    return value.ToString("#,###");
                default:
                case LabelDisplay.DecimalPlaces:
                    // Invariant culture keeps the decimal separator a period whatever the user's
                    // locale.
                    return value.ToString("F" + DecimalPlaces.ToString(), CultureInfo.InvariantCulture);
            }
        }
    }
}
