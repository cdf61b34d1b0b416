/*
 * Collects linked-fragment features. For a cleavable linker and a linked peptide, it combines
 * simple dead-end features with doublet groups chosen by SelectDoubletFragments. Otherwise it
 * returns every simple non-free feature.
 */
using CrossLink.Core.Domain;
using SelvaTor.Processing;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    // Extracts linked fragment sets from spectrum
    public class LinkedFragmentsExtractor : AllFragmentsExtractor
    {
        public LinkedFragmentsExtractor(MSDataTools tools, CrossLinker xl) : base(tools, xl)
        {
        }

        public override HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms)
        {
            // Doublets only arise from cleavage, so a non-cleavable linker or a free peptide takes
            // this simpler route.
            if (!Linker.IsCleavable || rr.LinkedPeptide.Type == CrossLinkType.Free)
                return new HashSet<FragmentFeature>(ms.Features[rr].Where(x => x.IsSimple && x.Fragment.Type != CrossLinkType.Free));

            var monolinks = new HashSet<FragmentFeature>(ms.Features[rr].Where(f => f.IsSimple && f.Fragment.Type == CrossLinkType.DeadEnd));

            // Candidates are simple features, plus cleaved cross-links whose alpha or beta side is
            // a parent ion. SelectDoubletFragments then drops any candidate that is not a cleaved
            // cross-link. The HashSet absorbs duplicates of the dead-end set.
            var doublets = ms.Features[rr].Where(f => f.IsSimple || ((f.Fragment.AlphaFragment?.IsParentIon ?? false) &&
                                                                      f.Fragment.Type == CrossLinkType.CleavedCrossLink) ||
                                                                      (f.Fragment.BetaFragment?.IsParentIon ?? false) &&
                                                                      f.Fragment.Type == CrossLinkType.CleavedCrossLink);
            foreach (var f in SelectDoubletFragments(doublets))
                monolinks.Add(f);

            return monolinks;
        }
    }
}
