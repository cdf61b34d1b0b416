/*
 * Base for annotations placed by Start and End data points and drawn as WPF elements on a Canvas.
 * Subclasses hook their element's mouse presses to the two protected handlers, which turn them
 * into right-click, single left-click and double-click events. Subclasses check
 * IsAnyAnnotationEventLive to decide whether to hook those handlers at all.
 */
namespace MassSpecGraph.Series.Annotation
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public abstract class PlotAnnotationBase
    {
        public Point Start { get; set; }
        public Point End { get; set; }

        public event MouseButtonEventHandler AnnotationDoubleClick;

        public event MouseButtonEventHandler AnnotationSingleLeftClick;

        public event MouseButtonEventHandler AnnotationSingleRightClick;

        public bool IsAnyAnnotationEventLive
        {
            get { return AnnotationDoubleClick != null || AnnotationSingleLeftClick != null || AnnotationSingleRightClick != null; }
        }

        protected void OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (AnnotationSingleRightClick != null)
            {
                AnnotationSingleRightClick(this, e);
            }
        }

        /// <summary>
        /// A press with ClickCount 2 goes to the double-click event only if it has a subscriber;
        /// otherwise it is reported as a single left click. The first press of a double click, with
        /// ClickCount 1, also fires the single left click.
        /// </summary>
        protected void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2 && AnnotationDoubleClick != null)
            {
                AnnotationDoubleClick(this, e);
            }
            else if (AnnotationSingleLeftClick != null)
            {
                AnnotationSingleLeftClick(this, e);
            }
        }

        internal abstract void Render(Canvas canvas, DataSeriesCollection series, Size screenSize);
    }
}
