/*
 * Draws a straight line between two data points as a WPF Line on a Canvas. Render turns both
 * points into screen coordinates and places the line at the start point, with its end given
 * relative to that start. It sets a dash pattern for four DashStyles values. It then routes mouse
 * presses on the newest Line to the base class click events.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public class LineAnnotation : PlotAnnotationBase
    {
        protected Color color;
        protected DashStyle style;
        protected double thickness;
        protected Line currentLine;

        public LineAnnotation(Color color, double thickness, DashStyle style,
                              double xDataPoint1, double yDataPoint1,
                              double xDataPoint2, double yDataPoint2)
        {
            this.color = color;
            this.thickness = thickness;
            this.style = style;
            Start = new Point(xDataPoint1, yDataPoint1);
            End = new Point(xDataPoint2, yDataPoint2);
        }

        /// <summary>
        /// Any endpoint that maps to NaN cancels the whole line.
        /// </summary>
        internal override void Render(Canvas canvas, DataSeriesCollection series, Size screenSize)
        {
            double screenX1 = DataPointConverter.ToScreenValue(Start.X, series.VisibleXRange, screenSize.Width);
            double screenY1 = screenSize.Height - DataPointConverter.ToScreenValue(Start.Y, series.VisibleYRange, screenSize.Height);
            double screenX2 = DataPointConverter.ToScreenValue(End.X, series.VisibleXRange, screenSize.Width);
            double screenY2 = screenSize.Height - DataPointConverter.ToScreenValue(End.Y, series.VisibleYRange, screenSize.Height);

            if (double.IsNaN(screenX1) || double.IsNaN(screenY1) || double.IsNaN(screenX2) || double.IsNaN(screenY2))
            {
                return;
            }

            // The Line's own coordinates start at 0,0 and Canvas.SetTop/SetLeft below move that
            // origin to the start point, so X2/Y2 hold the offset to the end point.
            Line line = new Line
            {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = thickness,
                X1 = 0, Y1 = 0, X2 = screenX2 - screenX1, Y2 = screenY2 - screenY1
            };

            // Only these four styles are given a dash array; any other style leaves a solid line.
            // Shape dash lengths count in multiples of StrokeThickness, so {2, 2} with thickness 2
            // gives 4 px dashes and 4 px gaps.
            if (style == DashStyles.Dash)
            {
                line.StrokeDashArray = new DoubleCollection {2, 2};
            }
            else if (style == DashStyles.DashDot)
            {
                line.StrokeDashArray = new DoubleCollection {2, 1};
            }
            else if (style == DashStyles.DashDotDot)
            {
                line.StrokeDashArray = new DoubleCollection {2, 1, 1};
            }
            else if (style == DashStyles.Dot)
            {
                line.StrokeDashArray = new DoubleCollection {1, 1};
            }

            Canvas.SetTop(line, screenY1);
            Canvas.SetLeft(line, screenX1);
            canvas.Children.Add(line);

            // Handlers are attached only when a click event already had a subscriber at render
            // time; subscribing later takes effect on the next Render.
            if (IsAnyAnnotationEventLive)
            {
                // Unhooks the previously drawn Line first, so only the newest Line forwards clicks
                // to this annotation.
                if (currentLine != null)
                {
                    currentLine.MouseLeftButtonDown -= OnMouseLeftButtonDown;
                    currentLine.MouseRightButtonDown -= OnMouseRightButtonDown;
                }

                currentLine = line;
                line.MouseLeftButtonDown += OnMouseLeftButtonDown;
                line.MouseRightButtonDown += OnMouseRightButtonDown;
            }
        }
    }
}
