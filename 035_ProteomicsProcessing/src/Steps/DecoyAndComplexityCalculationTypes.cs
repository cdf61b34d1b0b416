/*
 * Enumerates decoy database generation modes and the two complexity calculation bases.
 */
namespace Proteomics.Processing.Steps
{
    using Proteomics.Core.Domain;
    public enum DecoyDatabaseGenerationType
    {
        None, Reverse, Shuffle
    }
    public enum ComplexityCalculationType
    {
        Area, Centroid
    }
}
