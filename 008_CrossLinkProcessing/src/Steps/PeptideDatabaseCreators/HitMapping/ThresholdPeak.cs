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
    public class ThresholdPeak : ICleavedLinkMatchingStrategy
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
        /// Mininum number of doublets to observe to count a cross-link
        /// </summary>
        public int MinDoubletThreshold { get; } = 1;

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="hm">Base mapper</param>
        public ThresholdPeak(ICleavedLinkMatchingStrategy hm)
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
            // Homo and hetero doublets are pooled into one set before counting, so a bin found in
            // both counts once.
            var doublets = new HashSet<int>(longMatched.Intersect(shortMatched).Union(heteroLongMatched.Intersect(heteroShortMatched)));
            // With the default threshold of 1, this branch runs only when no doublet bin exists at
            // all.
            if (doublets.Count < MinDoubletThreshold)
            {
                // Below threshold, only free and complement matches are kept; the null linked sets
                // become empty in the base mapper.
                BaseMapper.ValidateAndStore(rt, freeMatched, complementMatched, null, null, null, null);
                return;
            }

            // At or above threshold, all four linked sets are passed on unchanged, including
            // unpaired peaks.
            BaseMapper.ValidateAndStore(rt, freeMatched, complementMatched, longMatched, shortMatched, heteroLongMatched, heteroShortMatched);
        }
    }
}
