using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using CrossLink.Core.Domain;

namespace CrossLink.Core.Utility
{
    /// <summary>
    /// Creates fragment for a linear sequence to use in search
    /// </summary>
    public class LinearEngine : IFragmentationEngine
    {
        /// <summary>
        /// boolean for allowing fragments to be generated with ammonia loss
        /// </summary>
        public bool NH3Loss { get; set; }

        /// <summary>
        /// boolean for allowing fragments to be generated with water loss
        /// </summary>
        public bool H2OLoss { get; set; }

        /// <summary>
        /// Maximum number of fragmentation events used.
        /// </summary>
        public int FragEventsAllowed { get; set; }

        /// <summary>
        /// The fragmentation methods to use
        /// </summary>
        public FragmentationMethod[] Methods { get; set; }

        /// <summary>
        /// create a list of MS2 fragments from a CrossLink peptide using the fragmentation parameters
        /// </summary>
        /// <param name="xlp">the crosslink peptide for fragmentation</param>
        /// <returns>a collection of CrossLinkFragments matching the crosslinkpeptide and fragmentation parameters</returns>
        public IEnumerable<CrossLinkFragment> Fragment(CrossLinkPeptide xlp)
        {
            //start with the alphas fragments
            List<CrossLinkFragment> alphaFragments = FragmentAlphaPeptide(xlp).ToList();

            //repeat for the beta but only use if necessary
            List<CrossLinkFragment> betaFragments = (xlp.BetaPeptide == null) ? new List<CrossLinkFragment>() : FragmentBetaPeptide(xlp).ToList();

            // Assigned on every switch branch; the CrossLinkedPlusDeadEnd branch throws before the
            // loss series are added.
            List<CrossLinkFragment> fragments = null;

            //based on the crosslink type concatenate the fragment lists
            switch (xlp.Type)
            {
                case CrossLinkType.DeadEnd:
                    fragments = FragmentMonovalentPrecursor(xlp, alphaFragments).ToList();
                    break;
                case CrossLinkType.CleavedCrossLink:
                    fragments = FragmentMonovalentPrecursor(xlp, alphaFragments).ToList();
                    break;
                case CrossLinkType.SelfLinked:
                    fragments = FragmentLoopLinkPrecursor(xlp, alphaFragments).ToList();
                    break;
                case CrossLinkType.CrossLinked:
                    // Cross-linked pairs carry both series. Beta fragments are non-null here only
                    // when BetaPeptide is set; otherwise this equals the alpha list.
                    fragments = alphaFragments.Concat(betaFragments).ToList();
                    break;
                case CrossLinkType.Free:
                    fragments = alphaFragments;
                    break;
                case CrossLinkType.CrossLinkedPlusDeadEnd:
                    // Deprecated. 
                    throw new ArgumentException("XL+DE no longer supported");
                default:
                    fragments = alphaFragments;
                    break;
            }
    
            //if ammonia or water loses are allowed based on parameters generate special fragments
            if (H2OLoss && NH3Loss)
            {
                // Both loss series are built from the same unmodified list, so no fragment carries
                // a water and an ammonia loss together. For example, 10 fragments become 30.
                fragments = fragments.Concat(TertiaryLossSeries(fragments, MassModification.H2OLoss)).Concat(TertiaryLossSeries(fragments, MassModification.NH3Loss)).ToList();
            }
            else if (H2OLoss)
            {
                fragments = fragments.Concat(TertiaryLossSeries(fragments, MassModification.H2OLoss)).ToList();
            }
            else if (NH3Loss)
            {
                fragments = fragments.Concat(TertiaryLossSeries(fragments, MassModification.NH3Loss)).ToList();
            }

            return fragments;
        }

        /// <summary>
        /// applies the given mass loss to the a list of fragments
        /// </summary>
        /// <param name="unmodified">list of CrossLinkFragments to add losses to</param>
        /// <param name="loss">MassModification representing a loss type</param>
        /// <returns>collection of CrossLinkFragments that has been updated with the given loss</returns>
        private static IEnumerable<CrossLinkFragment> TertiaryLossSeries(IEnumerable<CrossLinkFragment> unmodified, MassModification loss)
        {
            // Copies each fragment unchanged except for the extra loss. Existing primary and
            // secondary modifications are kept, so a loss is applied on top of them.
            return unmodified.Select(f => new CrossLinkFragment(f.Precursor, f.AlphaFragment, f.BetaFragment, f.MassModification, f.SecondaryMassModification, f.Charge, f.Type, loss));
        }

        /// <summary>
        /// Fragment a loop-linked crosslinkpeptide with set parameters
        /// </summary>
        /// <param name="xlp">crosslink peptide to fragment</param>
        /// <param name="rawAlpha">initial rawAlpha fragments</param>
        /// <returns>CrossLinkFragment collection with fragments from the passed args plus generated fragments</returns>
        private static IEnumerable<CrossLinkFragment> FragmentLoopLinkPrecursor(CrossLinkPeptide xlp, IEnumerable<CrossLinkFragment> rawAlpha)
        {
            if (xlp.Type != CrossLinkType.SelfLinked)
            {
                throw new ArgumentException(string.Format("Cannot fragment {0} as Loop-Link", xlp.Type));
            }

            // Sites are counted on the whole alpha peptide so that fragments holding fewer sites
            // than the precursor can be told apart. A null linker gives 0 and skips the IsCleavable
            // check below.
            int precursorSites = xlp.CrossLinker == null ? 0 : ExperimentalCrossLinkUtility.CountSites(xlp.AlphaPeptide, xlp.CrossLinker);
            var alphaFragmentGroups = rawAlpha.GroupBy(f => xlp.CrossLinker == null ? 0 : ExperimentalCrossLinkUtility.CountSites(f, xlp.CrossLinker)).ToDictionary(g => g.Key, g => g.ToList());
            // With a loop link, a fragment holding more than one site can still contain the intact
            // loop, so only those fragments carry the precursor modification.
            var monovalent = alphaFragmentGroups.Where(kvp => kvp.Key > 1).SelectMany(kvp => kvp.Value.Select(f => new CrossLinkFragment(xlp, f.AlphaFragment, null, xlp.MassModification, null, f.Charge, CrossLinkType.SelfLinked))).ToList();
            if (xlp.CrossLinker != null && xlp.CrossLinker.IsCleavable)
            {
                // Fragments holding some but not all sites may have broken the loop. Each distinct
                // cleaved tag by name is added as a separate CleavedCrossLink candidate.
                var alphaCleaved = alphaFragmentGroups.Where(kvp => kvp.Key > 0 && kvp.Key < precursorSites).SelectMany(kvp => kvp.Value.SelectMany(x => xlp.CrossLinker.GetAllCleavedTagsMassModifications().DistinctBy(a => a.Name).Select(t => new CrossLinkFragment(x.Precursor, x.AlphaFragment, null, t, null, x.Charge, CrossLinkType.CleavedCrossLink))));
                monovalent.AddRange(alphaCleaved);
            }

            // A labile modification can fall off in MS2, so every raw fragment is kept. Otherwise
            // unmodified fragments are kept only where they hold fewer sites than the precursor,
            // because a fragment holding all of them must carry the link.
            return xlp.MassModification.IsMS2Labile ? rawAlpha.Concat(monovalent) : alphaFragmentGroups.Where(kvp => kvp.Key < precursorSites).SelectMany(kvp => kvp.Value).Concat(monovalent);
        }

        /// <summary>
        /// Fragment a monovalent crosslinkpeptide with set parameters
        /// </summary>
        /// <param name="xlp">crosslink peptide to fragment</param>
        /// <param name="rawAlpha">initial rawAlpha fragments</param>
        /// <returns>CrossLinkFragment collection with fragments from the passed args plus generated fragments</returns>
        private static IEnumerable<CrossLinkFragment> FragmentMonovalentPrecursor(CrossLinkPeptide xlp, IEnumerable<CrossLinkFragment> rawAlpha)
        {
            if (xlp.Type != CrossLinkType.DeadEnd && xlp.Type != CrossLinkType.CleavedCrossLink)
            {
                throw new ArgumentException("Cannot fragment non-monovalent label using monovalent label fragmentation engine.");
            }

            // Same site grouping as the loop-link case, but a single site is enough for a fragment
            // to carry the monovalent label.
            int precursorSites = xlp.CrossLinker == null ? 0 : ExperimentalCrossLinkUtility.CountSites(xlp.AlphaPeptide, xlp.CrossLinker);
            var alphaFragmentGroups = rawAlpha.GroupBy(f => xlp.CrossLinker == null ? 0 : ExperimentalCrossLinkUtility.CountSites(f, xlp.CrossLinker)).ToDictionary(g => g.Key, g => g.ToList());
            var monovalent = alphaFragmentGroups.Where(kvp => kvp.Key > 0).SelectMany(kvp => kvp.Value.Select(f => new CrossLinkFragment(xlp, f.AlphaFragment, null, xlp.MassModification, null, f.Charge, xlp.Type)));
            if (xlp.CrossLinker != null && xlp.CrossLinker.IsCleavable)
            {
                // For a cleavable linker, each labelled fragment is replaced by one fragment per
                // distinct cleaved tag, so the intact-label versions are dropped here.
                monovalent = monovalent.SelectMany(x => xlp.CrossLinker.GetAllCleavedTagsMassModifications().DistinctBy(a => a.Name).Select(t => new CrossLinkFragment(x.Precursor, x.AlphaFragment, null, t, null, x.Charge, CrossLinkType.CleavedCrossLink)));
            }

            return xlp.MassModification.IsMS2Labile ? rawAlpha.Concat(monovalent) : alphaFragmentGroups.Where(kvp => kvp.Key < precursorSites).SelectMany(kvp => kvp.Value).Concat(monovalent);
        }

        /// <summary>
        /// Produce the theoretical fragments for the Alpha (or in case of monolink, only) peptide in the XLPrecurusor.
        /// </summary>
        /// <param name="xlp">Theoretical precursor populated with information about the alpha (or only) peptide.</param>
        /// <returns>CrossLinkFragments for the alpha peptide along with the XLP from passed in param</returns>
        public IEnumerable<CrossLinkFragment> FragmentAlphaPeptide(CrossLinkPeptide xlp)
        {
            if (xlp.AlphaPeptide == null)
            {
                throw new ArgumentException("Missing alpha peptide.");
            }

            int maximumFragmentCharge = MaximumFragmentCharge(xlp);
            var rawFragmentIons = FragmentPeptide(xlp.AlphaPeptide);

            return ExpandRaw(xlp, rawFragmentIons, maximumFragmentCharge);
        }

        /// <summary>
        /// Iterator of CrossLinkFragments from raw fragment ions
        /// </summary>
        /// <param name="xlp">CrossLinkPeptide to generate fragments from with its isolated charge</param>
        /// <param name="rawFragmentIons">initial list of fragment ions</param>
        /// <param name="maxCharge">maximum charge of peptide</param>
        /// <param name="isAlpha">boolean for dictating fragment type</param>
        /// <returns>collection of all the generated CrossLinkFragment</returns>
        private static IEnumerable<CrossLinkFragment> ExpandRaw(CrossLinkPeptide xlp, List<FragmentIon> rawFragmentIons, int maxCharge, bool isAlpha = true)
        {
            //two loops to create full series from raw fragment ions
            foreach (var frag in rawFragmentIons)
            {
                // Charges run from 1 up to the precursor's allowed maximum. A fragment is never
                // given more charges than it has residues; for example, "PEP" gets charges 1 to 3
                // only.
                for (int z = 1; z <= maxCharge; z++)
                {
                    if (frag.Sequence.Length >= z)
                    {
                        // Raw fragments are typed Free and carry no modification. The later
                        // monovalent and loop-link steps add the linker modification.
                        yield return new CrossLinkFragment(xlp, isAlpha ? frag : null, isAlpha ? null : frag, null, null, z, CrossLinkType.Free);
                    }
                }
            }
        }

        /// <summary>
        /// Fragment a peptide using fragmentation parameters
        /// </summary>
        /// <param name="p">peptide to fragment</param>
        /// <returns>list of Fragment ions from peptide passed</returns>
        private List<FragmentIon> FragmentPeptide(Peptide p)
        {
            // Terminal fragment ions from the configured methods. Internal ions are added only
            // when more than one fragmentation event is allowed.
            var rawFragmentIons = PeptideUtility.GenerateFragmentIons(p, Methods, false, false).ToList();

            if (FragEventsAllowed > 1)
            {
                //if internal fragments are required generate those
                rawFragmentIons.AddRange(InternallyFragment(p));
            }

            return rawFragmentIons;
        }

        /// <summary>
        /// Create fragments for the beta peptide or throw an error if the current type has no beta peptide
        /// </summary>
        /// <param name="xlp">CrossLinkPeptide to get the beta from</param>
        /// <returns>CrossLinkFragmetns made from the beta peptide</returns>
        public IEnumerable<CrossLinkFragment> FragmentBetaPeptide(CrossLinkPeptide xlp)
        {
            if (xlp.BetaPeptide == null)
            {
                throw new ArgumentException("Cannot fragment beta peptide of a monomer");
            }

            int maximumFragmentCharge = MaximumFragmentCharge(xlp);
            var rawFragmentIons = FragmentPeptide(xlp.BetaPeptide);

            return ExpandRaw(xlp, rawFragmentIons, maximumFragmentCharge, isAlpha: false);
        }

        /// <summary>
        /// Internally fragment the passed peptide
        /// </summary>
        /// <param name="p">Peptide to fragment</param>
        /// <returns>collection of FragmentIons after being internally fragmented</returns>
        public IEnumerable<FragmentIon> InternallyFragment(Peptide p)
        {
            var seenTypes = new HashSet<IonType>();
            // Different methods can share an internal ion type, so each type is generated only
            // once to avoid duplicate ions.
            foreach (var ionType in PeptideUtility.GetInternalFragmentIonTypes(Methods))
            {
                if (!seenTypes.Contains(ionType))
                {
                    seenTypes.Add(ionType);
                    // Internal fragments span lengths 2 to the sequence length minus 1. Shorter
                    // peptides may therefore yield none.
                    foreach (var f in PeptideUtility.GenerateFragmentIons(p, ionType, 2, p.Sequence.Length - 1))
                    {
                        yield return f;
                    }
                }
            }
        }

        /// <summary>
        /// Maximum fragment charge used to dictate number of fragments made
        /// </summary>
        /// <param name="xlp">CrossLinkPeptide to find the maximum fragment charge from</param>
        public static int MaximumFragmentCharge(CrossLinkPeptide xlp)
        {
            // Both peptides of a cross-link share the precursor charge. Each fragment gets half,
            // rounded up, so charge 5 gives 3 and charge 4 gives 2.
            if (xlp.Type == CrossLinkType.CrossLinked || xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                // Split charge between alpha and beta peptides.
                return (int) Math.Ceiling((double) xlp.Charge / 2);
            }

            return xlp.Charge;
        }
    }
}
