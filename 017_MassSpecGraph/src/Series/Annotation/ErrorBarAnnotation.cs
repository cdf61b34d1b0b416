/*
 * Draws a vertical error bar from one y value to another at a fixed x. The vertical stroke comes
 * from the inherited line rendering. Short horizontal caps of width capWidth are then added at
 * either end, centred on the bar and placed on the same Canvas.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;

    public class ErrorBarAnnotation : LineAnnotation
    {
        protected double capWidth = 10;

        public virtual bool ShowStartCap { get; set; } = true;
        public virtual bool ShowEndCap { get; set; } = true;

        /// <summary>
        /// xDataPoint is passed as both the start and end x, so the inherited line is always
        /// vertical.
        /// </summary>
        public ErrorBarAnnotation(Color color, double thickness,
                                  double capWidth, DashStyle style, double xDataPoint,
                                  double yDataPoint1, double yDataPoint2)
            : base(color, thickness, style, xDataPoint, yDataPoint1, xDataPoint, yDataPoint2)
        {
            this.capWidth = capWidth;
        }

        internal override void Render(Canvas canvas, DataSeriesCollection series, Size screenSize)
        {
            base.Render(canvas, series, screenSize);

            // Caps are skipped when the width is zero or negative or when both ends are hidden;
            // the vertical line has already been drawn by then.
            if (capWidth <= 0 || (!ShowStartCap && !ShowEndCap))
            {
                return;
            }

            double screenX = DataPointConverter.ToScreenValue(Start.X, series.VisibleXRange, screenSize.Width);
            // Screen y is flipped (Height minus the scaled value) because data y grows upward and
            // canvas y grows downward.
            double screenY1 = screenSize.Height - DataPointConverter.ToScreenValue(Start.Y, series.VisibleYRange, screenSize.Height);
            double screenY2 = screenSize.Height - DataPointConverter.ToScreenValue(End.Y, series.VisibleYRange, screenSize.Height);

            if (double.IsNaN(screenX) || double.IsNaN(screenY1) || double.IsNaN(screenY2))
            {
                return;
            }

            // Each cap is centred on the bar: capWidth 10 at screenX 100 spans 95 to 105.
            double halfCapWidth = capWidth / 2;
            if (ShowStartCap)
            {
                Line line = new Line
                {
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = thickness,
                    X1 = 0, Y1 = 0, X2 = capWidth, Y2 = 0
                };
                Canvas.SetTop(line, screenY1);
                Canvas.SetLeft(line, screenX - halfCapWidth);
                canvas.Children.Add(line);
            }

            if (ShowEndCap)
            {
                Line line = new Line
                {
                    Stroke = new SolidColorBrush(color),
                    StrokeThickness = thickness,
                    X1 = 0, Y1 = 0, X2 = capWidth, Y2 = 0
                };
                Canvas.SetTop(line, screenY2);
                Canvas.SetLeft(line, screenX - halfCapWidth);
                canvas.Children.Add(line);
            }
        }
    }
}
