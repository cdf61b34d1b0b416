using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using ObriRia.Core.Domain;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.HitMapping
{
    /// <summary>
    /// See OXIDEScore in XQuest [Rinner 2008]
    /// Insures either a pair of long&short is observed and/or a single free ion
    /// </summary>
    public class StrictFragmentUnion : ICleavedLinkMatchingStrategy
    {
        /// <summary>
        /// Base strategy
        /// </summary>
        public ICleavedLinkMatchingStrategy BaseMapper { get; }
        /// <summary>
        /// Base HitMap
        /// </summary>
        public FragmentHitMap HitMap => BaseMapper.HitMap;
        /// <summary>
        /// Cross-linker
        /// </summary>
        public CrossLinker Linker => BaseMapper.Linker;
        /// <summary>
        /// Proteins that can be linked
        /// </summary>
        public Dictionary<int, Protein> Proteins => BaseMapper.Proteins;
        /// <summary>
        /// Fragment database
        /// </summary>
        public HashMassIndex<(int protein, int start, int end, ReductionIonType fragment)> FragmentDatabase => BaseMapper.FragmentDatabase;
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="hm">Base mapper</param>
        public StrictFragmentUnion(ICleavedLinkMatchingStrategy hm)
        {
            BaseMapper = hm;
        }

        /// <summary>
        /// Verifies the free peak and a doublet exist for a given bin
        /// </summary>
        /// <param name="rt">Retention Time</param>
        /// <param name="freeMatched">Bins matching free reporter fragment</param>        
        /// <param name="complementMatched">Bins matching an unlinked fragment</param>
        /// <param name="longMatched">Bins matching long doublet reporter fragments</param>
        /// <param name="shortMatched">Bins matching short doublet reporter fragments</param>
        /// <param name="heteroLongMatched">Bins matching long doublet reporter fragments</param>
        /// <param name="heteroShortMatched">Bins matching short doublet reporter fragments</param>
        public void ValidateAndStore(double rt, ISet<int> freeMatched, ISet<int> complementMatched, ISet<int> longMatched, ISet<int> shortMatched, ISet<int> heteroLongMatched, ISet<int> heteroShortMatched)
        {
            freeMatched = freeMatched ?? new HashSet<int>();
            complementMatched = complementMatched ?? new HashSet<int>();
            longMatched = longMatched ?? new HashSet<int>();
            shortMatched = shortMatched ?? new HashSet<int>();
            heteroLongMatched = heteroLongMatched ?? new HashSet<int>();
            heteroShortMatched = heteroShortMatched ?? new HashSet<int>();
            // A long match counts only if the same bin is also a short or a free match.
            var dub = new HashSet<int>(longMatched.Intersect(shortMatched.Union(freeMatched)));
            // Hetero long matches are paired the same way, against hetero short or free matches.
            var dub2 = new HashSet<int>(heteroLongMatched.Intersect(heteroShortMatched.Union(freeMatched)));
            // The paired bins go in the long slots and the short slots are left empty, so each
            // paired bin is stored once per group by the base mapper.
            BaseMapper.ValidateAndStore(rt, freeMatched, complementMatched, dub, new HashSet<int>(), dub2, new HashSet<int>());
        }
    }
}
