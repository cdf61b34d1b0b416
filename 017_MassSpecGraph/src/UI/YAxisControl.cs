using MassSpecGraph.Interaction;
using MassSpecGraph.Renderer.Axis;
using MassSpecGraph.Series;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// YAxisControl contains the double-ended arrows that are rendered down the left side of a plot control
    /// </summary>
    internal class YAxisControl : AxisControlBase
    {
        /// <summary>
        /// Ticks must be at least 40 pixels apart vertically; for example, a 400-pixel-high axis
        /// gets at most about 10 major ticks.
        /// </summary>
        private const int MinimumMajorTickSpace = 40;
        IList<IAxisRenderer> renderers;
                
        public YAxisControl(DataSeriesCollection dataSeries, Axis.LinearAxis axis)
            : base(dataSeries, axis)
        {
            ZoomHandler = new YAxisZoomHandler(dataSeries, this);

            renderers = new List<IAxisRenderer>();

            renderers.Add(new YAxisRenderer(axis, dataSeries));
            renderers.Add(new YAxisTicksRenderer(axis, dataSeries));
        }

        internal override void RenderAxis(DrawingContext drawingContext)
        {
            DebugPerformance.StartTracking("Y Axis Rendering");
            // Drawn first so the whole axis area is hit-testable and later drawing sits on top.
            DrawWhiteBackgroundSoHitSelectionWorks(drawingContext);

            Axis.TickCollection majorTicks = Axis.GetTicks(DataSeries.VisibleYRange, Size.Height, MinimumMajorTickSpace);

            foreach (IAxisRenderer renderer in renderers)
            {
                renderer.Render(Children, drawingContext, majorTicks, Size);
            }

            DebugPerformance.StopTracking();
        }

        /// <summary>
        /// Without this the parent container passes on click events that are outside of axes labels, titles and ticks
        /// </summary>
        private void DrawWhiteBackgroundSoHitSelectionWorks(DrawingContext drawingContext)
        {
            drawingContext.DrawRectangle(Brushes.White, 
                                         new Pen(Brushes.White, 0.0), 
                                         new Rect(Size));
        }
    }
}
