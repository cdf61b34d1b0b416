/*
 * Places labels either on the data or at the top.
 */
namespace MassSpecGraph
{
    public enum LabelArrangement
    {
        OnData,
        Top
    }
}
