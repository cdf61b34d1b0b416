/*
 * Gives a horizontal or vertical orientation for UI elements.
 */
namespace MassSpecGraph.UI
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }
}
