namespace ObriRia.Core.Domain.Alignment
{
    /// <summary>
    /// Builds the alignment record of an identification; identifications with the same modified
    /// sequence and charge share one record.
    /// </summary>
    public interface IPeptideLightFactory<T>
    {
        PeptideLight New(T item);

        PeptideLight New(T item, double iRT);

        string ExtractModifiedSequence(T item);
    }
}
