namespace CrossLink.Core.Domain
{
    /// <summary>
    /// A scored match at any aggregation level: spectrum match (RunResult), peptide pair
    /// (RunResultGroup), residue pair, protein or protein pair.
    /// </summary>
    public interface IAggregateMatch
    {
        string Key { get; }
        double Score { get; set; }
        double Q { get; set; }
        bool IsValid { get; set; }
        bool Decoy { get; }
        bool IsDD { get; }
        bool IsTD { get; }
        double XICArea { get; }
        string StateGroup { get; }
        string RunGroup { get; }
        string RunIdentifier { get; }
        string Notes { get; set; }
        string CategoryName { get; }
    }

    /// <summary>
    /// Anything built on one cross-linked peptide (spectrum matches, fragments, sites).
    /// </summary>
    public interface ILinkedPeptideContainer
    {
        CrossLinkPeptide LinkedPeptide { get; }
        bool HasBeta { get; }
    }

    /// <summary>
    /// Predicts the fragments of a cross-linked peptide.
    /// </summary>
    public interface IFragmentationEngine
    {
        System.Collections.Generic.IEnumerable<CrossLinkFragment> Fragment(CrossLinkPeptide xlp);
    }
}
