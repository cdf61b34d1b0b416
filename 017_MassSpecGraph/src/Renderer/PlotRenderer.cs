/*
 * Picks how to draw a series from the exact runtime type of its visualization. Render and
 * RemoveEvents are forwarded to one of five renderers built in the constructor, for line, line
 * segment, scatter, bar and bubble visualizations. Each of these is a single instance that shares
 * this canvas and collection and serves every series of its type.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Visualization;
using MassSpecGraph.Renderer;

namespace MassSpecGraph.Renderer
{
    class PlotRenderer : IRenderer
    {
        MassSpecGraph.Series.DataSeriesCollection dataSeries;
        System.Windows.Controls.Canvas canvas;
        System.Windows.Size screenSize;
        /// <summary>
        /// Set by Render and read by RemoveEvents, so RemoveEvents routes by the series rendered
        /// last and needs Render to have run first.
        /// </summary>
        MassSpecGraph.Series.SeriesBase series;
        Dictionary<Type, IRenderer> subRendererCollection;

        public PlotRenderer(System.Windows.Controls.Canvas canvas, MassSpecGraph.Series.DataSeriesCollection dataSeries)
        {
            this.dataSeries = dataSeries;
            this.canvas = canvas;
            subRendererCollection = new Dictionary<Type, IRenderer>();
            subRendererCollection.Add(typeof(LinePlotVisualization), new LinePlotRenderer(canvas, dataSeries));
            subRendererCollection.Add(typeof(LineSegmentPlotVisualization), new LineSegmentPlotRenderer(canvas, dataSeries));
            subRendererCollection.Add(typeof(ScatterPlotVisualization), new ScatterPlotRenderer(canvas, dataSeries));
            subRendererCollection.Add(typeof(BarChartVisualization), new BarChartRenderer(canvas, dataSeries));
            subRendererCollection.Add(typeof(BubblePlotVisualization), new BubblePlotRenderer(canvas, dataSeries));
        }

        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            this.series = series;
            Type type = series.VisualizationType.GetType();
            // The lookup uses the exact type, so a subclass of a listed visualization, or any
            // unlisted type, draws nothing.
            if (subRendererCollection.ContainsKey(type))
            {
                subRendererCollection[type].Render(series, screenSize);
            }
        }

        public bool RemoveEvents(System.Windows.FrameworkElement element)
        {
            Type type = series.VisualizationType.GetType();
            if (subRendererCollection.ContainsKey(type))
            {
                // The sub-renderer's result is ignored; this method always returns true.
                subRendererCollection[type].RemoveEvents(element);
            }

            return true;
        }
    }
}
