/*
 * Enumerates seven ion series values: a, b, c, x, y, z and zRadical.
 */
namespace MassSpecGraph.Series.Label
{
    public enum IonSeries
    {
        a,
        b,
        c,
        x,
        y,
        z,
        zRadical
    }
}
