/*
 * Narrows matched features to those that EvaluateForSite accepts for the highest-scoring valid
 * cross-link site. Free peptides skip the filter and get every feature.
 */
using CrossLink.Core.Domain;
using SelvaTor.Processing;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    // Extracts fragment sets from spectrum if they match the best valid site of a candidate
    public class BestSiteFragmentsExtractor : AllFragmentsExtractor
    {
        public BestSiteFragmentsExtractor(MSDataTools tools, CrossLinker xl) : base(tools, xl)
        {
        }

        public override HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms)
        {
            if (rr.LinkedPeptide.Type == CrossLinkType.Free)
                return new HashSet<FragmentFeature>(ms.Features[rr]);

            // OrderByDescending is stable, so among equal SiteScores the first valid site in list
            // order wins. If no site is valid, the result is an empty set instead of the
            // unfiltered features.
            var bestSite = rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).FirstOrDefault(x => x.IsValid);
            if (bestSite is null)
                return new HashSet<FragmentFeature>();

            return new HashSet<FragmentFeature>(ms.Features[rr].Where(ff => ff.Fragment.EvaluateForSite(bestSite, true)));
        }
    }
}
