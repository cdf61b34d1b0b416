/*
 * Lists the marker shapes for plotted points, with None as a final option.
 */
namespace MassSpecGraph.Series.Visualization
{
    public enum PointShape
    {
        Circle,
        Diamond,
        Square,
        Triangle,
        Inverted_Triangle,
        InvertedDome,
        Cross,
        HorizontalLine,
        None
    }
}
