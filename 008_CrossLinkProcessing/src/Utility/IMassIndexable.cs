/*
 * Mass-indexable items give a peptide key and a charge range; the factory builds a new item from a
 * template and a charge.
 */
namespace CrossLink.Processing.Utility
{
    using SelvaTor.Core.Domain;

    public interface IMassIndexable : IMonoIsotopicMass
    {
        string PeptideKey();
        (int min, int max) ChargeRange();
    }
    public interface IMassIndexableFactory<T> where T : IMassIndexable
    {
        T New(T template, int z);
    }
}
