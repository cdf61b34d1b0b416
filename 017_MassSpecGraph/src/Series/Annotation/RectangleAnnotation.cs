/*
 * Draws a filled, bordered rectangle between two data corners as a WPF Border on a Canvas. Render
 * maps both corners to screen coordinates and clamps the vertical edges to the surface. It sorts
 * the edges and sizes the Border from their differences. Mouse presses on the newest Border are
 * routed to the base click events.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class RectangleAnnotation : PlotAnnotationBase
    {
        private Color borderColor;
        private Color fillColor;
        private Thickness borderThickness;
        private Border currentBorder;

        /// <summary>
        ///     Create a rectangle plot Annotation.
        /// </summary>
        public RectangleAnnotation(Color borderColor, Color fillColor, Thickness borderThickness,
                                   double xDataPoint1, double yDataPoint1,
                                   double xDataPoint2, double yDataPoint2)
        {
            this.borderColor = borderColor;
            this.fillColor = fillColor;
            this.borderThickness = borderThickness;
            Start = new Point(xDataPoint1, yDataPoint1);
            End = new Point(xDataPoint2, yDataPoint2);
        }

        internal override void Render(Canvas canvas, DataSeriesCollection series, Size screenSize)
        {
            double rectLeft = DataPointConverter.ToScreenValue(Start.X, series.VisibleXRange, screenSize.Width);
            // Screen y is flipped, so a data y that is larger gives a smaller screen y.
            double rectBottom = screenSize.Height - DataPointConverter.ToScreenValue(Start.Y, series.VisibleYRange, screenSize.Height);
            double rectRight = DataPointConverter.ToScreenValue(End.X, series.VisibleXRange, screenSize.Width);
            double rectTop = screenSize.Height - DataPointConverter.ToScreenValue(End.Y, series.VisibleYRange, screenSize.Height);

            // Vertical edges are clamped to 0..Height; the horizontal edges are not clamped.
            rectTop = rectTop > screenSize.Height ? screenSize.Height : rectTop;
            rectBottom = rectBottom > screenSize.Height ? screenSize.Height : rectBottom;
            rectTop = rectTop <= 0 ? 0 : rectTop;
            rectBottom = rectBottom <= 0 ? 0 : rectBottom;

            // After this swap rectBottom holds the smaller screen y, the edge shown on top: height
            // 200 with Start.Y at 50 px and End.Y at 150 px gives rectBottom 150 and rectTop 50,
            // swapped to 50 and 150, so the Border sits at y 50 and is 100 tall.
            if (rectBottom > rectTop)
            {
                double temp = rectBottom;
                rectBottom = rectTop;
                rectTop = temp;
            }

            // NaN survives the clamps and the swap, because every comparison with NaN is false,
            // and is caught here.
            if (double.IsNaN(rectLeft) || double.IsNaN(rectBottom) || double.IsNaN(rectRight) || double.IsNaN(rectTop))
            {
                return;
            }

            Border border = new Border
            {
                BorderBrush = new SolidColorBrush(borderColor),
                Background = new SolidColorBrush(fillColor),
                BorderThickness = borderThickness,
                Width = Math.Abs(rectRight - rectLeft),
                Height = Math.Abs(rectTop - rectBottom)
            };

            Canvas.SetTop(border, rectBottom);
            Canvas.SetLeft(border, Math.Min(rectLeft, rectRight));
            canvas.Children.Add(border);

            if (IsAnyAnnotationEventLive)
            {
                // Unhooks the previous Border so only the newest one forwards clicks.
                if (currentBorder != null)
                {
                    currentBorder.MouseLeftButtonDown -= OnMouseLeftButtonDown;
                    currentBorder.MouseRightButtonDown -= OnMouseRightButtonDown;
                }

                currentBorder = border;
                border.MouseLeftButtonDown += OnMouseLeftButtonDown;
                border.MouseRightButtonDown += OnMouseRightButtonDown;
            }
        }
    }
}
