/*
 * Draws a series of DataSegment items as separate horizontal lines, each running at the start
 * point's height from its start X to its X2. Each line gets a click handler and is tagged with its
 * segment. A weak table records which series drew each line, so OnMouseDown reports the selection
 * to the right series even though one renderer serves many series. RemoveEvents detaches the
 * handler from such lines.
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
    class LineSegmentPlotRenderer : IRenderer
    {
        const double SubPixelThreshold = 2.0;
        DataSeriesCollection dataSeries;
        System.Windows.Size screenSize;
        System.Windows.Controls.Canvas canvas;
        MassSpecGraph.Series.SeriesBase series;
        /// <summary>
        /// Line-to-series map. Keys are held weakly, so entries go away with their lines.
        /// </summary>
        System.Runtime.CompilerServices.ConditionalWeakTable<object, MassSpecGraph.Series.SeriesBase> lineSeries = new System.Runtime.CompilerServices.ConditionalWeakTable<object, MassSpecGraph.Series.SeriesBase>();

        public LineSegmentPlotRenderer(System.Windows.Controls.Canvas canvas, MassSpecGraph.Series.DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
        }

        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Kept as the owner used for clicks on lines that are not in lineSeries.
            this.series = series;
            this.screenSize = screenSize;
            MassSpecGraph.Series.DataRange xRange = dataSeries.VisibleXRange;
            MassSpecGraph.Series.DataRange yRange = dataSeries.VisibleYRange;

            if (series.Count > 0)
            {
                System.Windows.Media.Brush lineColor = GetLineColor(series);
                double lineThickness = GetLineThickness(series);

                for (int i = 0; i < series.Count; i++)
                {
                    // Each item is expected to be a DataSegment. The start point uses the usual
                    // point conversion, while X2 is converted on the X axis alone.
                    DataSegment segment = series.GetDataPoint(i) as DataSegment;
                    System.Windows.Point startPoint = DataPointConverter.ToScreenPoint(segment, xRange, yRange, screenSize);
                    double x2 = DataPointConverter.ToScreenValue(segment.X2, xRange, screenSize.Width);

                    // Only the height is tested, so a segment that starts or ends outside the
                    // canvas horizontally is still drawn.
                    if (IsPointWithinVisibleRange(startPoint))
                    {
                        // Y1 and Y2 are equal, so every line is flat.
                        Line l = new Line()
                        {
                            Stroke = lineColor,
                            StrokeThickness = lineThickness,
                            X1 = startPoint.X,
                            X2 = x2,
                            Y1 = startPoint.Y,
                            Y2 = startPoint.Y
                        };

                        l.MouseDown += new System.Windows.Input.MouseButtonEventHandler(OnMouseDown);
                        l.Tag = segment;
                        // The Tag and table entry let OnMouseDown pass the segment to its own
                        // series.
                        lineSeries.Add(l, series);
                        canvas.Children.Add(l);
                    }
                }
            }
        }

        private void OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MassSpecGraph.Series.SeriesBase owner;
            if (!lineSeries.TryGetValue(sender, out owner))
            {
                owner = series;
            }
            owner.OnDataSelectionChanged((sender as System.Windows.Shapes.Shape).Tag);
        }

        private double GetLineThickness(MassSpecGraph.Series.SeriesBase series)
        {
            // The cast assumes a LineSegmentPlotVisualization. The selected series is drawn 0.25
            // pixels thicker.
            double ret = (series.VisualizationType as LineSegmentPlotVisualization).Thickness;
            if (dataSeries.SelectedSeries == series)
            {
                ret += 0.25;
            }
            return ret;
        }

        private System.Windows.Media.Brush GetLineColor(MassSpecGraph.Series.SeriesBase series)
        {
            // Clones before setting Opacity so the shared brush is unchanged. The series is dimmed
            // only while another series is selected.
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

        private bool IsPointWithinVisibleRange(System.Windows.Point point)
        {
            return (point.Y >= 0 && point.Y <= screenSize.Height);
        }

        public bool RemoveEvents(System.Windows.FrameworkElement element)
        {
            // A new delegate for the same method and instance compares equal, so this removes the
            // handler added in Render. Always returns true.
            if (element.Tag is DataSegment && element is Line)
            {
                element.MouseDown -= new System.Windows.Input.MouseButtonEventHandler(OnMouseDown);
            }

            return true;
        }
    }
}
