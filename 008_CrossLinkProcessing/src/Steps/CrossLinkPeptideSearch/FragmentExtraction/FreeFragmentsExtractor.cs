/*
 * Returns only the features that are both simple and of fragment type Free.
 */
using CrossLink.Core.Domain;
using SelvaTor.Processing;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    // Extracts free fragment sets from spectrum
    public class FreeFragmentsExtractor : AllFragmentsExtractor
    {

        public FreeFragmentsExtractor(MSDataTools tools, CrossLinker xl) : base(tools, xl)
        {
        }

        public override HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms)
        {
            // Both conditions must hold. A Free-type feature that is not simple is dropped, and so
            // is a simple feature of any linked type.
            return new HashSet<FragmentFeature>(
                base.Extract(rr, ms).Where(f => f.IsSimple && f.Fragment.Type == CrossLinkType.Free));
        }
    }
}
