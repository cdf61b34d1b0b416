/*
 * Names the four sides where a selection label can sit.
 */
namespace MassSpecGraph.Interaction
{
    public enum SelectionLabelPosition
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
