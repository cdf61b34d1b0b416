/*
 * Declares factories for the concurrent maps used during library reduction: peptides by integer
 * id, peptides with retention-time/E-value PSM lists, integer pairs to a short, and cross-linked
 * peptides to lists of doubles; the derived factory adds a cache keyed by run, precursor and
 * fragment tuples.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using SelvaTor.Core.Utility;
using SelvaTor.Store.DataStructures;
using ObriRia.Core.Domain;
using CrossLink.Core.Domain;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Creates the data structures used during library reduction
    /// </summary>
    public interface ILibraryReductionStorageFactory
    {
        /// <summary>
        /// Gets or sets the service locator.
        /// </summary>
        Microsoft.Practices.ServiceLocation.IServiceLocator ServiceLocator { get; set; }

        IConcurrentDictionary<int, Peptide> NewPeptidesMap();
        /// <summary>
        /// Values share the shape of the final peptides map returned by CreatePeptideDatabase and
        /// passed to SearchMonomers.
        /// </summary>
        IConcurrentDictionary<int, (Peptide Peptide, List<(double RetentionTime, double EValue)> PSMs)> NewReductionMap();
        IConcurrentDictionary<(int, int), short> NewSeenPairsMap();
        IConcurrentDictionary<CrossLinkPeptide, IList<double>> NewCandidatesMap();
    }

    public interface IOpenModSearchStorageFactory : ILibraryReductionStorageFactory
    {
        IConcurrentDictionary<(int RunId, int PrecursorID, int PrecursorIndex, int FragIndex, int MaxCount), CrossLinkPeptide> NewDimerCache();
    }
}
