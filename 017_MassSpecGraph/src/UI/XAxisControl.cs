/*
 * Draws the horizontal axis beneath the plot and routes clicks on its annotations. The axis, tick
 * and annotation renderers draw into the inherited DrawingContext and Children collection using
 * one shared tick list. That list comes from the X values of a named point series when one is
 * first in the collection, and from the axis otherwise. The drawing visuals in Children are
 * exposed as visual children so hit testing can find them, and a left-button release maps the hit
 * visual back to its annotation by position.
 */
using MassSpecGraph.Interaction;
using MassSpecGraph.Renderer.Axis;
using MassSpecGraph.Series;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// XAxisControl contains the double-ended arrows that are rendered across the bottom of a plot control
    /// </summary>
    internal class XAxisControl : AxisControlBase
    {
        /// <summary>
        /// Minimum spacing, in the same units as Size.Width, requested between major ticks when the
        /// axis chooses them.
        /// </summary>
        private const int MinimumMajorTickSpace = 75;

        MouseWheelHandler mouseWheelHandler;
        IList<IAxisRenderer> renderers;
        AxisAnnotationRenderer annotationRenderer;

        /// <summary>
        /// Setting Size also passes it to the mouse wheel handler, which must exist before the
        /// first assignment.
        /// </summary>
        protected override Size Size
        {
            get
            {
                return base.Size;
            }
            set
            {
                base.Size = value;
                mouseWheelHandler.Size = base.Size;
            }
        }

        public XAxisControl(DataSeriesCollection dataSeries, Axis.LinearAxis axis)
            : base(dataSeries, axis)
        {
            ZoomHandler = new XAxisZoomHandler(dataSeries, this);

            mouseWheelHandler = new MouseWheelHandler(this, dataSeries);
            renderers = new List<IAxisRenderer>();

            renderers.Add(new XAxisRenderer(axis, dataSeries));
            renderers.Add(new XAxisTicksRenderer(axis, dataSeries));

            annotationRenderer = new AxisAnnotationRenderer(axis, dataSeries);
            renderers.Add(annotationRenderer);

            this.MouseLeftButtonUp += XAxisControl_MouseLeftButtonUp;
        }

        /// <summary>
        /// Zooming and mouse-wheel interaction are switched off while the axis shows names, and
        /// then the base handling runs.
        /// </summary>
        protected override void dataSeries_DataChanged(object sender, System.EventArgs e)
        {
            mouseWheelHandler.IsEnabled = !this.Axis.ShowNames;
            ZoomHandler.IsEnabled = !this.Axis.ShowNames;
            
            base.dataSeries_DataChanged(sender, e);
        }

        private void XAxisControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Point p = e.GetPosition(sender as UIElement);
            //Iterate over all visual children whose bounds overlap the point 'p'.
            VisualTreeHelper.HitTest(this, null, myCallback, new PointHitTestParameters(p));
        }

        /// <summary>
        /// Relies on the child at a given position in Children matching the annotation at the same
        /// position in Axis.Annotations. Stop is returned for every hit, so only the topmost visual
        /// under the point is examined, and nothing happens when it is not a DrawingVisual.
        /// </summary>
        public HitTestResultBehavior myCallback(HitTestResult result)
        {
            //Only drawing visuals are treated as annotation hits; other visuals are skipped
            if (result.VisualHit.GetType() == typeof(DrawingVisual))
            {
                var index = Children.IndexOf(result.VisualHit as DrawingVisual);
                Axis.Annotations[index].OnMouseLeftButtonDown(Axis.Annotations[index], null);
            }
            return HitTestResultBehavior.Stop;
        }

        internal override void RenderAxis(DrawingContext drawingContext)
        {
            DebugPerformance.StartTracking("X Axis Rendering");
            // The background is drawn first so every point of the control can be hit-tested, and
            // everything else is drawn over it.
            DrawWhiteBackgroundSoHitSelectionWorks(drawingContext);

            var majorTicks = GetMajorTicks();

            foreach (IAxisRenderer renderer in renderers)
            {
                if (renderer is AxisAnnotationRenderer)
                {
                    renderer.Render(Children, drawingContext, majorTicks, Size);
                }
                renderer.Render(Children, drawingContext, majorTicks, Size);
            }

            DebugPerformance.StopTracking();
        }

        private Axis.TickCollection GetMajorTicks()
        {
            // Only the first series is checked. For a named series with X values 1, 2 and 3, the
            // ticks are exactly 1, 2 and 3 whatever the visible range is.
            if (DataSeries.Count > 0 && DataSeries[0] is NamedPointSeries)
            {
                // If we have a single named point series, use the X values for the major ticks.
                // Otherwise the axis will display a value from the previous series.
                Axis.TickCollection ticks = new Axis.TickCollection();
                for (int i = 0; i < DataSeries[0].Count; i++)
                {
                    ticks.Add(DataSeries[0].GetDataPoint(i).X);
                }
                return ticks;
            }
            else
            {
                // Otherwise the axis picks ticks across the visible X range for the current width,
                // keeping them at least MinimumMajorTickSpace apart.
                return Axis.GetTicks(DataSeries.VisibleXRange, Size.Width, MinimumMajorTickSpace);
            }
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

        /// <summary>
        /// Exposing Children as visual children lets WPF render and hit-test the drawing visuals
        /// that the renderers add.
        /// </summary>
        protected override int VisualChildrenCount => Children.Count;

        protected override Visual GetVisualChild(int index)
        {
            if (index < 0 || index >= Children.Count)
            {
                throw new ArgumentOutOfRangeException();
            }

            return Children[index];
        }
    }
}
