/*
 * A read-only record of a start and stop position, a time and a value.
 */
namespace ObriRia.UI.Controls
{
    public interface IEngenPeptide
    {
        int AminoAcidStart { get; }

        int AminoAcidStop { get; }

        double Time { get; }

        double Value { get; }
    }
}
