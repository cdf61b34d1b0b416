/*
 * Draws a series' annotations by calling Render on each one with this canvas, the collection and
 * the screen size. RemoveEvents detaches nothing and returns false, where the other renderers
 * return true.
 */
using System.Windows.Media.Media3D;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using MassSpecGraph.Series;
using MassSpecGraph.Series.Annotation;
using MassSpecGraph.Renderer;

namespace MassSpecGraph.Renderer
{
    class PlotAnnotationRenderer : IRenderer
    {
        Canvas canvas;
        DataSeriesCollection dataSeries;

        public PlotAnnotationRenderer(Canvas canvas, DataSeriesCollection dataSeries)
        {
            this.canvas = canvas;
            this.dataSeries = dataSeries;
        }

        public void Render(MassSpecGraph.Series.SeriesBase series, System.Windows.Size screenSize)
        {
            // Annotations are drawn in the order the series lists them, so later ones are added to
            // the canvas after earlier ones.
            foreach (PlotAnnotationBase annotation in series.Annotations)
            {
                annotation.Render(canvas, dataSeries, screenSize);
            }
        }

        public bool RemoveEvents(FrameworkElement element)
        {
            return false;
        }
    }
}
