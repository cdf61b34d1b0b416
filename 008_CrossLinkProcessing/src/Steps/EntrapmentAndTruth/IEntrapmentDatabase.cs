/*
 * Declares ground-truth checks for search results at several levels and an annotator that combines
 * them. Entrapment databases load proteins for an experiment and expose a match annotator. A
 * provider yields such databases from a given annotator.
 */
namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    using CrossLink.Processing.Steps.Scoring;
    using CrossLink.Core.Domain;
    using ObriRia.Core.Domain;
    using System.Collections.Generic;

    public interface IGroundTruther<TResult>
    {
        bool IsTrue(TResult obs);
        bool IsAlphaTrue(TResult obs);
        bool IsBetaTrue(TResult obs);
    }

    /// <summary>
    /// One implementation covers IGroundTruther for nine result types, so a single annotator
    /// answers truth queries at every level listed here.
    /// </summary>
    public interface IEntrapmentDatabaseAnnotator :
        IGroundTruther<Peptide>,
        IGroundTruther<CrossLinkPeptide>,
        IGroundTruther<RunResult>,
        IGroundTruther<RunResultGroup>,
        IGroundTruther<CrossLinkSite>,
        IGroundTruther<UniqueProtein>,
        IGroundTruther<UniqueResiduePair>,
        IGroundTruther<ProteinProteinInteraction>,
        IGroundTruther<PPI>
    { // Marry template and functional implementations
        void Load();
        void Load(CrossLinker xl, Digestion digest);
    }

    public interface IEntrapmentDatabase
    {
        string Name { get; }
        List<Protein> Load(Experiment experiment);

        IEntrapmentDatabaseAnnotator MatchAnnotator { get; }
    }

    public interface IEntrapmentDatabaseProvider
    {
        IEnumerable<IEntrapmentDatabase> EntrapmentDatabases(IEntrapmentDatabaseAnnotator annotator);
    }
}
