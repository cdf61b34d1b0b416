/*
 * Rebuilds the axis annotation layer on each Render call. The visual collection is emptied first.
 * Then every annotation on the axis draws itself into a new DrawingVisual, using the series
 * collection and screen size. That visual is added to the collection, which shows it. RemoveEvents
 * reports false, since this renderer attaches no handlers.
 */
using MassSpecGraph.Interaction;
using MassSpecGraph.Series;
using System.Windows;
using System.Windows.Media;
using MassSpecGraph.Axis;

namespace MassSpecGraph.Renderer.Axis
{
    internal class AxisAnnotationRenderer : IAxisRenderer
    {
        private LinearAxis axis;
        private DataSeriesCollection dataSeries;

        public AxisAnnotationRenderer(LinearAxis axis, DataSeriesCollection dataSeries)
        {
            this.axis = axis;
            this.dataSeries = dataSeries;
        }

        public void Render(VisualCollection collection, DrawingContext drawingContext, TickCollection ticks, Size screenSize)
        {
            // remove old drawings
            collection.Clear();

            foreach (Series.Annotation.AxisAnnotationBase annotation in axis.Annotations)
            {
                DrawingVisual visual = new DrawingVisual();
                DrawingContext context = visual.RenderOpen();
                annotation.Render(context, dataSeries, screenSize);
                // Closing the context finishes the drawing content; the visual is added to the
                // collection only after that.
                context.Close();

                // add to our collection; which handles the actual rendering on our drawing canvas
                collection.Add(visual);
            }
        }

        public bool RemoveEvents(FrameworkElement control)
        {
            return false;
        }
    }
}
