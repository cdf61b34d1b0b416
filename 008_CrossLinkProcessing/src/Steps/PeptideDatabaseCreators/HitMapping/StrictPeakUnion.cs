using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using ObriRia.Core.Domain;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.HitMapping
{
    /// <summary>
    /// Default cross-link hit map addition strategy
    /// </summary>
    public class StrictPeakUnion : ICleavedLinkMatchingStrategy
    {
        /// <summary>
        /// Base strategy
        /// </summary>
        public ICleavedLinkMatchingStrategy BaseMapper { get; }
        /// <summary>
        /// Base map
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
        public StrictPeakUnion(ICleavedLinkMatchingStrategy hm)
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
            // Doublet bins: long matches that also appear among the short or free matches.
            var doublets = new HashSet<int>(longMatched.Intersect(shortMatched.Union(freeMatched)));
            // The hetero groups are paired separately with the same rule.
            var doublets2 = new HashSet<int>(heteroLongMatched.Intersect(heteroShortMatched.Union(freeMatched)));
            // Since doublets is a subset of longMatched, the long set passed on equals doublets.
            // The short set keeps only shorts in a long bin. A short bin with no long partner is
            // dropped.
            BaseMapper.ValidateAndStore(rt, freeMatched, complementMatched, new HashSet<int>( longMatched.Where(x => doublets.Contains(x))),
                                                                           new HashSet<int>(shortMatched.Where(x => doublets.Contains(x))),
                                                                           new HashSet<int>(heteroLongMatched.Where(x => doublets2.Contains(x))),
                                                                           new HashSet<int>(heteroShortMatched.Where(x => doublets2.Contains(x))));
        }
    }
}
