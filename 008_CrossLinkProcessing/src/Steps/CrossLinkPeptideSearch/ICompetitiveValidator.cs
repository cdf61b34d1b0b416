/*
 * Declares a generic filter that takes a sequence of known features and returns a sequence of the
 * same feature type.
 */
namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    using CrossLink.Core.Domain;

    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Indexing;
    using SelvaTor.Processing;
    using SelvaTor.Processing.Steps;

    using ObriRia.Core.Domain;

    public interface ICompetitiveValidator<TFeature>
    {
        IEnumerable<TFeature> CompetitivelyFilter(IEnumerable<TFeature> knownFeatures);
    }
}
