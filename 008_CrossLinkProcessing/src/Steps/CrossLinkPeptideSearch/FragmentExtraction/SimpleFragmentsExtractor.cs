/*
 * Merges the free and linked extractors' results into one set. Linked features are added only when
 * the run result's peptide is not free.
 */
using CrossLink.Core.Domain;
using SelvaTor.Processing;
using System.Collections.Generic;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    // Extracts simple fragment sets from spectrum (linked and free)
    public class SimpleFragmentsExtractor : AllFragmentsExtractor
    {
        public IFragmentSetExtractor LinkedExtractor { get; }
        public IFragmentSetExtractor FreeExtractor { get; }

        public SimpleFragmentsExtractor(MSDataTools tools, CrossLinker xl) : base(tools, xl)
        {
            LinkedExtractor = new LinkedFragmentsExtractor(tools, xl);
            FreeExtractor = new FreeFragmentsExtractor(tools, xl);
        }

        public override HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms)
        {
            // FreeExtractor returns a new set, so adding linked features into it leaves no other
            // caller's data changed. For a free peptide the result contains only simple Free-type
            // features.
            var simple = FreeExtractor.Extract(rr, ms);
            if (rr.LinkedPeptide.Type != CrossLinkType.Free)
            {
                var linked = LinkedExtractor.Extract(rr, ms);
                foreach (var f in linked)
                    simple.Add(f);
            }

            return simple;
        }
    }
}
