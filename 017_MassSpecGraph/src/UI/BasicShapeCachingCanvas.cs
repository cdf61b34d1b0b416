/*
 * Draws ellipses and polygons directly into the canvas's own render output instead of hosting them
 * as child elements. AddElement turns a shape into a snapshot of its frozen brush, a new pen and
 * its position or geometry; OnRender replays every snapshot after the canvas background, and
 * ReleaseCache empties both lists. A cached shape only appears once the canvas is next rendered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// Canvas that caches ellipses and polygons and draws them directly in OnRender.
    /// </summary>
    public class BasicShapeCachingCanvas : Canvas
    {
        private List<ShapeWrapper> _elipseCache = new List<ShapeWrapper>();
        private List<GeometryWrapper> _polygonCache = new List<GeometryWrapper>();

        /// <summary>
        /// Only Ellipse and Polygon are kept; any other element is ignored, and the element is
        /// never added to Children.
        /// </summary>
        public void AddElement(System.Windows.UIElement element)
        {
            if (element is Ellipse)
                _elipseCache.Add(new ShapeWrapper(element as Ellipse));
            else if (element is Polygon)
                _polygonCache.Add(new GeometryWrapper(element as Polygon));
        }

        public void ReleaseCache()
        {
            _elipseCache.Clear();
            _polygonCache.Clear();
        }

        /// <summary>
        /// Ellipses are drawn first and polygons after, so polygons overlap ellipses.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            foreach (var elipse in _elipseCache)
                dc.DrawEllipse(elipse.Brush, elipse.Pen, elipse.Point, elipse.RadiusX, elipse.RadiusY);

            foreach (var polygon in _polygonCache)
                dc.DrawGeometry(polygon.Brush, polygon.Pen, polygon.Geometry);
        }

        private class GeometryWrapper
        {
            public GeometryWrapper(Polygon polygon)
            {
                var geometry = new StreamGeometry();

                using (StreamGeometryContext gc = geometry.Open())
                {
                    PointCollection polygonPoints = polygon.Points;
                    // First requires at least one point. The figure starts there, every other
                    // point that differs from it is joined by a line, and a final line returns to
                    // it.
                    Point firstPoint = polygonPoints.First();
                    gc.BeginFigure(firstPoint, true , true /* is closed*/);
                    foreach (Point point in polygonPoints.Where(point => point != firstPoint))
                        gc.LineTo(point, true /* is stroked */, true /* is smooth join */);

                    gc.LineTo(firstPoint, true /* is stroked */, true /* is smooth join */);
                }

                Geometry = geometry;
                Brush = polygon.Fill;
                // Freezing makes the shape's own Fill brush immutable, and checking CanFreeze
                // first avoids the exception Freeze throws for brushes that cannot be frozen.
                if (Brush.CanFreeze)
                    Brush.Freeze();

                Pen = new Pen(polygon.Stroke, polygon.StrokeThickness);
                if (Pen.CanFreeze)
                    Pen.Freeze();
            }

            public StreamGeometry Geometry { get; }
            public Brush Brush { get; }
            public Pen Pen { get; }
        }

        private class ShapeWrapper
        {
            public ShapeWrapper(Shape e)
            {
                Brush = e.Fill;
                if (Brush.CanFreeze)
                    Brush.Freeze();

                Pen = new Pen(e.Stroke, e.StrokeThickness);
                if (Pen.CanFreeze)
                    Pen.Freeze();

                // The position comes from the Canvas.Left and Canvas.Top values set on the shape.
                Point = new Point((double)e.GetValue(LeftProperty), (double)e.GetValue(TopProperty));
                RadiusX = e.Width;
                RadiusY = e.Height;
            }

            public Brush Brush { get; }
            public Pen Pen { get; }
            public Point Point { get; }
            public double RadiusX { get; }
            public double RadiusY { get; }
        }
    }
}
