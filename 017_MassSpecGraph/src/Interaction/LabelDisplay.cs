/*
 * Chooses between decimal-place and comma styles for selection labels.
 */
namespace MassSpecGraph.Interaction
{
    public enum LabelDisplay
    {
        DecimalPlaces,
        Commas
    }
}
