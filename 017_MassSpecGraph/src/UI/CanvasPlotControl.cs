/*
 * Hosts the plot area: a clipped canvas for the data and an unclipped canvas layered above it for
 * labels and popups, both filled by a fixed list of renderers. Data changes, selection changes,
 * series-selection changes, size changes and left-button releases all mark the control as needing
 * a redraw and invalidate it. OnRender then clears both canvases, detaching handlers through the
 * renderers, and runs every renderer over every series. The selection handler hooks its events
 * only once the control has loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MassSpecGraph.Series;
using MassSpecGraph.Axis;
using MassSpecGraph.Renderer;
using MassSpecGraph.Interaction;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// CanvasPlotControl simply renders Canvas child elements inside a Canvas.
    /// </summary>
    internal class CanvasPlotControl : ContentControl
    {
        /// <summary>
        /// Last render size. The setter also hands it to the mouse wheel handler, so that handler
        /// must exist before Size is first set.
        /// </summary>
        private Size size;

        private Canvas canvas;
        private Canvas unclippedCanvas;

        DataSeriesCollection dataSeries;
        PlotSelectionHandler selectionHandler;
        IList<IRenderer> renderers;
        MouseWheelHandler mouseWheelHandler;
        LinearAxis axis;

        /// <summary>
        /// Starts true so the first OnRender draws; ForceRender sets it again and OnRender clears
        /// it.
        /// </summary>
        private bool renderingRequired = true;

        public CanvasPlotControl(DataSeriesCollection dataSeries, LinearAxis axis, LabelArrangement arrangement, bool disableUserPlotInteraction)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;

            selectionHandler = new PlotSelectionHandler(dataSeries, this);
            selectionHandler.IsEnabled = dataSeries.IsSelectionEnabled;

            Loaded += LinePlotControl_Loaded;

            dataSeries.DataChanged += dataSeries_DataChanged;
            dataSeries.SelectionChanged += dataSeries_SelectionChanged;
            dataSeries.SeriesSelectionChanged += dataSeries_SeriesSelectionChanged;

            // With user interaction disabled, a canvas that draws cached shapes itself is used
            // instead of a plain one.
            if (disableUserPlotInteraction)
            {
                canvas = new BasicShapeCachingCanvas
                {
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ClipToBounds = true
                };
            }
            else
            {
                canvas = new Canvas
                {
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                    ClipToBounds = true
                };
            }

            unclippedCanvas = new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            Grid grid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };

            // The unclipped canvas is added second, so it lies on top and labels drawn there may
            // extend past the plot bounds.
            grid.Children.Add(canvas);
            grid.Children.Add(unclippedCanvas);

            Content = grid;

            this.MouseLeftButtonUp += LinePlotControl_MouseLeftButtonUp;

            mouseWheelHandler = new MouseWheelHandler(this, dataSeries);
            renderers = new List<IRenderer>();

            // Renderer order sets drawing order: plot data, annotations, labels, popups, then the
            // selection overlay.
            renderers.Add(new PlotRenderer(canvas, dataSeries));
            renderers.Add(new PlotAnnotationRenderer(canvas, dataSeries));
            renderers.Add(new LabelRenderer(this, unclippedCanvas, dataSeries, arrangement));
            renderers.Add(new LabelPopupRenderer(this, unclippedCanvas, dataSeries, arrangement));
            renderers.Add(new PlotSelectionRenderer(canvas, dataSeries, selectionHandler));
        }

        protected Size Size
        {
            get
            {
                return this.size;
            }
            set 
            {
                this.size = value;
                mouseWheelHandler.Size = size;
            }
        }

        private void dataSeries_DataChanged(object sender, EventArgs e)
        {
            // Mouse wheel interaction is turned off while the axis shows names.
            mouseWheelHandler.IsEnabled = !axis.ShowNames;

            ForceRender();
        }

        private void dataSeries_SelectionChanged(object sender, EventArgs e)
        {
            ForceRender();
        }

        public void ForceRender()
        {
            renderingRequired = true;
            InvalidateVisual();
        }

        private void LinePlotControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (selectionHandler != null)
                selectionHandler.AttachEventHandlers();
        }

        private void dataSeries_SeriesSelectionChanged(object sender, EventArgs e)
        {
            ForceRender();
        }

        private void LinePlotControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ResetSelectedPeak();
        }

        private void ResetSelectedPeak()
        {
            // Releasing the left button anywhere on the plot clears the selected label of every
            // series.
            foreach (SeriesBase seriesBase in dataSeries)
            {
                seriesBase.SelectedLabel = null;
            }
            ForceRender();
        }

        /// <summary>
        /// The new size is stored before the redraw so that the renderers see the current
        /// dimensions.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            Size = sizeInfo.NewSize;
            ForceRender();
        }

        /// <summary>
        /// Renders not requested through ForceRender skip base.OnRender and RenderPlot and leave
        /// the existing canvas children in place.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (renderingRequired)
            {
                base.OnRender(drawingContext);
                RenderPlot();
            }

            renderingRequired = false;
        }

        private void RenderPlot()
        {
            DebugPerformance.StartTracking("Plot Rendering");

            ClearCanvas(canvas);
            ClearCanvas(unclippedCanvas);

            // The outer loop runs per renderer, so each renderer handles all series before the
            // next one starts; with two series and five renderers that is ten Render calls in this
            // order.
            foreach (IRenderer renderer in renderers)
            {
                foreach (SeriesBase seriesBase in dataSeries)
                {
                    renderer.Render(seriesBase, Size);
                }
            }

            //Invalidate Cache
            if (canvas is BasicShapeCachingCanvas)
                if (canvas != null) (canvas as BasicShapeCachingCanvas).InvalidateVisual();

            DebugPerformance.StopTracking();
        }

        private void ClearCanvas(Canvas canvas)
        {
            while (canvas.Children.Count > 0)
            {
                foreach (IRenderer renderer in renderers)
                {
                    // The first renderer that reports it handled the element ends the search, so
                    // at most one renderer removes a child's handlers before the child leaves the
                    // canvas.
                    if (renderer.RemoveEvents(canvas.Children[0] as FrameworkElement))
                        break;
                }
                canvas.Children.RemoveAt(0);
            }

            //Release Cache
            if (canvas is BasicShapeCachingCanvas)
                if (canvas != null) (canvas as BasicShapeCachingCanvas).ReleaseCache();
        }
    }
}
