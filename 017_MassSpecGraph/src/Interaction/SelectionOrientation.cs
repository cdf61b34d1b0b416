/*
 * Tells whether a selection runs horizontally or vertically.
 */
namespace MassSpecGraph.Interaction
{
    public enum SelectionOrientation
    {
        Horizontal,
        Vertical
    }
}
