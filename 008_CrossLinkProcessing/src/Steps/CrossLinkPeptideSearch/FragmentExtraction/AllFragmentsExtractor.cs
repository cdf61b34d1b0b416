/*
 * Filters the features matched for one run result in a spectrum, and picks doublet groups of
 * cleaved cross-link fragments. The constructor builds DoubletPairs from the linker's cleaved
 * masses. Each long-side name on a site maps to that site's short-side names, and each short-side
 * name maps to the long-side names. Extract returns every feature, and subclasses narrow it.
 * LinkedFragmentsExtractor passes candidates to SelectDoubletFragments.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Processing;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch.FragmentExtraction
{
    // Extracts all fragment sets from spectrum
    public class AllFragmentsExtractor : IFragmentSetExtractor
    {
        public CrossLinker Linker { get; }
        public ConcurrentDictionary<string, HashSet<string>> DoubletPairs { get; }
        public MSDataTools Tools { get; }

        public AllFragmentsExtractor(MSDataTools tools, CrossLinker xl)
        {
            Tools = tools;
            Linker = xl;
            // GetOrAdd keeps the first set stored for a name, so a name found in several lists
            // keeps the partners from the earliest loop.
            DoubletPairs = new ConcurrentDictionary<string, HashSet<string>>();

            foreach (var m in xl.CleavedLongSite1Masses)
                DoubletPairs.GetOrAdd(m.Name, new HashSet<string>(xl.CleavedShortSite1Masses.Select(x => x.Name)));

            foreach (var m in xl.CleavedShortSite1Masses)
                DoubletPairs.GetOrAdd(m.Name, new HashSet<string>(xl.CleavedLongSite1Masses.Select(x => x.Name)));

            foreach (var m in xl.CleavedLongSite2Masses)
                DoubletPairs.GetOrAdd(m.Name, new HashSet<string>(xl.CleavedShortSite2Masses.Select(x => x.Name)));

            foreach (var m in xl.CleavedShortSite2Masses)
                DoubletPairs.GetOrAdd(m.Name, new HashSet<string>(xl.CleavedLongSite2Masses.Select(x => x.Name)));
        }

        /// <summary>
        /// A fresh set is built each call, so callers can add to it without changing ms.Features.
        /// </summary>
        public virtual HashSet<FragmentFeature> Extract(RunResult rr, MatchedSpectrum ms)
        {
            return new HashSet<FragmentFeature>(ms.Features[rr]);
        }

        public virtual IEnumerable<FragmentFeature> SelectDoubletFragments(IEnumerable<FragmentFeature> frags)
        {
            // Cleaved cross-link fragments are grouped by alpha sequence, or by beta sequence when
            // alpha is null, and then by charge. A charge group is kept only if it has two or more
            // masses that differ after mass times 1E4 is truncated to int. For example, 12.34561
            // and 12.34569 both give 123456 and count as one mass. Because this is an iterator,
            // none of this runs until enumeration.
            var doublets = frags.Where(f => f.Fragment.Type == CrossLinkType.CleavedCrossLink)
                                .GroupBy(f => f.Fragment.AlphaFragment?.Sequence ?? f.Fragment.BetaFragment.Sequence)
                                .Select(g => g.GroupBy(f => f.Charge)
                                              .Where(gg => gg.DistinctBy(x => (int)(1E4 * x.Fragment.MassModification.MonoisotopicMass)).Count() > 1)
                                              .SelectMany(gg => gg).ToList())
                                .Where(g => g.Count > 1)
                                .ToList();

            if (!doublets.Any())
                yield break;

            foreach (var g in doublets)
            {
                // The first fragment's modification name selects the partner set. The whole group
                // is yielded if any member's name is in that set. The group is dropped if the name
                // has no entry.
                var first = g.First().Fragment.MassModification.Name;
                if (DoubletPairs.TryGetValue(first, out var set) &&
                    !g.All(x => !set.Contains(x.Fragment.MassModification.Name)))
                {
                    foreach (var frag in g)
                        yield return frag;
                }
            }
        }
    }
}
