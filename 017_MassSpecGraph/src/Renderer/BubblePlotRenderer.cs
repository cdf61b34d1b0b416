/*
 * Draws a series as filled circles, one per visible data point, and sends clicks on them back to
 * the series that drew them. Render stores the series and screen size in fields. DrawBubbles then
 * maps each point to screen space and passes the visible ones to DrawPoint, which sizes each
 * circle and adds it to the canvas. DrawCircle attaches OnMouseDown, tags the circle with its
 * point and records its series in a weak table. A click therefore selects the point on the right
 * series even after this renderer has drawn other series.
 */
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Collections.Concurrent;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using MassSpecGraph.Renderer;
using MassSpecGraph.UI;

namespace MassSpecGraph.Renderer
{
    public class BubblePlotRenderer : IRenderer
    {
        MassSpecGraph.Series.DataSeriesCollection dataSeries;
        MassSpecGraph.Series.SeriesBase series;
        /// <summary>
        /// Maps each drawn circle to its series. Keys are held weakly, so an entry goes away once
        /// its circle is no longer referenced. Adding the same circle twice would throw.
        /// </summary>
        System.Runtime.CompilerServices.ConditionalWeakTable<object, MassSpecGraph.Series.SeriesBase> pointSeries = new System.Runtime.CompilerServices.ConditionalWeakTable<object, MassSpecGraph.Series.SeriesBase>();
        System.Windows.Controls.Canvas canvas;
        System.Windows.Size screenSize;

        public BubblePlotRenderer(System.Windows.Controls.Canvas canvas, MassSpecGraph.Series.DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
        }

        public bool RemoveEvents(System.Windows.FrameworkElement element)
        {
            // Detaches OnMouseDown only from Rectangle or Polygon shapes tagged with a DataPoint.
            // A new delegate for the same method and instance compares equal, so -= finds the
            // attached handler. Always returns true.
            if (element.Tag is MassSpecGraph.Series.DataPoint && (element is System.Windows.Shapes.Rectangle || element is System.Windows.Shapes.Polygon))
            {
                element.MouseDown -= new System.Windows.Input.MouseButtonEventHandler(OnMouseDown);
            }

            return true;
        }

        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Both fields are overwritten on every call, so series holds the series rendered last.
            this.series = series;
            this.screenSize = screenSize;
            DrawBubbles();
        }

        private void DrawBubbles()
        {
            MassSpecGraph.Series.DataRange xRange = dataSeries.VisibleXRange;
            MassSpecGraph.Series.DataRange yRange = dataSeries.VisibleYRange;

            // Every point, the first included, gets the same visibility check.
            if (series.Count > 0)
            {
                // The brush is computed once per series and shared by every circle.
                System.Windows.Media.Brush pointColor = GetLineColor(series);
                DataPoint dataPoint = series.GetDataPoint(0);
                System.Windows.Point screenPoint = DataPointConverter.ToScreenPoint(dataPoint, xRange, yRange, screenSize);
                if (IsPointWithinVisibleRange(screenPoint))
                {
                    DrawPoint(pointColor, screenPoint, dataPoint);
                }

                for (int i = 0; i < series.Count - 1; i++)
                {
                    dataPoint = series.GetDataPoint(i + 1);
                    screenPoint = DataPointConverter.ToScreenPoint(dataPoint, xRange, yRange, screenSize);
                    if (IsPointWithinVisibleRange(screenPoint))
                    {
                        DrawPoint(pointColor, screenPoint, dataPoint);
                    }
                }
            }
        }

        private void DrawPoint(System.Windows.Media.Brush pointColor, System.Windows.Point screenPoint, DataPoint dataPoint)
        {
            BubblePlotVisualization vis = series.VisualizationType as BubblePlotVisualization;
            // Plain points use the full MaximumBubbleSize. A DataPoint3D scales it by Z, so Z 0.5
            // with a maximum of 20 gives a 10-pixel circle.
            double pointThickness = vis.MaximumBubbleSize;

            if (dataPoint is DataPoint3D)
            {
                pointThickness = (dataPoint as DataPoint3D).Z * vis.MaximumBubbleSize;
            }

            UIElement circle = DrawCircle(pointColor, pointThickness, screenPoint, dataPoint);
            // A BasicShapeCachingCanvas receives the circle through AddElement; any other canvas
            // gets it added to Children directly.
            BasicShapeCachingCanvas bscc = canvas as BasicShapeCachingCanvas;
            if (bscc != null)
            {
                bscc.AddElement(circle);
            }
            else
            {
                canvas.Children.Add(circle);
            }
        }

        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Tag holds the DataPoint set in DrawCircle. That is what the selection event
            // receives, on the series that drew the clicked circle.
            MassSpecGraph.Series.SeriesBase owner;
            // A circle missing from the table falls back to the series rendered last.
            if (!pointSeries.TryGetValue(sender, out owner))
            {
                owner = series;
            }
            owner.OnDataSelectionChanged((sender as System.Windows.Shapes.Shape).Tag);
        }

        private bool IsPointWithinVisibleRange(System.Windows.Point point)
        {
            // Only the circle's center is tested, so a bubble centered near an edge can extend
            // past the canvas.
            return (point.X >= 0 && point.X <= screenSize.Width && point.Y >= 0 && point.Y <= screenSize.Height);
        }

        private bool IsLineWithinVisibleRange(System.Windows.Point startPoint, System.Windows.Point endPoint)
        {
            return (endPoint.X >= 0 && startPoint.X <= screenSize.Width && ((startPoint.Y >= 0 && startPoint.Y <= screenSize.Height) ||
               (endPoint.Y >= 0 && endPoint.Y <= screenSize.Height)));
        }

        private System.Windows.Media.Brush GetLineColor(MassSpecGraph.Series.SeriesBase series)
        {
            // Clones the color before changing Opacity so the series brush stays as it was. It
            // dims the series to DimmedPercentage only while another series is selected.
            System.Windows.Media.Brush ret = series.VisualizationType.Color.Clone();
            if (dataSeries.SelectedSeries != null && series != dataSeries.SelectedSeries)
            {
                ret.Opacity = series.VisualizationType.DimmedPercentage;
            }
            else
            {
                ret.Opacity = 1;
            }
            return ret;
        }

        private UIElement DrawCircle(System.Windows.Media.Brush pointColor, double pointThickness, System.Windows.Point screenPoint, MassSpecGraph.Series.DataPoint dataPoint)
        {
            // Canvas places the ellipse by its top-left corner, so half the diameter is subtracted
            // to center it. A diameter of 10 at (50, 40) lands at left 45 and top 35.
            double offset = pointThickness / 2.0;

            Ellipse circle = new Ellipse()
            {
                Fill = pointColor,
                Width = pointThickness,
                Height = pointThickness,
            };

            // The handler, Tag and table entry let OnMouseDown find both the point and the series
            // that owns it.
            circle.MouseDown += new System.Windows.Input.MouseButtonEventHandler(OnMouseDown);
            circle.Tag = dataPoint;
            pointSeries.Add(circle, series);
            Canvas.SetTop(circle, screenPoint.Y - offset);
            Canvas.SetLeft(circle, screenPoint.X - offset);

            return circle;
        }
    }
}
