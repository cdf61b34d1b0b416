/*
 * Selects line plot, scatter plot or line segment drawing for a series.
 */
namespace MassSpecGraph.Series
{
    public enum SeriesVisualizationType
    {
        LinePlot,
        ScatterPlot,
        LineSegment
    }
}
