/*
 * Contract that picks out the set of fragment features one run result has in a matched spectrum.
 */
namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    using CrossLink.Core.Domain;
    using System.Collections.Generic;

    public interface IFragmentSetExtractor
    {
        HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms);
    }
}
