/*
 * Shades the area between a series' curve and a flat baseline, between two x values, as a filled
 * Polygon. Render clamps the requested span to the series' x range and finds the data indices
 * inside it. It interpolates the curve height at both span edges and outlines the region: curve
 * edge, baseline, other curve edge, then the data points in between. The fill is dimmed when
 * another series is selected, and mouse presses on the newest polygon are routed to the base click
 * events.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Axis;

    public class PeakAreaAnnotation : PlotAnnotationBase
    {
        private SeriesBase series;
        private DashStyle style;
        private double opacity;
        private Polygon currentPolygon;
        private Brush fillBrush;

        public PeakAreaAnnotation(SeriesBase series, double opacity, double startXDataPoint, double endXDataPoint, double baselineIntensity)
        {
            this.series = series;
            this.opacity = opacity;
            Start = new Point(startXDataPoint, baselineIntensity);
            End = new Point(endXDataPoint, baselineIntensity);
            // The series brush is cloned because Render changes Opacity on fillBrush; here that
            // leaves the series' own brush alone.
            fillBrush = series.VisualizationType.Color.Clone();
        }

        public PeakAreaAnnotation(SeriesBase series, Brush colorFillBrush, double opacity, double startXDataPoint, double endXDataPoint, double baselineIntensity)
        {
            this.series = series;
            this.opacity = opacity;
            Start = new Point(startXDataPoint, baselineIntensity);
            End = new Point(endXDataPoint, baselineIntensity);
            // This brush is used as given, so Render's Opacity changes apply to the caller's brush
            // object itself.
            fillBrush = colorFillBrush;
        }

        internal override void Render(Canvas canvas, DataSeriesCollection seriesCollection, Size screenSize)
        {
            if (series.Count == 0)
            {
                return;
            }

            var start = Start;

            DataPoint dataPoint = series.GetDataPoint(0);
            // The span is clamped to the first and last data point x, so the area never reaches
            // beyond the series.
            if (start.X < dataPoint.X)
            {
                start = new Point(dataPoint.X, start.Y);
            }

            var end = End;
            DataPoint point = series.GetDataPoint(series.Count - 1);
            if (end.X > point.X)
            {
                end = new Point(point.X, end.Y);
            }

            // Dimmed only when a different series is selected; with no selection or this series
            // selected, the plain opacity is used.
            if (seriesCollection.SelectedSeries != null && seriesCollection.SelectedSeries != series)
            {
                fillBrush.Opacity = opacity * series.VisualizationType.DimmedPercentage;
            }
            else
            {
                fillBrush.Opacity = opacity;
            }

            var polygon = new Polygon
            {
                StrokeThickness = 0,
                Fill = fillBrush
            };

            // endIndex is one below the index nearest end.X and startIndex is the index nearest
            // start.X; if that leaves nothing between them, no polygon is drawn.
            int endIndex = series.FindIndexOfNearestDataPoint(end.X) - 1;
            int startIndex = series.FindIndexOfNearestDataPoint(start.X);
            if (endIndex < startIndex)
            {
                return;
            }

            DataPoint dataPointExtendedEnd = series.GetDataPoint(endIndex);
            // Each edge takes a neighbour on its outer side for interpolation, reusing the same
            // index at the last or first point.
            DataPoint dataPointExtendedEnd1 = series.GetDataPoint(endIndex < series.Count - 1 ? endIndex + 1 : endIndex);

            DataPoint dataPointExtendedStart = series.GetDataPoint(startIndex);
            DataPoint dataPointExtendedStart1 = series.GetDataPoint(startIndex > 0 ? startIndex - 1 : 0);

            double interpolatedEndY = InterpolateY(end.X, dataPointExtendedEnd.X, dataPointExtendedEnd1.X, dataPointExtendedEnd.Y, dataPointExtendedEnd1.Y);
            double interpolatedStartY = InterpolateY(start.X, dataPointExtendedStart1.X, dataPointExtendedStart.X, dataPointExtendedStart1.Y, dataPointExtendedStart.Y);

            Point screenPoint1 = DataPointConverter.ToScreenPoint(new DataPoint(end.X, interpolatedEndY), seriesCollection.VisibleXRange, seriesCollection.VisibleYRange, screenSize);
            Point screenPoint2 = DataPointConverter.ToScreenPoint(new DataPoint(end.X, end.Y), seriesCollection.VisibleXRange, seriesCollection.VisibleYRange, screenSize);
            Point screenPoint3 = DataPointConverter.ToScreenPoint(new DataPoint(start.X, interpolatedStartY), seriesCollection.VisibleXRange, seriesCollection.VisibleYRange, screenSize);
            Point screenPoint4 = DataPointConverter.ToScreenPoint(new DataPoint(start.X, start.Y), seriesCollection.VisibleXRange, seriesCollection.VisibleYRange, screenSize);

            // Point order: curve at end, baseline at end, baseline at start, curve at start; the
            // data points added next walk from start back toward end and the polygon closes onto
            // the first point.
            polygon.Points.Add(screenPoint1);
            polygon.Points.Add(screenPoint2);
            polygon.Points.Add(screenPoint4);
            polygon.Points.Add(screenPoint3);

            // Starts at negative infinity rather than at a real point, so the first data point is
            // compared against a point infinitely far away.
            Point lastPoint = new Point(double.NegativeInfinity, double.NegativeInfinity);
            for (int index = startIndex; index < series.Count; index++)
            {
                DataPoint currentPoint = series.GetDataPoint(index);
                // The walk stops at the first point beyond endIndex's x.
                if (currentPoint.X <= series.GetDataPoint(endIndex).X)
                {
                    var point3 = DataPointConverter.ToScreenPoint(currentPoint, seriesCollection.VisibleXRange, seriesCollection.VisibleYRange, screenSize);
                    // Points too close to the previous kept point are dropped to thin out the
                    // outline.
                    if (Calculator.IsLineGreaterThanSubPixel(lastPoint, point3))
                    {
                        polygon.Points.Add(point3);
                        lastPoint = point3;
                    }
                }
                else
                {
                    break;
                }
            }

            canvas.Children.Add(polygon);

            if (IsAnyAnnotationEventLive)
            {
                if (currentPolygon != null)
                {
                    // Unhooks the previous polygon so only the newest one forwards clicks.
                    currentPolygon.MouseLeftButtonDown -= OnMouseLeftButtonDown;
                    currentPolygon.MouseRightButtonDown -= OnMouseRightButtonDown;
                }

                currentPolygon = polygon;
                polygon.MouseLeftButtonDown += OnMouseLeftButtonDown;
                polygon.MouseRightButtonDown += OnMouseRightButtonDown;
            }
        }

        /// <summary>
        /// Straight-line interpolation between (x0, y0) and (x1, y1): x 5 between (4, 10) and (6,
        /// 30) gives 10 + 1 × 20 / 2 = 20. When x0 equals x1, the average of y0 and y1 is returned
        /// instead of dividing by zero.
        /// </summary>
        public static double InterpolateY(double x, double x0, double x1, double y0, double y1)
        {
            if (x1 - x0 == 0)
            {
                return (y0 + y1) / 2;
            }

            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }
    }
}
