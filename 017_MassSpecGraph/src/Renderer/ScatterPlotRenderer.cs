/*
 * Draws each data point of a series as a small clickable marker on a canvas and reports clicks
 * back to the series that drew the marker. Render maps every point to screen coordinates over the
 * visible x and y ranges and draws only those inside the screen rectangle. The marker shape comes
 * from the series' ScatterPlotVisualization. The size comes from its PointSize, raised to a
 * minimum and enlarged for the selected series. The colour comes from the series brush, dimmed
 * when another series is selected. Each marker is tagged with its DataPoint and recorded in a weak
 * table against its series. A click therefore reaches the right series even after later series
 * were rendered. Markers go through AddElement when the canvas is a BasicShapeCachingCanvas, and
 * into Children otherwise.
 */
using MassSpecGraph.Series.Visualization;
using System.Windows;
using MassSpecGraph.Series;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using MassSpecGraph.UI;

namespace MassSpecGraph.Renderer
{
    class ScatterPlotRenderer : IRenderer
    {
        /// <summary>
        /// Minimum marker size in pixels; a PointSize below 2 is raised to 2 by GetLineThickness.
        /// </summary>
        private const double PointOverlapThreshold = 2.0;
        private DataSeriesCollection dataSeries;
        /// <summary>
        /// The series currently being drawn. Render sets it before any DrawPoint call; OnMouseDown
        /// falls back to it when a shape is missing from the table.
        /// </summary>
        private Series.SeriesBase series;
        /// <summary>
        /// Maps each drawn marker to the series that drew it. Keys are held weakly, so an entry
        /// disappears once its shape is garbage collected.
        /// </summary>
        private readonly ConditionalWeakTable<object, SeriesBase> pointSeries = new ConditionalWeakTable<object, SeriesBase>();
        private Canvas canvas;
        /// <summary>
        /// Saved by Render; IsPointWithinVisibleRange tests against these bounds.
        /// </summary>
        private Size screenSize;

        public ScatterPlotRenderer(Canvas canvas, DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
        }

        public void Render(SeriesBase series, System.Windows.Size screenSize)
        {
            this.series = series;
            this.screenSize = screenSize;

            DataRange visibleRangeX = dataSeries.VisibleXRange;
            DataRange visibleRangeY = dataSeries.VisibleYRange;

            // An empty series draws nothing.
            if (series.Count > 0)
            {
                // Colour and size are computed once per series and shared by all its markers.
                Brush pointColor = GetLineColor(series);
                double pointThickness = GetLineThickness(series);

                DataPoint dataPoint = series.GetDataPoint(0);
                Point screenPoint = DataPointConverter.ToScreenPoint(dataPoint, visibleRangeX, visibleRangeY, screenSize);
                // Every point, the first included, is drawn only when it falls within the plot
                // area.
                if (IsPointWithinVisibleRange(screenPoint))
                {
                    DrawPoint(pointColor, pointThickness, screenPoint, dataPoint);
                }

                // The loop covers indices 1 to Count-1, so with index 0 handled above, each point
                // is visited once. Example: Count 3 gives index 0 first, then i = 0 and 1 load
                // points 1 and 2.
                for (int i = 0; i < series.Count - 1; i++)
                {
                    dataPoint = series.GetDataPoint(i + 1);
                    screenPoint = DataPointConverter.ToScreenPoint(dataPoint, visibleRangeX, visibleRangeY, screenSize);
                    if (IsPointWithinVisibleRange(screenPoint))
                    {
                        DrawPoint(pointColor, pointThickness, screenPoint, dataPoint);
                    }
                }
            }
        }

        private void DrawPoint(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            UIElement point;

            // The series' VisualizationType must be a ScatterPlotVisualization, or this cast
            // throws InvalidCastException.
            switch (((ScatterPlotVisualization)series.VisualizationType).PointShape)
            {
                case PointShape.Diamond:
                    point = DrawDiamond(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
                case PointShape.Square:
                    point = DrawSquare(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
                case PointShape.Triangle:
                    point = DrawTriangle(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
                case PointShape.Cross:
                    point = DrawCross(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
                case PointShape.HorizontalLine:
                    point = DrawHorizontalLine(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
                case PointShape.None:
                    // Invisible marker: nothing is drawn for the point.
                    return;
                case PointShape.Circle:
                default:
                    point = DrawCircle(pointColor, pointThickness, screenPoint, dataPoint);
                    break;
            }

            // Each shape is newly created, so it is never already a key when added here. The table
            // records which series owns the click target.
            pointSeries.Add(point, series);
            // The as-cast yields null for an ordinary Canvas, which selects the Children branch
            // below.
            BasicShapeCachingCanvas shapeCanvas = canvas as UI.BasicShapeCachingCanvas;
            if (shapeCanvas != null)
            {
                shapeCanvas.AddElement(point);
            }
            else
            {
                canvas.Children.Add(point);
            }
        }

        private UIElement DrawDiamond(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            Polygon polygon = new Polygon() { StrokeThickness = 0, Fill = pointColor};
            // Vertices sit offset pixels above, left of, below and right of the point. Example: a
            // thickness of 6 puts each corner 3 px from the centre.
            double offset = pointThickness / 2;
            polygon.Points.Add(new Point(screenPoint.X, screenPoint.Y - offset));
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y));
            polygon.Points.Add(new Point(screenPoint.X, screenPoint.Y + offset));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y));
            polygon.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event
            polygon.Tag = dataPoint;
            return polygon;
        }

        private UIElement DrawSquare(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            // The four corners lie at plus or minus offset on both axes, giving a square
            // pointThickness wide.
            Polygon polygon = new Polygon() { StrokeThickness = 0, Fill = pointColor };
            double offset = pointThickness / 2;
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y - offset));
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y + offset));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y + offset));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y - offset));
            polygon.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event 
            polygon.Tag = dataPoint;
            return polygon;
        }

        private UIElement DrawTriangle(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            Polygon polygon = new Polygon() { StrokeThickness = 0, Fill = pointColor };
            double offset = pointThickness / 2;
            // The apex is offset above the point and the base lies offset below, so the triangle
            // points upward.
            polygon.Points.Add(new Point(screenPoint.X, screenPoint.Y - offset));
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y + offset));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y + offset));
            polygon.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event  
            polygon.Tag = dataPoint;
            return polygon;
        }

        private UIElement DrawCross(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            // Both diagonals are traced as the outline of a polygon with no area (corner, centre,
            // next corner, centre, ...), so the polygon's stroke draws an X.
            Polygon polygon = new Polygon() { StrokeThickness = System.Math.Max(1.0, pointThickness / 5), Stroke = pointColor, Fill = Brushes.Transparent };
            double offset = pointThickness / 2;
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y - offset));
            polygon.Points.Add(screenPoint);
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y - offset));
            polygon.Points.Add(screenPoint);
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y + offset));
            polygon.Points.Add(screenPoint);
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y + offset));
            polygon.Points.Add(screenPoint);
            polygon.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event
            polygon.Tag = dataPoint;
            return polygon;
        }

        private UIElement DrawHorizontalLine(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            // A bar PointSize wide and 2 pixels high, centred on the point.
            Polygon polygon = new Polygon() { StrokeThickness = 0, Fill = pointColor };
            // Only the width scales with the point size; the height stays at 2 px whatever the
            // size.
            double offset = pointThickness / 2;
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y - 1));
            polygon.Points.Add(new Point(screenPoint.X - offset, screenPoint.Y + 1));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y + 1));
            polygon.Points.Add(new Point(screenPoint.X + offset, screenPoint.Y - 1));
            polygon.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event
            polygon.Tag = dataPoint;
            return polygon;
        }

        private UIElement DrawCircle(Brush pointColor, double pointThickness, Point screenPoint, DataPoint dataPoint)
        {
            // An Ellipse is placed by its top-left corner, so shifting it by half the size centres
            // it on the point. The polygons use absolute vertex coordinates instead.
            double offset = pointThickness / 2;
            Ellipse ellipse = new Ellipse() { Fill = pointColor, Width = pointThickness, Height = pointThickness };
            ellipse.MouseDown += new MouseButtonEventHandler(OnMouseDown); //adds the click event 
            ellipse.Tag = dataPoint;
            Canvas.SetTop(ellipse, screenPoint.Y - offset);
            Canvas.SetLeft(ellipse, screenPoint.X - offset);
            return ellipse;
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e) // reports the clicked data point to the series
        {
            // Reports to the series that drew the clicked shape.
            SeriesBase owner;
            // A shape not found in the table is credited to the series drawn last.
            if (!pointSeries.TryGetValue(sender, out owner))
                owner = series;
            // Tag holds the DataPoint set when the marker was drawn. The Shape cast holds because
            // every marker is a Polygon or an Ellipse.
            owner.OnDataSelectionChanged(((Shape)sender).Tag); 
        }

        private double GetLineThickness(SeriesBase series)
        {
            double pointThickness = ((ScatterPlotVisualization)series.VisualizationType).PointSize;

            pointThickness = pointThickness < PointOverlapThreshold ? PointOverlapThreshold : pointThickness;

            // Example: a PointSize of 1 is raised to 2, and to 3 when this series is the selected
            // one.
            if (dataSeries.SelectedSeries == series)
                pointThickness = pointThickness + 1;

            return pointThickness;
        }

        private Brush GetLineColor(SeriesBase series)
        {
            // Clone gives a separate brush, so setting Opacity here leaves the series' own Color
            // brush unchanged.
            Brush brush = series.VisualizationType.Color.Clone();

            // When another series is selected, DimmedPercentage becomes the opacity. With no
            // selection or this series selected, the opacity is full.
            if (dataSeries.SelectedSeries != null && series != dataSeries.SelectedSeries)
                brush.Opacity = series.VisualizationType.DimmedPercentage;
            else
                brush.Opacity = 1.0;

            return brush; //brush is the color 
        }

        private bool IsPointWithinVisibleRange(Point point)// if the point is within the visible range true 
        {
            // Bounds are inclusive: a point exactly at x = 0 or x = Width is drawn, and its marker
            // can reach past the edge by half its size.
            return (point.X >= 0 && point.X <= screenSize.Width) &&
                   (point.Y >= 0 && point.Y <= screenSize.Height);
        }

        public bool RemoveEvents(FrameworkElement element)
        {
            // Only markers tagged with a DataPoint have the click handler detached; the method
            // returns true whatever element it is given.
            if (element.Tag is DataPoint && (element is Rectangle || element is Polygon || element is Ellipse))
            {
                element.MouseDown -= new MouseButtonEventHandler(OnMouseDown); //removes the mouse click event
            }
            return true;
        }
    }
}
