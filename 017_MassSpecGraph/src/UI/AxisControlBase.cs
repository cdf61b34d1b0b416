using System;
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Axis;
using MassSpecGraph.Interaction;
using MassSpecGraph.Series;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// Base of the axis controls: keeps the size, redraws on every data change and hooks up the
    /// zoom handler once the control is loaded.
    /// </summary>
    internal abstract class AxisControlBase : FrameworkElement
    {
        private Size size;

        protected AxisControlBase(DataSeriesCollection dataSeries, LinearAxis axis)
        {
            DataSeries = dataSeries;
            Axis = axis;
            Children = new VisualCollection(this);

            dataSeries.DataChanged += dataSeries_DataChanged;
            Loaded += AxisControlBase_Loaded;
        }

        public DataSeriesCollection DataSeries { get; private set; }

        public LinearAxis Axis { get; private set; }

        /// <summary>
        /// Visuals drawn by the axis renderers (one per annotation).
        /// </summary>
        public VisualCollection Children { get; private set; }

        /// <summary>
        /// Drag-to-zoom along the axis; set by the derived control.
        /// </summary>
        public SelectionHandlerBase ZoomHandler { get; protected set; }

        protected virtual Size Size
        {
            get { return size; }
            set { size = value; }
        }

        protected virtual void dataSeries_DataChanged(object sender, EventArgs e)
        {
            InvalidateVisual();
        }

        private void AxisControlBase_Loaded(object sender, RoutedEventArgs e)
        {
            if (ZoomHandler != null)
            {
                ZoomHandler.AttachEventHandlers();
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            Size = sizeInfo.NewSize;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            RenderAxis(drawingContext);
        }

        internal abstract void RenderAxis(DrawingContext drawingContext);
    }
}
