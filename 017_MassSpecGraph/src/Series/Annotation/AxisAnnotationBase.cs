/*
 * Base for annotations tied to one x value (DataPoint): each subclass draws itself straight into a
 * DrawingContext in Render. AnnotationClick is raised through OnMouseLeftButtonDown, and
 * IsAnyAnnotationEventLive reports whether anything is subscribed.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public abstract class AxisAnnotationBase
    {
        public double DataPoint { get; set; }

        public event EventHandler AnnotationClick;

        public bool IsAnyAnnotationEventLive
        {
            get { return AnnotationClick != null; }
        }

        internal void OnMouseLeftButtonDown(object sender, EventArgs e)
        {
            if (AnnotationClick != null)
            {
                AnnotationClick(this, e);
            }
        }

        internal abstract void Render(DrawingContext drawingContext, DataSeriesCollection series, Size screenSize);
    }
}
