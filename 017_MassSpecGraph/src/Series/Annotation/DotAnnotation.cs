/*
 * Draws a small filled marker (circle, square, diamond, triangle, inverted triangle, inverted dome
 * or cross) at a fixed height near the top of the drawing surface, at the screen x of an axis
 * value. Render records the collection it was drawn with, so a later Color change can ask that
 * collection to redraw. Every shape is centred on (screenX, LineOffset) and sized from size. Each
 * filled shape uses a zero-width transparent pen, so only its fill shows.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Windows;
    using System.Windows.Media;
    using Series.Visualization;

    public class DotAnnotation : AxisAnnotationBase
    {
        /// <summary>
        /// Fixed screen y of every marker's centre, in pixels from the top of the surface (WPF y
        /// grows downward).
        /// </summary>
        private const double LineOffset = 27;
        private Color color;
        private double size;
        /// <summary>
        /// Stays null until the first Render; until then a Color change is only stored and triggers
        /// no redraw.
        /// </summary>
        private DataSeriesCollection series;
        private PointShape shape;

        public Color Color
        {
            get { return color; }
            set
            {
                color = value;
                if (series != null)
                {
                    series.OnDataChanged();
                }
            }
        }

        public DotAnnotation(Color color, PointShape shape, double size, double xDataPoint)
        {
            this.color = color;
            this.size = size;
            this.shape = shape;
            DataPoint = xDataPoint;
        }

        /// <summary>
        /// Maps DataPoint to a pixel column from VisibleXRange and the width. Markers whose column
        /// falls outside 0..Width are not drawn; a NaN column also fails both comparisons and is
        /// skipped.
        /// </summary>
        internal override void Render(DrawingContext drawingContext, DataSeriesCollection series, Size screenSize)
        {
            this.series = series;

            double screenX = DataPointConverter.ToScreenValue(DataPoint, series.VisibleXRange, screenSize.Width);

            if (!(screenX >= 0 && screenX <= screenSize.Width))
            {
                return;
            }

            // None draws nothing. Circle and any value not listed fall through to the ellipse.
            switch (shape)
            {
                case PointShape.Diamond:
                    DrawDiamond(drawingContext, screenX);
                    break;
                case PointShape.Square:
                    DrawSquare(drawingContext, screenX);
                    break;
                case PointShape.Triangle:
                    DrawTriangle(drawingContext, screenX);
                    break;
                case PointShape.Inverted_Triangle:
                    DrawInvertedTriangle(drawingContext, screenX);
                    break;
                case PointShape.InvertedDome:
                    DrawInvertedDome(drawingContext, screenX);
                    break;
                case PointShape.Cross:
                    DrawCross(drawingContext, screenX);
                    break;
                case PointShape.None:
                    break;
                case PointShape.Circle:
                default:
                    DrawEllipse(drawingContext, screenX);
                    break;
            }
        }

        /// <summary>
        /// Both radii equal size, so a circle is 2 × size across while the other shapes span size;
        /// for size 8 the circle is 16 px wide and a square is 8 px.
        /// </summary>
        private void DrawEllipse(DrawingContext drawingContext, double screenX)
        {
            drawingContext.DrawEllipse(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), new Point(screenX, LineOffset), size, size);
        }

        private void DrawSquare(DrawingContext drawingContext, double screenX)
        {
            // Corners run top-left (start point), bottom-left, bottom-right, top-right, and the
            // closed figure joins the last corner back to the start.
            var halfSize = size / 2.0;
            var lineSegments = new[]
            {
                new LineSegment(new Point(screenX - halfSize, LineOffset + halfSize), true),
                new LineSegment(new Point(screenX + halfSize, LineOffset + halfSize), true),
                new LineSegment(new Point(screenX + halfSize, LineOffset - halfSize), true)
            };

            var figure = new PathFigure(new Point(screenX - halfSize, LineOffset - halfSize), lineSegments, true);
            var geometry = new PathGeometry(new[] {figure});

            drawingContext.DrawGeometry(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), geometry);
        }

        private void DrawDiamond(DrawingContext drawingContext, double screenX)
        {
            var halfSize = size / 2.0;
            // Vertices run top (start point), left, bottom, right, each halfSize from the centre,
            // giving a square turned 45 degrees.
            var lineSegments = new[]
            {
                new LineSegment(new Point(screenX - halfSize, LineOffset), true),
                new LineSegment(new Point(screenX, LineOffset + halfSize), true),
                new LineSegment(new Point(screenX + halfSize, LineOffset), true)
            };

            var figure = new PathFigure(new Point(screenX, LineOffset - halfSize), lineSegments, true);
            var geometry = new PathGeometry(new[] {figure});

            drawingContext.DrawGeometry(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), geometry);
        }

        private void DrawTriangle(DrawingContext drawingContext, double screenX)
        {
            var halfSize = size / 2.0;
            // Apex at the top (start point), base along the bottom, so the triangle points up.
            var lineSegments = new[]
            {
                new LineSegment(new Point(screenX - halfSize, LineOffset + halfSize), true),
                new LineSegment(new Point(screenX + halfSize, LineOffset + halfSize), true)
            };

            var figure = new PathFigure(new Point(screenX, LineOffset - halfSize), lineSegments, true);
            var geometry = new PathGeometry(new[] {figure});

            drawingContext.DrawGeometry(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), geometry);
        }

        private void DrawInvertedTriangle(DrawingContext drawingContext, double screenX)
        {
            var halfSize = size / 2.0;
            var lineSegments = new[]
            {
                new LineSegment(new Point(screenX + halfSize, LineOffset - halfSize), true),
                new LineSegment(new Point(screenX, LineOffset + halfSize), true)
            };

            // Base at the top and apex at the bottom, pointing down at the axis value.
            var figure = new PathFigure(new Point(screenX - halfSize, LineOffset - halfSize), lineSegments, true);
            var geometry = new PathGeometry(new[] {figure});

            drawingContext.DrawGeometry(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), geometry);
        }

        private void DrawInvertedDome(DrawingContext drawingContext, double screenX)
        {
            var halfSize = size / 2.0;
            // The arc runs from the top-right corner back to the top-left with radius halfSize,
            // tracing the lower half circle under the flat top edge.
            var lineSegments = new PathSegment[]
            {
                new LineSegment(new Point(screenX + halfSize, LineOffset - halfSize), true),
                new ArcSegment(new Point(screenX - halfSize, LineOffset - halfSize), new Size(halfSize, halfSize), 0, false, SweepDirection.Clockwise, true)
            };

            // Flat edge at the top and a half circle below it, bulging down towards the axis value.
            var figure = new PathFigure(new Point(screenX - halfSize, LineOffset - halfSize), lineSegments, true);
            var geometry = new PathGeometry(new[] {figure});

            drawingContext.DrawGeometry(new SolidColorBrush(color), new Pen(Brushes.Transparent, 0), geometry);
        }

        private void DrawCross(DrawingContext drawingContext, double screenX)
        {
            var halfSize = size / 2.0;
            // Stroke width is a fifth of size but never below 1 px: size 10 gives 2 px, size 3
            // gives 1 px.
            var pen = new Pen(new SolidColorBrush(color), System.Math.Max(1.0, size / 5.0));

            // Two diagonals of the size × size box cross at the centre to form an X.
            drawingContext.DrawLine(pen, new Point(screenX - halfSize, LineOffset - halfSize), new Point(screenX + halfSize, LineOffset + halfSize));
            drawingContext.DrawLine(pen, new Point(screenX - halfSize, LineOffset + halfSize), new Point(screenX + halfSize, LineOffset - halfSize));
        }
    }
}
