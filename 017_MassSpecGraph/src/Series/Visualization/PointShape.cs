namespace MassSpecGraph.Series.Visualization
{
    public enum PointShape
    {
        /// <summary>
        /// Sets the marker shape for plotted points.
        /// </summary>
        Circle,
        Diamond,
        Square,
        Triangle  
    }
}
