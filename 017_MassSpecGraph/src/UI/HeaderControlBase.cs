using System.Windows;

namespace MassSpecGraph.UI
{
    /// <summary>
    /// Base class for headers
    /// </summary>
    public abstract class HeaderControlBase : FrameworkElement
    {
        /// <summary>
        /// Title is the text to display on the header. Use this for naming the plot or X/Y axes.
        /// </summary>
        internal abstract string Title { get; set; }
        /// <summary>
        /// Invalidates the control and causes it to redraw. Allows for refreshing of the header when window dimensions change, for example.
        /// </summary>
        public abstract void ForceRender();
    }
}
