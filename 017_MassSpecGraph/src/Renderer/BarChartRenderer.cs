/*
 * Draws a bar series as WPF Border elements on the shared canvas, one bar per visible data point.
 * Render reads the visible X and Y ranges from the collection, maps each point to screen space and
 * sizes every bar from the canvas width and the series' bar spacing. Fill, border brush and border
 * thickness come from the BarChartVisualization and change with the selection state, and a point
 * can carry its own fill. No mouse handlers are attached, so RemoveEvents has nothing to detach.
 */
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Concurrent;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using MassSpecGraph.Renderer;


namespace MassSpecGraph.Renderer
{
    class BarChartRenderer : IRenderer
    {
        const double SubPixelThreshold = 2.0;
        DataSeriesCollection dataSeries;
        System.Windows.Size screenSize;
        System.Windows.Controls.Canvas canvas;                     // The graph


        // constructor
        public BarChartRenderer(System.Windows.Controls.Canvas canvas, MassSpecGraph.Series.DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
        }



        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Kept in a field because IsBarWithinVisibleRange reads it from there.
            this.screenSize = screenSize;
            MassSpecGraph.Series.DataRange xRange = dataSeries.VisibleXRange;           // horizontal range
            MassSpecGraph.Series.DataRange yRange = dataSeries.VisibleYRange;           // vertical range


            if (series.Count > 0)
            {
                System.Windows.Media.Brush fillColor = GetFillColor(series);
                System.Windows.Media.Brush borderColor = GetBorderColor(series);
                double borderThickness = GetBorderThickness(series);


                // The cast assumes the series uses BarChartVisualization. The width splits the
                // canvas into Count bars with Count+1 gaps, so width 100, Count 4 and spacing 4
                // give (100 - 5 * 4) / 4 = 20.
                double barSpacing = ((BarChartVisualization)series.VisualizationType).BarSpacing;
                double barWidth = (screenSize.Width - ((series.Count + 1) * barSpacing)) / series.Count; // bar width on every point
                barWidth = barWidth < 1 ? 1 : barWidth;                                 // if barWidth < 1 then barWidth = 1

                // Horizontal shift added to each bar's left edge. It starts at spacing plus half a
                // bar and drops by move for each drawn bar, reaching its negative after Count-1
                // steps. With the numbers above it starts at 14, falls by 9.33 each step and ends
                // at -14, so the first bar moves right and the last moves left.
                double sum_bar = (barSpacing + (barWidth / 2));
                double move = ((sum_bar * 2) / (series.Count - 1));
                for (int i = 0; i < series.Count; i++)
                {
                    MassSpecGraph.Series.DataPoint dataPoint = series.GetDataPoint(i);  // current point
                    // Non-named points get Transparent, which below means falling back to the
                    // series fill. The test is a reference comparison with the static Transparent
                    // brush.
                    System.Windows.Media.Brush barColor = dataPoint is MassSpecGraph.Series.NamedDataPoint ? (dataPoint as MassSpecGraph.Series.NamedDataPoint).Color : System.Windows.Media.Brushes.Transparent; // the point color


                    System.Windows.Point screenPoint = DataPointConverter.ToScreenPoint(dataPoint, xRange, yRange, screenSize); // convert data point value to screen point on the graph
                    if (IsBarWithinVisibleRange(screenPoint))
                    {
                        // The bar hangs from the point's Y down to the canvas bottom, so a point
                        // below the bottom gets zero height. The bottom border is zero, which
                        // leaves the base open.
                        Border bar = new Border()
                        {
                            Background = (barColor == System.Windows.Media.Brushes.Transparent ? fillColor : barColor),
                            BorderBrush = borderColor,
                            BorderThickness = new System.Windows.Thickness(borderThickness, borderThickness, borderThickness, 0),
                            Width = barWidth,
                            Height = System.Math.Max(0, screenSize.Height - screenPoint.Y),

                        };

                        Canvas.SetTop(bar, screenPoint.Y);
                        // Centers the bar on the point's X and then applies the shift. With X 100,
                        // width 20 and shift -14, left is 100 - 14 - 10 = 76.
                        Canvas.SetLeft(bar, sum_bar + screenPoint.X - barWidth / 2);
                        canvas.Children.Add(bar);
                        sum_bar -= move;
                    }
                }
            }
        }


        private System.Windows.Media.Brush GetBorderColor(MassSpecGraph.Series.SeriesBase series)
        {
            BarChartVisualization vis = series.VisualizationType as BarChartVisualization;
            return vis.BorderColor;
        }

        private double GetBorderThickness(MassSpecGraph.Series.SeriesBase series)
        {
            BarChartVisualization vis = series.VisualizationType as BarChartVisualization;
            double ret = vis.BorderThickness;
            // The selected series gets a border 0.25 pixels thicker.
            if (dataSeries.SelectedSeries == series)
            {
                ret += 0.25;
            }
            return ret;
        }

        private System.Windows.Media.Brush GetFillColor(MassSpecGraph.Series.SeriesBase series)
        {
            // Clones the series brush so that setting Opacity leaves the shared brush untouched,
            // even if it is frozen. The series is dimmed to DimmedPercentage only while another
            // series is selected; otherwise it is fully opaque.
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

        private bool IsBarWithinVisibleRange(System.Windows.Point screenPoint)
        {
            // Only X is tested, so vertical position never hides a bar.
            return (screenPoint.X >= 0 && screenPoint.X <= screenSize.Width);
        }

        public bool RemoveEvents(System.Windows.FrameworkElement element)
        {
            return true;
        }

        
    }
}
