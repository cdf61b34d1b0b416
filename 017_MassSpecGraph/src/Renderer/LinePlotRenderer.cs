/*
 * Draws a series as a connected line, joining consecutive points with segments that are all
 * collected in one GeometryGroup inside a single Path on the canvas. Render maps points to screen
 * space with the collection's visible ranges and leaves out steps too short to see and segments
 * off screen. The path takes its style from the LinePlotVisualization: the selected series is
 * drawn thicker, and the others are dimmed while a series is selected.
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

namespace MassSpecGraph.Renderer
{
    class LinePlotRenderer : IRenderer
    {
        const double SubPixelThreshold = 2.0;
        DataSeriesCollection dataSeries;
        System.Windows.Controls.Canvas canvas;
        System.Windows.Size screenSize;

        public LinePlotRenderer(System.Windows.Controls.Canvas canvas, MassSpecGraph.Series.DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
        }

        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Kept in a field because IsLineWithinVisibleRange reads it from there.
            this.screenSize = screenSize;
            MassSpecGraph.Series.DataRange xRange = dataSeries.VisibleXRange;
            MassSpecGraph.Series.DataRange yRange = dataSeries.VisibleYRange;

            if (series.Count > 0)
            {
                System.Windows.Media.Brush lineColor = GetLineColor(series);
                double lineThickness = GetLineThickness(series);

                // One Path per series keeps each series to a single canvas element, whatever its
                // point count.
                System.Windows.Shapes.Path path = new System.Windows.Shapes.Path()
                {
                    StrokeThickness = lineThickness,
                    Stroke = lineColor
                };

                GeometryGroup group = new GeometryGroup();
                // With a single point the loop below never runs, and an empty path is still added.
                MassSpecGraph.Series.DataPoint dataPoint1 = series.GetDataPoint(0);
                System.Windows.Point screenPoint1 = DataPointConverter.ToScreenPoint(dataPoint1, xRange, yRange, screenSize);

                for (int i = 0; i < series.Count - 1; i++)
                {
                    MassSpecGraph.Series.DataPoint dataPoint2 = series.GetDataPoint(i + 1);
                    System.Windows.Point screenPoint2 = DataPointConverter.ToScreenPoint(dataPoint2, xRange, yRange, screenSize);

                    // When a step is too short, screenPoint1 stays where it is, so the next point
                    // is measured from the last kept point. Several tiny steps then merge into one
                    // segment once they add up.
                    if (MassSpecGraph.Axis.Calculator.IsLineGreaterThanSubPixel(screenPoint1, screenPoint2))
                    {
                        if (IsLineWithinVisibleRange(screenPoint1, screenPoint2))
                        {
                            LineGeometry lineSegment = new LineGeometry(screenPoint1, screenPoint2);
                            group.Children.Add(lineSegment);
                        }
                        // The anchor also moves on past segments that were left out as off screen.
                        screenPoint1 = screenPoint2;
                    }
                }

                path.Data = group;
                canvas.Children.Add(path);
            }
        }

        private double GetLineThickness(MassSpecGraph.Series.SeriesBase series)
        {
            // The cast assumes a LinePlotVisualization. The selected series is drawn 0.25 pixels
            // thicker.
            double ret = (series.VisualizationType as LinePlotVisualization).Thickness;
            if (dataSeries.SelectedSeries == series)
            {
                ret += 0.25;
            }
            return ret;
        }

        private System.Windows.Media.Brush GetLineColor(MassSpecGraph.Series.SeriesBase series)
        {
            // Clones before setting Opacity so the shared series brush is not changed.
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

        private bool IsLineWithinVisibleRange(System.Windows.Point startPoint, System.Windows.Point endPoint)
        {
            // The segment's horizontal span must overlap the canvas, and at least one endpoint
            // must lie within its height. The X test treats startPoint as the left end.
            return (endPoint.X >= 0 && startPoint.X <= screenSize.Width && ((startPoint.Y >= 0 && startPoint.Y <= screenSize.Height) ||
               (endPoint.Y >= 0 && endPoint.Y <= screenSize.Height)));
        }

        /// <summary>
        /// No handlers are attached, so this detaches nothing and always returns true.
        /// </summary>
        public bool RemoveEvents(System.Windows.FrameworkElement element)
        {
            return true;
        }
    }
}
