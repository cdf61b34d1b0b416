using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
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
    public class NaiveCleavedLinkMatchingStrategy : ICleavedLinkMatchingStrategy
    {
        /// <summary>
        /// Base map
        /// </summary>
        public FragmentHitMap HitMap { get; }
        /// <summary>
        /// Cross-linker
        /// </summary>
        public CrossLinker Linker { get; }
        /// <summary>
        /// Proteins that can be linked
        /// </summary>
        public Dictionary<int, Protein> Proteins { get; }
        /// <summary>
        /// Fragment database
        /// </summary>
        public HashMassIndex<(int protein, int start, int end, ReductionIonType fragment)> FragmentDatabase { get; }

        /// <summary>
        /// Binding sites shared by linker
        /// </summary>
        public char[] BindingSites { get; }

        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="hm">Base map</param>
        /// <param name="xl">Linker</param>
        /// <param name="proteins">Dictionary of proteins that can be linked by the linker</param>
        /// <param name="fragIndex">Fragment database</param>
        public NaiveCleavedLinkMatchingStrategy(FragmentHitMap hm, CrossLinker xl, Dictionary<int, Protein> proteins, HashMassIndex<(int protein, int start, int end, ReductionIonType fragment)> fragIndex)
        {
            HitMap = hm;
            Linker = xl;
            Proteins = proteins;
            FragmentDatabase = fragIndex;

            // Residues bindable by either end of the linker; Union also drops duplicates, so a
            // residue shared by both ends is checked once.
            BindingSites = Linker.BindingSites1.Union(Linker.BindingSites2).ToArray();
        }
        /// <summary>
        /// C'tor
        /// </summary>
        /// <param name="hm">Base strategy</param>
        public NaiveCleavedLinkMatchingStrategy(ICleavedLinkMatchingStrategy hm) : this(hm.HitMap, hm.Linker, hm.Proteins, hm.FragmentDatabase) { }

        /// <summary>
        /// Stores values as hits; linked fragments are only stored when they contain a binding site
        /// </summary>
        /// <param name="rt">Retention time</param>
        /// <param name="freeMatched">Bins matching free reporter fragment</param>        
        /// <param name="complementMatched">Bins matching an unlinked fragment</param>
        /// <param name="longMatched">Bins matching long doublet reporter fragments</param>
        /// <param name="shortMatched">Bins matching short doublet reporter fragments</param>
        /// <param name="heteroLongMatched">Bins matching long doublet reporter fragments</param>
        /// <param name="heteroShortMatched">Bins matching short doublet reporter fragments</param>
        public void ValidateAndStore(double rt, ISet<int> freeMatched, ISet<int> complementMatched, ISet<int> longMatched, ISet<int> shortMatched, ISet<int> heteroLongMatched, ISet<int> heteroShortMatched)
        {
            // Null sets are treated as empty, so wrappers may pass null for any group they want
            // ignored.
            freeMatched = freeMatched ?? new HashSet<int>();
            complementMatched = complementMatched ?? new HashSet<int>();
            longMatched = longMatched ?? new HashSet<int>();
            shortMatched = shortMatched ?? new HashSet<int>();
            heteroLongMatched = heteroLongMatched ?? new HashSet<int>();
            heteroShortMatched = heteroShortMatched ?? new HashSet<int>();
            // Free and complement matches are stored for every linker, before the cleavability
            // check below.
            StoreFragPeakHits(rt, freeMatched);
            StoreFragPeakHits(rt, complementMatched);
            //If linker is cleavable we need to store these ions as they are ambiguous (doublets and peaks)
            if (!Linker.IsCleavable && !Linker.BoundMasses.Any(x => x.IsMS2Labile))
            {
                return;
            }
            // Linked bins pass the binding-site filter; the free and complement bins above do not.
            StoreLinkedFragPeakHits(rt, longMatched, BindingSites);
            StoreLinkedFragPeakHits(rt, shortMatched, BindingSites);
            StoreLinkedFragPeakHits(rt, heteroLongMatched, BindingSites);
            StoreLinkedFragPeakHits(rt, heteroShortMatched, BindingSites);
        }

        /// <summary>
        /// Stores every fragment found in the given bins as a hit
        /// </summary>
        /// <param name="rt">Retention time</param>
        /// <param name="bins">Matched bins</param>
        protected void StoreFragPeakHits(double rt, IEnumerable<int> bins)
        {
            foreach (int bin in bins)
            {
                var entries = FragmentDatabase.GetValues(bin);
                // A bin with no fragments in the database yields null rather than an empty list.
                if (entries == null)
                {
                    continue;
                }
                foreach (var entry in entries)
                {
                    HitMap.Add(rt, entry.protein, entry.start, entry.end, entry.fragment);
                }
            }
        }

        /// <summary>
        /// Stores fragments found in the given bins as hits when they contain a residue the linker can bind
        /// </summary>
        /// <param name="rt">Retention time</param>
        /// <param name="bins">Matched bins</param>
        /// <param name="bindingSites">Residues the linker can bind</param>
        protected void StoreLinkedFragPeakHits(double rt, IEnumerable<int> bins, char[] bindingSites)
        {
            foreach (int bin in bins)
            {
                var entries = FragmentDatabase.GetValues(bin);
                if (entries == null)
                {
                    continue;
                }
                foreach (var entry in entries)
                {
                    // Parent entries are never stored from a linked bin.
                    if (entry.fragment == ReductionIonType.Parent)
                    {
                        continue;
                    }
                    string sequence = Proteins[entry.protein].Sequence;
                    // Start and end are 1-based and inclusive: start 3, end 5 takes Substring(2,
                    // 3), residues 3 to 5.
                    char[] residues = sequence.Substring(entry.start - 1, 1 + entry.end - entry.start).ToCharArray();
                    bool isProteinNTerm = entry.start == 1;
                    // A parent-type fragment counts as holding both termini; forward fragments
                    // hold only the N-terminus, others only the C-terminus.
                    bool holdsNTerm = FragmentHitMap.IsForward(entry.fragment) || FragmentHitMap.IsParentType(entry.fragment);
                    bool isProteinCTerm = entry.end == sequence.Length;
                    bool holdsCTerm = !FragmentHitMap.IsForward(entry.fragment) || FragmentHitMap.IsParentType(entry.fragment);
                    // A null linker terminal setting is read as allowing a link at that terminus.
                    if (ExperimentalCrossLinkUtility.AnySites(residues, isProteinNTerm, holdsNTerm, isProteinCTerm, holdsCTerm, bindingSites,
                        Linker.CanBeLinkedToPeptideNTerminalResidue ?? true,
                        Linker.CanBeLinkedToPeptideCTerminalResidue ?? true,
                        Linker.CanBeLinkedToProteinNTerminal ?? true,
                        Linker.CanBeLinkedToProteinCTerminal ?? true,
                        true))
                    {
                        HitMap.Add(rt, entry.protein, entry.start, entry.end, entry.fragment);
                    }
                }
            }
        }
    }
}
