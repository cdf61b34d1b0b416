using System.Windows;

namespace MassSpecGraph.Series
{
    /// <summary>
    /// Class containing the information for the selection of the graph
    /// </summary>
    public class Selection
    {
        /// <summary>
        /// Creates a Selection
        /// </summary>
        /// <param name="selectionRect">Rectangle containing the selected area</param>
        /// <param name="direction">Direction of the selection</param>
        public Selection(Rect selectionRect, SelectionDirection direction)
        {
            // Both values are fixed at construction. Rect is a struct, so the stored rectangle is
            // a copy.
            SelectionRect = selectionRect;
            Direction = direction;
        }

        /// <summary>
        /// Rectangle containing the selected area
        /// </summary>
        public Rect SelectionRect { get; }

        /// <summary>
        /// Direction of the selection
        /// </summary>
        public SelectionDirection Direction { get; }
    }
}
