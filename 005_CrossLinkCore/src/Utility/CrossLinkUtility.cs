/*
 * Builds theoretical fragment lists for cross-linked peptides and works out where a cross-linker
 * can attach. Each Get*Fragments extension takes a CrossLinkPeptide and asks its alpha peptide,
 * and its beta peptide where there is one, for fragment ions. It keeps the fragments whose
 * residues can carry the linker and wraps them in CrossLinkFragment objects, one per charge and
 * mass modification. GenerateFragments on a RunResult joins the free, outer and inner sets, using
 * the MS2 fragmentation methods of the run's source. The CountSites, GetLinkSites and CanSelfLink
 * helpers supply the site counts and positions these filters use, reading the linker's
 * binding-site strings and nullable terminal flags. The class holds no fields, so nothing is
 * shared between calls; each method builds and returns its own list or sequence.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using CrossLink.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace CrossLink.Core.Utility
{
    /// <summary>
    /// Static extension methods only. Every generator returns a new list or iterator, except
    /// AddChargedFragments, which appends to the list it is given and returns that same list.
    /// </summary>
    public static class CrossLinkUtility
    {
        /// <summary>
        /// Gets a list of outer crosslink fragmented peptide objects based on the
        /// cross-linked peptide and fragmentation method list provided.  This method
        /// will also provide internal ions like y2-y8 for HCD and y2-CID for CID.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide to fragment</param>
        /// <param name="fragmentationMethods">The list of fragmentation methods to use when fragmenting</param>
        /// <returns>A list of cross-linked fragment peptide objects</returns>
        public static IEnumerable<CrossLinkFragment> GetOuterCrossLinkedFragments(this CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods) {
            // Forwards with internal Y ions on and both neutral-loss kinds off, so callers get
            // outer pairs plus the HCD/CID internal set with no water or ammonia loss variants.
            return xlp.GetOuterCrossLinkedFragments(fragmentationMethods, true, false, false);
        }


        /// <summary>
        /// Lazily yields extra Y ions for each listed method that is HCD or CID, by asking
        /// PeptideUtility.GenerateFragmentIons for IonType.Y with 2 and Sequence.Length - 2; for a
        /// 10-residue peptide those arguments are 2 and 8. Nothing runs until the result is
        /// enumerated. The set is yielded once per matching entry, so a list holding both HCD and
        /// CID yields it twice, and a list with neither yields nothing.
        /// </summary>
        public static IEnumerable<FragmentIon> InternallyFragmentIfHCDCID(this Peptide p, IEnumerable<FragmentationMethod> fragmentationMethods) {
            foreach (FragmentationMethod fm in fragmentationMethods) {
                if (fm == FragmentationMethod.Hcd || fm == FragmentationMethod.Cid) {

                    foreach (FragmentIon f in ObriRia.Core.Utility.PeptideUtility.GenerateFragmentIons(p, IonType.Y, 2, p.Sequence.Length - 2)) {
                        yield return f;
                    }
                }
            }
                
        }


        /// <summary>
        /// The branch is chosen by xlp.Type. CrossLinked pairs alpha with beta fragments; DeadEnd
        /// and SelfLinked use alpha fragments alone; CrossLinkedPlusDeadEnd mixes dead-end singles
        /// with linked pairs; any other type returns an empty list. Each kept fragment is added for
        /// charges 1 up to but not including xlp.Charge, so a charge-3 precursor yields charges 1
        /// and 2, and a charge of 1 yields nothing.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetOuterCrossLinkedFragments(this CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, bool includeInternals, bool h2oLoss, bool nh3Loss) {
            // Results are collected in a list and returned whole, so all work is done before
            // return, unlike the inner-fragment iterator below.
            List<CrossLinkFragment> xlFrags = new List<CrossLinkFragment>();

            // Alpha fragments include loss variants as asked, plus internal Y ions when
            // includeInternals is set; otherwise an empty array is concatenated. Concat is lazy,
            // so each foreach over this sequence walks both sources again.
            IEnumerable<FragmentIon> peptide1Fragments = xlp.AlphaPeptide.GenerateFragmentIons(fragmentationMethods, h2oLoss, nh3Loss).Concat(includeInternals ? xlp.AlphaPeptide.InternallyFragmentIfHCDCID(fragmentationMethods) : new FragmentIon[0]);

            // Only this branch builds two-peptide pairs, and the beta list is built with the same
            // loss and internal options as the alpha list.
            if (xlp.Type == CrossLinkType.CrossLinked) {
                IEnumerable<FragmentIon> peptide2Fragments = xlp.BetaPeptide.GenerateFragmentIons(fragmentationMethods, h2oLoss, nh3Loss).Concat(includeInternals ? xlp.BetaPeptide.InternallyFragmentIfHCDCID(fragmentationMethods) : new FragmentIon[0]);
                foreach (FragmentIon fragment1 in peptide1Fragments) {
                    // Default test: any residue of the fragment found in BindingSites1 makes it
                    // eligible. For backward ions this is replaced below by a trimmed window.
                    bool fragment1CanBeXLed = fragment1.Sequence.Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    if (fragment1.IsBackwardIon) {
                        // For backward ions the searched window drops the first residue unless the
                        // linker may bind the peptide N-terminal residue, and the last residue
                        // unless it may bind the C-terminal residue; an unset flag counts as
                        // false. Example: KAK with both flags unset gives offset 1 and end 3 - 1 -
                        // 1 = 1, so only A is searched and the fragment is rejected. With both
                        // flags true the whole of KAK is searched.
                        int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue ?? false) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                        int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue ?? false) ? fragment1.Sequence.Length : fragment1.Sequence.Length - 1;
                        end -= offset;
                        // end is a length for Substring, not an index. The end > 0 test
                        // short-circuits before Substring runs, so a one-residue backward ion with
                        // both flags unset (end = -1) is rejected instead of throwing.
                        fragment1CanBeXLed = (end > 0) && fragment1.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    }
                    if (fragment1CanBeXLed) {

                        foreach (FragmentIon fragment2 in peptide2Fragments) {
                            // Pairs in which both sides carry a neutral loss are skipped; a loss
                            // on one side only is kept.
                            if ((fragment1.H2OLoss || fragment1.NH3Loss) && (fragment2.H2OLoss || fragment2.NH3Loss)) { continue; }

                            // Only pairs in which at least one fragment has type CInternal go on;
                            // two fragments that both have another type are skipped.
                            if (fragment1.Type != IonType.CInternal && fragment2.Type != IonType.CInternal) { continue; }

                            // The beta side is tested against BindingSites2, with the same
                            // backward-ion trimming as the alpha side.
                            bool fragment2CanBeXLed = fragment2.Sequence.Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                            if (fragment2.IsBackwardIon) {
                                int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue ?? false) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                                int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue ?? false) ? fragment2.Sequence.Length : fragment2.Sequence.Length - 1;
                                end -= offset;
                                fragment2CanBeXLed = (end > 0) && fragment2.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                            }

                            if (fragment2CanBeXLed) {
                                
                                // i runs from 1 to xlp.Charge - 1; one plain entry is added per
                                // charge, followed by one entry per reporter loss mass.
                                for (int i = 1; i < xlp.Charge; ++i) {
                                    xlFrags.Add(new CrossLinkFragment(xlp, fragment1, fragment2, xlp.MassModification, null, i, xlp.Type, null));

                                    // ReporterIonLossMasses may be null; then only the plain entry
                                    // is added for this charge.
                                    if (xlp.CrossLinker.ReporterIonLossMasses != null) {
                                        foreach (double reporterOffset in xlp.CrossLinker.ReporterIonLossMasses) {
                                            // The loss variant keeps the linker modification's
                                            // name and composition but lowers its monoisotopic
                                            // offset by the reporter mass: an offset of 100.0 and
                                            // a reporter mass of 20.0 give 80.0. A new object is
                                            // built, so xlp.MassModification itself is left
                                            // unchanged.
                                            MassModification reporterLossModification = new MassModification(xlp.MassModification.Name, xlp.MassModification.ElementalComposition, xlp.MassModification.MonoisotopicMassOffset - reporterOffset);
                                            xlFrags.Add(new CrossLinkFragment(xlp, fragment1, fragment2, reporterLossModification, null, i, xlp.Type, null));
                                        }
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
            else if (xlp.Type == CrossLinkType.DeadEnd || xlp.Type == CrossLinkType.SelfLinked) {
                // Only alpha fragments are used and the beta slot stays null. For SelfLinked a
                // fragment must also pass CanSelfLink before the site test is reached.
                foreach (FragmentIon fragment in peptide1Fragments) {
                    if (xlp.Type == CrossLinkType.SelfLinked && !fragment.CanSelfLink(xlp.CrossLinker)) { continue; }
                    // Same trimming rule as the CrossLinked branch, checked against BindingSites1.
                    bool fragmentCanBeXLed = fragment.Sequence.Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    if (fragment.IsBackwardIon) {
                        int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true ) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                        int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? fragment.Sequence.Length : fragment.Sequence.Length - 1;
                        end -= offset;
                        fragmentCanBeXLed = (end > 0) && fragment.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    }
                    // Plain entries carry no secondary modification, while the reporter-loss
                    // entries added below carry xlp.SecondaryMassModification.
                    if (fragmentCanBeXLed) {
                        for (int i = 1; i < xlp.Charge; ++i) {
                            xlFrags.Add(new CrossLinkFragment(xlp, fragment, null, xlp.MassModification, null, i, xlp.Type, null));

                            if (xlp.CrossLinker.ReporterIonLossMasses != null) {
                                foreach (double reporterOffset in xlp.CrossLinker.ReporterIonLossMasses) {
                                    MassModification reporterLossModification = new MassModification(xlp.MassModification.Name, xlp.MassModification.ElementalComposition, xlp.MassModification.MonoisotopicMassOffset - reporterOffset);
                                    xlFrags.Add(new CrossLinkFragment(xlp, fragment, null, reporterLossModification, xlp.SecondaryMassModification, i, xlp.Type, null));
                                }
                            }
                        }
                    }
                }
            } 
            else if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd) {

                // Beta fragments here come from the overload without loss or internal options,
                // unlike the alpha list. This sequence is enumerated once per kept alpha fragment
                // and once more in the beta pass below.
                IEnumerable<FragmentIon> peptideBetaFragments = xlp.BetaPeptide.GenerateFragmentIons(fragmentationMethods);

                // check peptide 1 fragments
                foreach (FragmentIon fragment1 in peptide1Fragments) {
                    // A count rather than a yes/no test, because the pair rule below needs to know
                    // whether a fragment holds more than one site.
                    int fragment1NumSites = fragment1.Sequence.Count(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    if (fragment1.IsBackwardIon) {
                        int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                        int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? fragment1.Sequence.Length : fragment1.Sequence.Length - 1;
                        end -= offset;
                        fragment1NumSites = (end > 0 ) ? fragment1.Sequence.Substring(offset, end).Count(c => xlp.CrossLinker.BindingSites1.Contains(c)) : 0;
                    }
                    // Any alpha fragment with a site is first added as a dead-end single, carrying
                    // only the secondary modification, for charges 1 to xlp.Charge - 1.
                    if (fragment1NumSites > 0) {
                        for (int i = 1; i < xlp.Charge; ++i) {
                            xlFrags.Add(new CrossLinkFragment(xlp, fragment1, null, null, xlp.SecondaryMassModification, i, CrossLinkType.DeadEnd));
                        }
                        foreach (FragmentIon fragment2 in peptideBetaFragments) {

                            // Same CInternal rule as the CrossLinked branch: at least one side
                            // must be CInternal.
                            if (fragment1.Type != IonType.CInternal && fragment2.Type != IonType.CInternal) { continue; }

                            int fragment2NumSites = fragment2.Sequence.Count(c => xlp.CrossLinker.BindingSites2.Contains(c));
                            if (fragment2.IsBackwardIon) {
                                int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                                int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? fragment2.Sequence.Length : fragment2.Sequence.Length - 1;
                                end -= offset;
                                fragment2NumSites = (end > 0) ? fragment2.Sequence.Substring(offset, end).Count(c => xlp.CrossLinker.BindingSites2.Contains(c)) : 0;
                            }
                            // A pair is kept when either side holds at least two sites, enough for
                            // both the link and the dead end. A side with no sites is allowed when
                            // the other side has two or more. Example: alpha 2 and beta 0 passes;
                            // 1 and 1 does not.
                            if (fragment1NumSites > 1 || fragment2NumSites > 1) {
                                for (int i = 1; i < xlp.Charge; ++i) {
                                    xlFrags.Add(new CrossLinkFragment(xlp, fragment1, fragment2, xlp.MassModification, xlp.SecondaryMassModification, i, CrossLinkType.CrossLinkedPlusDeadEnd));
                                    if (xlp.CrossLinker.ReporterIonLossMasses != null) {
                                        foreach (double reporterOffset in xlp.CrossLinker.ReporterIonLossMasses) {
                                            MassModification reporterLossModification = new MassModification(xlp.MassModification.Name, xlp.MassModification.ElementalComposition, xlp.MassModification.MonoisotopicMassOffset - reporterOffset);
                                            xlFrags.Add(new CrossLinkFragment(xlp, fragment1, fragment2, reporterLossModification, xlp.SecondaryMassModification, i, CrossLinkType.CrossLinkedPlusDeadEnd));
                                        }
                                    }
                                }

                            }
                        }
                    }
                }

                // check peptide 2 fragments
                foreach (FragmentIon f in peptideBetaFragments) {
                    // Beta fragments are counted here against BindingSites1, not BindingSites2.
                    // Each one with a site becomes a dead-end single in the beta slot with only
                    // the secondary modification.
                    int numSites = f.Sequence.Count(c => xlp.CrossLinker.BindingSites1.Contains(c));
                    if (f.IsBackwardIon) {
                        int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                        int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? f.Sequence.Length : f.Sequence.Length - 1;
                        end -= offset;
                        numSites = (end > 0) ? f.Sequence.Substring(offset, end).Count(c => xlp.CrossLinker.BindingSites1.Contains(c)) : 0;
                    }
                    if (numSites > 0) {
                        for (int i = 1; i < xlp.Charge; ++i) {
                            xlFrags.Add(new CrossLinkFragment(xlp, null, f, null, xlp.SecondaryMassModification, i, CrossLinkType.DeadEnd));
                        }
                    }
                }
            }

            // Types not handled by any branch above reach here with the list still empty.
            return xlFrags;
        }

        /// <summary>
        /// Retrieves a set of fragments representing the internal fragments from overlapping 
        /// cleavage points on a cross-linked peptide.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide containing the overlap</param>
        /// <param name="fragmentationMethods">The list of fragmentation methods to use</param>
        /// <returns>The internally fragmented cross-linked peptide</returns>
        public static IEnumerable<CrossLinkFragment> GetInnerCrossLinkedFragments(this CrossLinkPeptide xlp,
            IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            // Forwards with both neutral-loss flags false.
            return xlp.GetInnerCrossLinkedFragments(fragmentationMethods, false, false);
        }

        /// <summary>
        /// Retrieves a set of fragments representing the internal fragments from overlapping 
        /// cleavage points on a cross-linked peptide.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide containing the overlap</param>
        /// <param name="fragmentationMethods">The list of fragmentation methods to use</param>
        /// <returns>The internally fragmented cross-linked peptide</returns>
        public static IEnumerable<CrossLinkFragment> GetInnerCrossLinkedFragments(this CrossLinkPeptide xlp, 
            IEnumerable<FragmentationMethod> fragmentationMethods,
            bool h2oLoss, bool nh3Loss)
        {
            // This is an iterator, so nothing is computed until the caller enumerates it, and only
            // CrossLinked peptides produce any fragments.
            if (xlp.Type == CrossLinkType.CrossLinked) {
                foreach (CrossLinkFragment xlf in GetCrossLinkedTypeInternalFragments(xlp, fragmentationMethods)) {
                    yield return xlf;
                }
            }
            /* The following types of cross-linked peptides do not contain enough information to
             * create valid internal fragments:
             *      PairedDeadEnd
             *      CleavedCrossLink
             *      PairedSelfLinked
             *      Free
             */
        }

        /// <summary>
        /// Pairs alpha and beta fragments built without neutral losses or internal ions. Unlike the
        /// outer pairs, a pair is dropped if either fragment is CInternal, and it must also pass
        /// FragmentsCanCoexistInSameSpectrum. Both sides must then hold a binding site in their
        /// trimmed windows. Each kept pair is yielded for charges 1 to xlp.Charge - 1 with both the
        /// primary and the secondary modification.
        /// </summary>
        private static IEnumerable<CrossLinkFragment> GetCrossLinkedTypeInternalFragments(CrossLinkPeptide xlp,
            IEnumerable<FragmentationMethod> fragmentationMethods) {

            // Repeats the caller's type check, so the method yields nothing for other types even
            // when it is called directly.
            if (xlp.Type != CrossLinkType.CrossLinked) { yield break; }

            IEnumerable<FragmentIon> peptide1Fragments = xlp.AlphaPeptide.GenerateFragmentIons(fragmentationMethods);
            IEnumerable<FragmentIon> peptide2Fragments = xlp.BetaPeptide.GenerateFragmentIons(fragmentationMethods);

            // foreach fragment from the source peptide
            foreach (FragmentIon fragment1 in peptide1Fragments) {
                // Same backward-ion window as the outer pairs: the first and last residues are
                // dropped unless the matching terminal-residue flag is true.
                bool fragment1RequiresLink = fragment1.Sequence.Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                if (fragment1.IsBackwardIon) {
                    int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                    int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? fragment1.Sequence.Length : fragment1.Sequence.Length - 1;
                    end -= offset;
                    fragment1RequiresLink = (end > 0) && fragment1.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                }

                if (fragment1RequiresLink) {

                    // The beta sequence is enumerated again for every alpha fragment that passes.
                    foreach (FragmentIon fragment2 in peptide2Fragments) {

                        // if either are not internally fragmentable, next
                        if (fragment1.Type == IonType.CInternal || fragment2.Type == IonType.CInternal) { continue; }
                        // if they have the same non-NTerminalFragment overlap type next (e.g. B and Y or A and X, but not B and A)
                        if (!FragmentsCanCoexistInSameSpectrum(fragment1, fragment2)) { continue; }

                        bool fragment2RequiresLink = fragment2.Sequence.Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                        if (fragment2.IsBackwardIon) {
                            int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                            int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? fragment2.Sequence.Length : fragment2.Sequence.Length - 1;
                            end -= offset;
                            fragment2RequiresLink = (end > 0) && fragment2.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                        }

                        if (fragment2RequiresLink) {
                            // charge stops one below xlp.Charge, so a charge-2 precursor gives
                            // only singly charged pairs.
                            for (int charge = 1; charge < xlp.Charge; ++charge) {
                                yield return new CrossLinkFragment(xlp, fragment1, fragment2, xlp.MassModification, xlp.SecondaryMassModification, charge, xlp.Type);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves a set of fragments representing those fragments that were
        /// associated with the peptide prior to cross-linking.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide fragmented as its free peptide parent(s)</param>
        /// <param name="fragmentationMethods">The list of fragmentation methods to use</param>
        /// <returns>The strictly non-cross-linked fragments from the cross-linked peptide without mass modification</returns>
        public static IEnumerable<CrossLinkFragment> GetFreeFragments(this CrossLinkPeptide xlp, 
            IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            // Forwards with internal Y ions on, both losses off, and both cleaved-tag passes (LC
            // and PLC) enabled.
            return xlp.GetFreeFragments(fragmentationMethods, true, false, false, true, true);
        }

        /// <summary>
        /// Retrieves a set of fragments representing those fragments that were
        /// associated with the peptide prior to cross-linking.
        /// </summary>
        /// <param name="xlp">The cross-linked peptide fragmented as its free peptide parent(s)</param>
        /// <param name="fragmentationMethods">The list of fragmentation methods to use</param>
        /// <returns>The strictly non-cross-linked fragments from the cross-linked peptide without mass modification</returns>
        public static IEnumerable<CrossLinkFragment> GetFreeFragments(this CrossLinkPeptide xlp,
            IEnumerable<FragmentationMethod> fragmentationMethods,
            bool includeInternals, bool h2oLoss, bool nh3Loss, bool includeLC = true, bool includePLC = true) {

            // For the two-peptide types, free fragments are capped at half the precursor charge,
            // rounded up: charge 3 gives 2, charge 4 gives 2, charge 1 stays 1. Other types keep
            // the full charge.
            int charge = xlp.Charge;
            if (xlp.Type == CrossLinkType.CrossLinked || xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd) {
                charge = (int)Math.Ceiling(xlp.Charge / 2.0);
            }


            // The free list built here is also the source of the tagged entries added further
            // down.
            List<CrossLinkFragment> xlFrags = new List<CrossLinkFragment>();
            IEnumerable<FragmentIon> peptide1Fragments = xlp.AlphaPeptide.GenerateFragmentIons(fragmentationMethods, h2oLoss, nh3Loss);
            if (includeInternals) {
                peptide1Fragments = peptide1Fragments.Concat(xlp.AlphaPeptide.InternallyFragmentIfHCDCID(fragmentationMethods));
            }

            // Charges run from 1 up to and including the cap, and a charge is skipped when it
            // exceeds the fragment's residue count. A two-residue fragment under a cap of 3 gets
            // charges 1 and 2 only.
            foreach (FragmentIon f in peptide1Fragments) {
                for (int i = 1; i <= charge; ++i) {
                    if (f.Sequence.Length >= i) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, null, null, i, CrossLinkType.Free));
                    }
                }
            }

            // Beta fragments are added only for the two-peptide types; they fill the beta slot and
            // leave alpha null.
            if (xlp.Type == CrossLinkType.CrossLinked || xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd) {
                IEnumerable<FragmentIon> peptide2Fragments = xlp.BetaPeptide.GenerateFragmentIons(fragmentationMethods, h2oLoss, nh3Loss);
                if (includeInternals) {
                    peptide2Fragments = peptide2Fragments.Concat(xlp.BetaPeptide.InternallyFragmentIfHCDCID(fragmentationMethods));
                }

                foreach (FragmentIon f in peptide2Fragments) {
                    for (int i = 1; i <= charge; ++i) {
                        if (f.Sequence.Length >= i) {
                            xlFrags.Add(new CrossLinkFragment(xlp, null, f, null, null, i, CrossLinkType.Free));
                        }
                    }
                }
            }

            // The cleaved-tag passes run only for CrossLinked peptides and only when either flag
            // is set. The non-short-circuit | evaluates both flags, which changes nothing for
            // plain bools.
            if ((includeLC | includePLC) && xlp.Type == CrossLinkType.CrossLinked) {

                // A snapshot list is needed because the loops below append to xlFrags, and
                // enumerating xlFrags itself while adding to it would throw. With includeLC every
                // free fragment is a tag source; otherwise only those whose alpha or beta fragment
                // is the parent ion.
                List<CrossLinkFragment> xlFragmentsForTags = includeLC ? xlFrags.ToList() : xlFrags.Where(f => (f.AlphaFragment?.IsParentIon == true) || f.BetaFragment?.IsParentIon == true).ToList();
                // Site-1 tags are the long list followed by the short list. If the long list is
                // null the whole expression falls back to an empty list, so the short list is not
                // used either; a null short list just adds nothing.
                foreach (MassModification extractedSiteTag in xlp.CrossLinker.CleavedLongSite1Masses?.Concat(xlp.CrossLinker.CleavedShortSite1Masses ?? new List<MassModification>()) ?? new List<MassModification>()) {
                    // alpha
                    foreach (CrossLinkFragment f in xlFragmentsForTags.Where(f => f.AlphaFragment != null)) {

                        // Same backward-ion trimming as the outer pairs, against BindingSites1 for
                        // the alpha side.
                        bool fragmentCanBeXLed = f.AlphaFragment.Sequence.Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                        if (f.AlphaFragment.IsBackwardIon) {
                            int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                            int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? f.AlphaFragment.Sequence.Length : f.AlphaFragment.Sequence.Length - 1;
                            end -= offset;
                            fragmentCanBeXLed = (end > 0) && f.AlphaFragment.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                        }

                        if (fragmentCanBeXLed) {

                            // The tagged copy drops the beta side, is typed CleavedCrossLink, and
                            // has no secondary modification.
                            xlFrags.Add(new CrossLinkFragment(xlp, f.AlphaFragment, null, extractedSiteTag, null, f.Charge, CrossLinkType.CleavedCrossLink));

                            // Site-specific modifications are keyed by site characters; a fragment
                            // gets a key's modifications when CountSites finds at least one of
                            // those characters. Because this loop sits inside the tag loop, these
                            // entries are added again for every extracted tag.
                            foreach (KeyValuePair<string, List<MassModification>> kvp in xlp.CrossLinker.SiteSpecificFragmentModifications1 ?? new Dictionary<string, List<MassModification>>()) {
                                if (f.AlphaFragment.CountSites(xlp.CrossLinker, kvp.Key) > 0) {
                                    foreach (MassModification siteSpecificFragmentTag in kvp.Value) {
                                        xlFrags.Add(new CrossLinkFragment(xlp, f.AlphaFragment, null, siteSpecificFragmentTag, null, f.Charge, CrossLinkType.CleavedCrossLink));
                                    }
                                }
                            }
                        }
                    }
                }

                // Mirrors the alpha pass for beta fragments, using the site-2 tag lists,
                // BindingSites2 and SiteSpecificFragmentModifications2.
                foreach (MassModification extractedSiteTag in xlp.CrossLinker.CleavedLongSite2Masses?.Concat(xlp.CrossLinker.CleavedShortSite2Masses ?? new List<MassModification>()) ?? new List<MassModification>()) {
                    // beta
                    foreach (CrossLinkFragment f in xlFragmentsForTags.Where(f => f.BetaFragment != null)) {

                        FragmentIon betaFragment = f.BetaFragment;

                        bool fragmentCanBeXLed = betaFragment.Sequence.Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                        if (betaFragment.IsBackwardIon) {
                            int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                            int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? betaFragment.Sequence.Length : betaFragment.Sequence.Length - 1;
                            end -= offset;
                            fragmentCanBeXLed = (end > 0) && betaFragment.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                        }

                        if (fragmentCanBeXLed) {
                            xlFrags.Add(new CrossLinkFragment(xlp, null, betaFragment, extractedSiteTag, null, f.Charge, CrossLinkType.CleavedCrossLink));

                            foreach (KeyValuePair<string, List<MassModification>> kvp in xlp.CrossLinker.SiteSpecificFragmentModifications2 ?? new Dictionary<string, List<MassModification>>()) {
                                if (f.BetaFragment.CountSites(xlp.CrossLinker, kvp.Key) > 0) {
                                    foreach (MassModification siteSpecificFragmentTag in kvp.Value) {
                                        xlFrags.Add(new CrossLinkFragment(xlp, null, betaFragment, siteSpecificFragmentTag, null, f.Charge, CrossLinkType.CleavedCrossLink));
                                    }
                                }
                            }
                        }

                    }
                }


                // handle case where xlinker contains only diagnostic ion tags
                foreach (MassModification tag in xlp.CrossLinker.BoundDiagnosticMassTags ?? new List<MassModification>()) {
                    // Each source is checked on whichever side it has. The two continue statements
                    // skip that source for this tag when its side has no site in the trimmed
                    // window.
                    foreach (CrossLinkFragment f in xlFragmentsForTags.ToList()) {

                        // a
                        if (f.AlphaFragment != null) {

                            bool fragmentCanBeXLed = f.AlphaFragment.Sequence.Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                            if (f.AlphaFragment.IsBackwardIon) {
                                int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                                int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? f.AlphaFragment.Sequence.Length : f.AlphaFragment.Sequence.Length - 1;
                                end -= offset;
                                fragmentCanBeXLed = (end > 0) && f.AlphaFragment.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites1.Contains(c));
                            }

                            // skip if this fragment cannot contain a crosslink
                            if (!fragmentCanBeXLed) {
                                // continue moves on to the next source fragment, not to the next
                                // tag.
                                continue;
                            }
                        }
                        // b
                        if (f.BetaFragment != null) {
                            FragmentIon betaFragment = f.BetaFragment;

                            bool fragmentCanBeXLed = betaFragment.Sequence.Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                            if (betaFragment.IsBackwardIon) {
                                int offset = (xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault() == true) ? 0 : 1; // the 'backward' offset is +1 for most of these residues due to peptide formation loss of water
                                int end = (xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? betaFragment.Sequence.Length : betaFragment.Sequence.Length - 1;
                                end -= offset;
                                fragmentCanBeXLed = (end > 0) && betaFragment.Sequence.Substring(offset, end).Any(c => xlp.CrossLinker.BindingSites2.Contains(c));
                            }

                            // skip if this fragment cannot contain a crosslink
                            if (!fragmentCanBeXLed) {
                                continue;
                            }
                        }

                        // generate the reporter ion crosslinked fragments
                        xlFrags.Add(new CrossLinkFragment(xlp, f.AlphaFragment, f.BetaFragment, tag, null, f.Charge, CrossLinkType.CleavedCrossLink));
                    }
                }
            }

            // Free entries come first in the list, then site-1 tagged, site-2 tagged and
            // diagnostic-tagged entries, in that order.
            return xlFrags;
        }


        /// <summary>
        /// Expands each entry whose charge is 1 or lower into copies at every charge from
        /// xlp.Charge down to 2, appends them to the same list and returns it. fragCount is read
        /// first so the copies are not expanded again; for a charge-3 precursor, one singly charged
        /// entry gains copies at 3 and 2. Entries already above charge 1 are left alone.
        /// </summary>
        private static List<CrossLinkFragment> AddChargedFragments(this List<CrossLinkFragment> xlFrags, CrossLinkPeptide xlp) {


            int fragCount = xlFrags.Count;
            for (int i = 0; i < fragCount; ++i) {
                if (xlFrags[i].Charge <= 1) {
                    for (int charge = xlp.Charge; charge > 1; --charge) {
                        xlFrags.Add(new CrossLinkFragment(xlp, xlFrags[i].AlphaFragment, xlFrags[i].BetaFragment, xlFrags[i].MassModification, xlFrags[i].SecondaryMassModification, charge, xlFrags[i].Type));
                    }
                }
            }

            return xlFrags;
        }

        /// <summary>
        /// Treats B, AxB, C, AxC, D and AxD as one group. The result is false when exactly one of
        /// the two fragments is in that group and true when both or neither are, except that an
        /// internal fragment1 is always accepted. Examples: B with Y gives false, Y with A gives
        /// true, B with C gives true. Only fragment1 is checked for being internal, so argument
        /// order matters.
        /// </summary>
        public static bool FragmentsCanCoexistInSameSpectrum(FragmentIon fragment1, FragmentIon fragment2) {
            // internal crosslinked fragments
            if (fragment1.IsInternalIon) {
                return true;
            }

            // forward fragment 1 with a non-forward fragment 2
            if ((fragment1.Type == IonType.B || fragment1.Type == IonType.AxB || fragment1.Type == IonType.C || fragment1.Type == IonType.AxC || fragment1.Type == IonType.D || fragment1.Type == IonType.AxD) && (fragment2.Type != IonType.B && fragment2.Type != IonType.AxB && fragment2.Type != IonType.C && fragment2.Type != IonType.AxC && fragment2.Type != IonType.D && fragment2.Type != IonType.AxD)) { return false; }

            // forward fragment 2 with a non-forward fragment 1
            if ((fragment2.Type == IonType.B || fragment2.Type == IonType.AxB || fragment2.Type == IonType.C || fragment2.Type == IonType.AxC || fragment2.Type == IonType.D || fragment2.Type == IonType.AxD) && (fragment1.Type != IonType.B && fragment1.Type != IonType.AxB && fragment1.Type != IonType.C && fragment1.Type != IonType.AxC && fragment1.Type != IonType.D && fragment1.Type != IonType.AxD)) { return false; }

            return true;
        }

        /// <summary>
        /// Retrieves all valid cross-link attachment sites for the provided peptide.
        /// </summary>
        /// <param name="p">The peptide to find link sites on.</param>
        /// <param name="crossLinker">The cross-linker that can be used to define whether C-terminal residues are valid cross-link sites</param>
        /// <returns>A list of integers describing all the potential link sites of the current residue.</returns>
        public static List<int> GetAlphaLinkSites(this Peptide p, CrossLinker crossLinker) {
            // Uses BindingSites1 alone and reads every unset terminal flag as false; GetLinkSites
            // returns the zero-based residue positions.
            return GetLinkSites(p, crossLinker.BindingSites1.ToCharArray(),
                crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault());
        }

        /// <summary>
        /// Retrieves all valid cross-link attachment sites for the provided peptide.
        /// </summary>
        /// <param name="p">The peptide to find link sites on.</param>
        /// <param name="crossLinker">The cross-linker that can be used to define whether C-terminal residues are valid cross-link sites</param>
        /// <returns>A list of integers describing all the potential link sites of the current residue.</returns>
        public static List<int> GetBetaLinkSites(this Peptide p, CrossLinker crossLinker) {
            // Same as the alpha form but with BindingSites2.
            return GetLinkSites(p, crossLinker.BindingSites2.ToCharArray(),
                crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault());
        }

        /// <summary>
        /// Attempts to determine whether the provided peptide may be able to self-link 
        /// with the provided cross-linker.
        /// </summary>
        /// <param name="p">The peptide fragment to evaluate</param>
        /// <param name="crossLinker">The cross-linker that may or may not self-link</param>
        /// <returns>True if the cross-linker may be able to link the fragment back on itself, false otherwise.</returns>
        public static bool CanSelfLink(this Peptide p, CrossLinker crossLinker) {
            // Three gates apply in order: a null peptide throws, a sequence of fewer than two
            // residues returns false, and fewer than two countable sites returns false. Only then
            // is the residue scan run.
            if (p == null) {
                throw new ArgumentException("Peptide object is null.", "p");
            }
            if (p.Sequence.Length < 2) { // 2 residues at least because CID & beta ions
                return false;
            }
            // The count uses the union of both site sets with unset flags read as false, so two
            // matching residues anywhere in the allowed positions are enough to go on.
            if (p.CountSites(crossLinker) < 2) {
                return false;
            }

            int beginningOffset = 0;
            // endOffset 1 leaves the last residue out of the scan unless the C-terminal residue
            // may be linked. Because the length is at least 2 here, the offset stays below the
            // length and the range checks pass.
            int endOffset = (crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault() == true) ? 0 : 1;
            return CanSelfLink(p.Sequence, crossLinker, beginningOffset, endOffset);
        }

        /// <summary>
        /// Attempts to determine whether the provided peptide may be able to self-link 
        /// with the provided cross-linker.
        /// </summary>
        /// <param name="ion">The peptide fragment to evaluate</param>
        /// <param name="crossLinker">The cross-linker that may or may not self-link</param>
        /// <returns>True if the cross-linker may be able to link the fragment back on itself, false otherwise.</returns>
        public static bool CanSelfLink(this FragmentIon ion, CrossLinker crossLinker) {

            return ExperimentalCrossLinkUtility.CanSelfLink(ion, crossLinker);
        }


        /// <summary>
        /// Attempt to determine whether the provided amino acid sequence can link back on itself, using the properties
        /// of the provided cross-linker object.
        /// </summary>
        /// <param name="aminoAcidSequence">The sequence in question</param>
        /// <param name="crossLinker">The cross-linker to see if it can link an amino acid sequence back on itself</param>
        /// <returns>True if the provided cross-linker can link back on itself, false otherwise</returns>
        private static bool CanSelfLink(string aminoAcidSequence, CrossLinker crossLinker, int beginningOffset, int endOffset) {
            // Throws ArgumentException before any scanning if the sequence is empty or an offset
            // lies outside it.
            ErrorCheckCanSelfLink(aminoAcidSequence, crossLinker, beginningOffset, endOffset);

            int siteOneIndex = -1;
            int siteTwoIndex = -1;

            // The scan covers indices beginningOffset through Length - endOffset - 1.
            for (int i = beginningOffset; i < aminoAcidSequence.Length - endOffset; ++i) {

                char aa = aminoAcidSequence[i];

                // A residue matching both sets is claimed by site one first; i != siteOneIndex
                // then keeps it from also being site two. Each index keeps only its first hit.
                if (siteOneIndex < 0 && crossLinker.BindingSites1.Contains(aa)) { siteOneIndex = i; }
                if (siteTwoIndex < 0 && i != siteOneIndex && crossLinker.BindingSites2.Contains(aa)) { siteTwoIndex = i; }
            }

            // Site two must come after site one. Example with sites1 K and sites2 S: KAS gives 0
            // and 2, so true; SAK sets site two at 0 before site one at 2, so false. With K in
            // both sets, KAK gives true when the last residue is scanned and false when endOffset
            // trims it.
            return siteOneIndex >= 0 && siteTwoIndex > siteOneIndex;
        }


        /// <summary>
        /// Counts union sites on a fragment. When the N- or C-terminal residue flag is unset, it
        /// defaults to true if the fragment's sequence differs from its precursor peptide's
        /// sequence and false if it is the whole peptide. The cast to Peptide runs only when a flag
        /// is unset. The other four flags default to false.
        /// </summary>
        public static int CountSites(this FragmentIon f, CrossLinker xl) {
            FragmentIon t = f;
            char[] sites = xl.BindingSites1.Union(xl.BindingSites2).ToArray();
            bool canBeLinkedToProteinNTerminal = xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault();
            bool canBeLinkedToProteinCTerminal = xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideNTerminal = xl.CanBeLinkedToPeptideNTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideCTerminal = xl.CanBeLinkedToPeptideCTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideNTerminalResidue = xl.CanBeLinkedToPeptideNTerminalResidue ?? (((Peptide)f.Precursor).Sequence != f.Sequence);
            bool canBeLinkedToPeptideCTerminalResidue = xl.CanBeLinkedToPeptideCTerminalResidue ?? (((Peptide)f.Precursor).Sequence != f.Sequence);
               
            return CountSites(t, sites, canBeLinkedToProteinNTerminal,
                canBeLinkedToProteinCTerminal, canBeLinkedToPeptideNTerminal,
                canBeLinkedToPeptideCTerminal, canBeLinkedToPeptideNTerminalResidue,
                canBeLinkedToPeptideCTerminalResidue);
        }

        /// <summary>
        /// As above, but counts only the caller's site characters; the tag passes use this for
        /// site-specific modification keys.
        /// </summary>
        public static int CountSites(this FragmentIon  f, CrossLinker xl, string sites) {
            FragmentIon t = f;
            char[] charSites = sites.ToCharArray();
            bool canBeLinkedToProteinNTerminal = xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault();
            bool canBeLinkedToProteinCTerminal = xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideNTerminal = xl.CanBeLinkedToPeptideNTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideCTerminal = xl.CanBeLinkedToPeptideCTerminal.GetValueOrDefault();
            bool canBeLinkedToPeptideNTerminalResidue = xl.CanBeLinkedToPeptideNTerminalResidue ?? (((Peptide)f.Precursor).Sequence != f.Sequence);
            bool canBeLinkedToPeptideCTerminalResidue = xl.CanBeLinkedToPeptideCTerminalResidue ?? (((Peptide)f.Precursor).Sequence != f.Sequence);

            return CountSites(t, charSites, canBeLinkedToProteinNTerminal,
                canBeLinkedToProteinCTerminal, canBeLinkedToPeptideNTerminal,
                canBeLinkedToPeptideCTerminal, canBeLinkedToPeptideNTerminalResidue,
                canBeLinkedToPeptideCTerminalResidue);
        }


        /// <summary>
        /// Returns -1 when the precursor is not a Peptide, which the callers' &gt; 0 and &lt; 1
        /// tests treat as no sites. Parent ions are counted on the precursor itself. Other
        /// fragments are copied into a temporary Peptide that has the precursor's protein and the
        /// fragment's sequence, and are placed by ion number.
        /// </summary>
        public static int CountSites(this FragmentIon f, 
            char[] sites, 
            bool canBeLinkedToProteinNTerminal,
            bool canBeLinkedToProteinCTerminal,
            bool canBeLinkedToPeptideNTerminal,
            bool canBeLinkedToPeptideCTerminal,
            bool canBeLinkedToPeptideNTerminalResidue,
            bool canBeLinkedToPeptideCTerminalResidue) {
           
            Peptide p = f.Precursor as Peptide;
            if (p == null) { return -1; }

            // if the entire peptide is getting fragmented, no need to extract
            // residues, etc.
            if (f.IsParentIon) {
                return p.CountSites(sites, canBeLinkedToProteinNTerminal, 
                    canBeLinkedToProteinCTerminal, canBeLinkedToPeptideNTerminal, 
                    canBeLinkedToPeptideCTerminal, canBeLinkedToPeptideNTerminalResidue, 
                    canBeLinkedToPeptideCTerminalResidue);
            }

            Peptide prePep = new Peptide() {
                Protein = p.Protein,
                Sequence = f.Sequence
            };

            // Example: a precursor starting at 100 with 10 residues. A forward ion numbered 3 gets
            // stop 103; a backward ion numbered 3 gets start 100 + (10 - 3) = 107. Only one bound
            // is set per direction, and an ion that is neither forward nor backward is left
            // unplaced.
            if (f.IsForwardIon) {
                prePep.AminoAcidStop = p.AminoAcidStart + f.Number;
            }
            else if (f.IsBackwardIon) {
                prePep.AminoAcidStart = p.AminoAcidStart + (p.Sequence.Length - f.Number);
            }

            return prePep.CountSites(sites, canBeLinkedToProteinNTerminal, 
                canBeLinkedToProteinCTerminal, canBeLinkedToPeptideNTerminal, 
                canBeLinkedToPeptideCTerminal, canBeLinkedToPeptideNTerminalResidue, 
                canBeLinkedToPeptideCTerminalResidue);
        }

        /// <summary>
        /// Peptide-level count of the given characters with every unset flag read as false, unlike
        /// the fragment overloads, which derive the residue flags.
        /// </summary>
        public static int CountSites(this Peptide p, CrossLinker xl, string sites) {
            return p.CountSites(sites.ToCharArray(), 
                xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideNTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault());
        }

        /// <summary>
        /// Union of both binding-site sets, with unset flags read as false; the cleaved-linker path
        /// compares fragment counts against this whole-peptide value.
        /// </summary>
        public static int CountSites(this Peptide p, CrossLinker xl) {
            return p.CountSites(xl.BindingSites1.Union(xl.BindingSites2).ToArray(),
                xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideNTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminal.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault());
        }

        /// <summary>
        /// Counts on a raw character array, with terminal containment passed in by the caller. A
        /// non-site residue counts only at a protein terminus, when both the flag and the
        /// containment hold. A site residue is dropped at position 0 unless a peptide N-terminal
        /// flag is set, and at the last position unless a peptide C-terminal flag is set. Example:
        /// KAK with sites K and all flags false gives 0; with canBeLinkedToPeptideNTerminalResidue
        /// true it gives 1.
        /// </summary>
        public static int CountSites(char[] sequence, bool containsProteinNTerm,
            bool containsPeptideNTerm, bool containsProteinCTerm, bool containsPeptideCTerm,
            char[] sites,
            bool canBeLinkedToProteinNTerminal,
            bool canBeLinkedToProteinCTerminal,
            bool canBeLinkedToPeptideNTerminal,
            bool canBeLinkedToPeptideCTerminal,
            bool canBeLinkedToPeptideNTerminalResidue,
            bool canBeLinkedToPeptideCTerminalResidue, bool tryHardwareAccel = true) {
            

            int lastPosition = sequence.Length - 1;

            int sum = 0;
            for (int i = 0; i < sequence.Length; ++i) {
                if (!sites.Contains(sequence[i])) {
                    // & evaluates every operand; with plain bools the result matches &&.
                    if (i == 0 & canBeLinkedToProteinNTerminal & containsProteinNTerm) {
                        ++sum;
                    }
                    else if (i == lastPosition & canBeLinkedToProteinCTerminal & containsProteinCTerm) {
                        ++sum;
                    }
                    continue;
                }

                // For a one-character sequence, position 0 is also the last position, so both end
                // rules apply to it.
                if (i == 0 && !canBeLinkedToPeptideNTerminal && !canBeLinkedToPeptideNTerminalResidue) {
                    continue;
                }

                if (i == lastPosition && !canBeLinkedToPeptideCTerminal && !canBeLinkedToPeptideCTerminalResidue) {
                    continue;
                }

                ++sum;
            }
            return sum;
        }

        /// <summary>
        /// Same rules as the array form, but protein-terminal containment is read from the peptide,
        /// and a non-site residue also counts at position 0 or the last position when the peptide
        /// N- or C-terminal flag is set. The else-if chain adds at most one per residue. Example:
        /// AKR with sites K and canBeLinkedToPeptideNTerminal true counts A at 0 and K at 1, giving
        /// 2.
        /// </summary>
        public static int CountSites(this Peptide p, char[] sites,
            bool canBeLinkedToProteinNTerminal,
            bool canBeLinkedToProteinCTerminal,
            bool canBeLinkedToPeptideNTerminal,
            bool canBeLinkedToPeptideCTerminal,
            bool canBeLinkedToPeptideNTerminalResidue,
            bool canBeLinkedToPeptideCTerminalResidue) {

            int lastPosition = p.Sequence.Length - 1;

            int sum = 0;
            for (int i = 0; i < p.Sequence.Length; ++i) {
                if (!sites.Contains(p.Sequence[i])) {
                    // & binds tighter than &&, so this reads (i == 0 & flag) &&
                    // p.ContainsProteinNTerminal.
                    if (i == 0 & canBeLinkedToProteinNTerminal && p.ContainsProteinNTerminal) {
                        ++sum;
                    }
                    else if (i == lastPosition & canBeLinkedToProteinCTerminal && p.ContainsProteinCTerminal) {
                        ++sum;
                    }
                    else if (i == 0 & canBeLinkedToPeptideNTerminal) {
                        ++sum;
                    }
                    else if (i == lastPosition & canBeLinkedToPeptideCTerminal) {
                        ++sum;
                    }
                    continue;
                }

                if (i == 0 && !canBeLinkedToPeptideNTerminalResidue && !canBeLinkedToPeptideNTerminal) {
                    continue;
                }

                if (i == lastPosition && !canBeLinkedToPeptideCTerminalResidue && !canBeLinkedToPeptideCTerminal) {
                    continue;
                }

                ++sum;
            }
            return sum;
        }


        /// <summary>
        /// Union of both site sets with unset flags read as false.
        /// </summary>
        public static List<int> GetLinkSites(this Peptide p, CrossLinker crossLinker) {
            return GetLinkSites(p, crossLinker.BindingSites1.Union(crossLinker.BindingSites2).ToArray(),
                crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminal.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault());
        }

        /// <summary>
        /// Returns zero-based positions under exactly the rules of the Peptide CountSites overload,
        /// so its Count equals that count for the same arguments; a change to one needs the same
        /// change in the other. For AKR with sites K and canBeLinkedToPeptideNTerminal true it
        /// returns 0 and 1.
        /// </summary>
        public static List<int> GetLinkSites(this Peptide p, char[] sites,
            bool canBeLinkedToProteinNTerminal,
            bool canBeLinkedToProteinCTerminal,
            bool canBeLinkedToPeptideNTerminal,
            bool canBeLinkedToPeptideCTerminal,
            bool canBeLinkedToPeptideNTerminalResidue,
            bool canBeLinkedToPeptideCTerminalResidue) {

            int lastPosition = p.Sequence.Length - 1;

            List<int> links = new List<int>();
            for (int i = 0; i < p.Sequence.Length; ++i) {
                if (!sites.Contains(p.Sequence[i])) {
                    if (i == 0 & canBeLinkedToProteinNTerminal && p.ContainsProteinNTerminal) {
                        links.Add(i);
                    }
                    else if (i == lastPosition & canBeLinkedToProteinCTerminal && p.ContainsProteinCTerminal) {
                        links.Add(i);
                    }
                    else if (i == 0 & canBeLinkedToPeptideNTerminal) {
                        links.Add(i);
                    }
                    else if (i == lastPosition & canBeLinkedToPeptideCTerminal) {
                        links.Add(i);
                    }
                    continue;
                }

                if (i == 0 && !canBeLinkedToPeptideNTerminalResidue && !canBeLinkedToPeptideNTerminal) {
                    continue;
                }

                if (i == lastPosition && !canBeLinkedToPeptideCTerminalResidue && !canBeLinkedToPeptideCTerminal) {
                    continue;
                }

                links.Add(i);
            }
            return links;
        }

        /// <summary>
        /// Both offsets must lie in 0 to Length - 1, and a null or empty sequence or a null
        /// cross-linker is rejected before that. Each failure throws ArgumentException naming the
        /// parameter.
        /// </summary>
        private static void ErrorCheckCanSelfLink(string aminoAcidSequence, CrossLinker crossLinker, int beginningOffset, int endOffset) {
            if (String.IsNullOrEmpty(aminoAcidSequence)) {
                throw new ArgumentException("Amino acid sequence is null or empty.", "aminoAcidSequence");
            }
            if (crossLinker == null) {
                throw new ArgumentException("Cross-linker object is null.", "crossLinker");
            }
            if (beginningOffset < 0) {
                throw new ArgumentException("Cannot have an offset precede the first residue in the sequence.", "beginningOffset");
            }
            if (beginningOffset >= aminoAcidSequence.Length) {
                throw new ArgumentException("Cannot have an offset exceed the last residue in the sequence.", "beginningOffset");
            }
            if (endOffset < 0) {
                throw new ArgumentException("Cannot have an offset exceed the last residue in the sequence.", "endOffset");
            }
            if (endOffset >= aminoAcidSequence.Length) {
                throw new ArgumentException("Cannot have an offset preceeding the first residue in the sequence.", "endOffset");
            }
        }


        public static IEnumerable<CrossLinkFragment> GetCleavedLinkerFragments(this CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fms) {
            // Forwards with internal Y ions on and both losses off.
            return xlp.GetCleavedLinkerFragments(fms, true, false, false);
        }

        /// <summary>
        /// Builds fragments in which each linked fragment carries a cleaved-tag mass modification
        /// instead of a partner peptide. Fragments without sites become Free entries. Fragments
        /// with sites get tag entries chosen by type: SelfLinked with a homobifunctional linker,
        /// CleavedCrossLink, and a shared path for the rest that adds extra pairs for
        /// CrossLinkedPlusDeadEnd. Tagged entries start at charge 1 and are widened by
        /// AddChargedFragments.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetCleavedLinkerFragments(this CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, 
            bool includeInternals, bool h2oLoss, bool nh3Loss) {
            // The methods are copied once, so the caller's sequence is enumerated only here even
            // though up to four generation calls receive it.
            var methods = fragmentationMethods.ToList();
            IEnumerable<FragmentIon> alphaFragments = xlp.AlphaPeptide.GenerateFragmentIons(methods, h2oLoss, nh3Loss);
            if (includeInternals) {
                alphaFragments = alphaFragments.Concat(xlp.AlphaPeptide.InternallyFragmentIfHCDCID(methods));
            }

            // Materialised so it can be extended with beta fragments and then filtered twice by
            // site count.
            var fragments = alphaFragments.ToList();
            var xlFrags = new List<CrossLinkFragment>();

            // Free peptides return early, with every alpha fragment at charges 1 through
            // xlp.Charge inclusive and no tag.
            if (xlp.Type == CrossLinkType.Free) {
                foreach (FragmentIon f in fragments) {
                    for (int i = 1; i <= xlp.Charge; ++i) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, null, null, i, CrossLinkType.Free, null));
                    }
                }
                return xlFrags;
            }

            
            // Beta fragments are skipped when the beta peptide shares the alpha peptide's Id, so
            // an identical pair is not fragmented twice.
            if (xlp.BetaPeptide != null && xlp.BetaPeptide.Id != xlp.AlphaPeptide.Id) {
                IEnumerable<FragmentIon> betaFragments = xlp.BetaPeptide.GenerateFragmentIons(methods, h2oLoss, nh3Loss);
                if (includeInternals) {
                    betaFragments = betaFragments.Concat(xlp.BetaPeptide.InternallyFragmentIfHCDCID(methods));
                }
                fragments.AddRange(betaFragments);
            }
            // Fragments with no countable site, including those returning -1 for a non-Peptide
            // precursor, become Free entries at charge 1. The precursor Id decides whether a
            // fragment goes in the alpha or the beta slot.
            xlFrags.AddRange(fragments.Where(f => f.CountSites(xlp.CrossLinker) < 1).Select(f => new CrossLinkFragment(xlp, xlp.AlphaPeptide.Id == f.Precursor.Id ? f : null, xlp.AlphaPeptide.Id == f.Precursor.Id ? null : f, null, null, 1, CrossLinkType.Free, null)));

            // From here on only fragments whose count was above zero remain.
            fragments = fragments.Where(f => f.CountSites(xlp.CrossLinker) > 0).ToList();


            // Whole-peptide counts with unset flags read as false. A fragment whose count equals
            // the matching value is handled below as covering all of its peptide's sites.
            int alphaSiteCount = CountSites(xlp.AlphaPeptide, xlp.CrossLinker);
            int betaSiteCount = (xlp.BetaPeptide != null) ? CountSites(xlp.BetaPeptide, xlp.CrossLinker) : 0;

            // Stays null unless one of the branches below sets it, and null turns off the
            // CrossLinkedPlusDeadEnd extras.
            List<MassModification> loopLinkedSecondaryModifications = null;
            if (xlp.Type == CrossLinkType.SelfLinked &&
                !xlp.CrossLinker.HeteroBiFunctional) {


                // Tags are made distinct by Name, and the pair loop below also keys on Name, so
                // two tags with the same name count as one.
                List<MassModification> primaryTags = xlp.CrossLinker.GetSite1CleavedTagsMassModifications()
                    .DistinctBy(m => m.Name).ToList();

                loopLinkedSecondaryModifications = xlp.CrossLinker.GetSite2CleavedTagsMassModifications()
                    .DistinctBy(m => m.Name).ToList();

                foreach (FragmentIon f in fragments) {
                    int numSites = f.CountSites(xlp.CrossLinker);
                    if (f.CanSelfLink(xlp.CrossLinker)) {
                        // Pairs each primary tag with secondary tags whose names are not yet used;
                        // each added pair marks its secondary name, and each finished primary
                        // marks its own name. With A, B on both sides: A pairs with A, then B is
                        // skipped because A is now used, and B pairs with B, giving (A,A) and
                        // (B,B). With primary A, B and secondary C, D the result is (A,C) and
                        // (A,D), and B gets nothing.
                        HashSet<string> seenTags = new HashSet<string>();
                        foreach (MassModification m1 in primaryTags) {
                            foreach (MassModification m2 in loopLinkedSecondaryModifications) {
                                if (!seenTags.Contains(m1.Name) && !seenTags.Contains(m2.Name)) {
                                    xlFrags.Add(new CrossLinkFragment(xlp, f, null, m1, m2, 1, CrossLinkType.CleavedCrossLink, null));
                                    seenTags.Add(m2.Name);
                                }
                            }
                            seenTags.Add(m1.Name);
                        }

                        // A self-linkable fragment holding every alpha site keeps only the pairs.
                        // Any other fragment, self-linkable or not, also gets each tag singly from
                        // the merged, name-distinct list.
                        if (numSites == alphaSiteCount) { continue; } // only attach one tag
                    }
                    
                    // otherwise, attach all tags (atleast half of them...
                    foreach (MassModification m in primaryTags.Concat(loopLinkedSecondaryModifications).DistinctBy(m2 => m2.Name)) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, m, null, 1, CrossLinkType.CleavedCrossLink, null));
                    }
                }
               
                // Returns here, so self-linked homobifunctional peptides never reach the paths
                // below.
                return xlFrags.AddChargedFragments(xlp);
            }

            // Tags for both sites, distinct by name, used by every remaining type.
            var cleavedTags = xlp.CrossLinker.GetAllCleavedTagsMassModifications()
                .DistinctBy(m => m.Name).ToList();

            if (xlp.Type == CrossLinkType.CleavedCrossLink) {

                // Each fragment is placed in the alpha slot, whichever peptide it came from. A
                // fragment with more than one site gets an entry with both modifications when the
                // peptide has a secondary modification; if it also holds all alpha sites, that is
                // its only entry. Otherwise an entry with the primary modification only follows.
                foreach ((var f, int scores) in fragments.Select(f => (f, f.CountSites(xlp.CrossLinker))).Where(t => t.Item2 > 0)) {

                    if (xlp.SecondaryMassModification != null && scores > 1) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, xlp.MassModification, xlp.SecondaryMassModification, 1, CrossLinkType.CleavedCrossLink, null));
                        if (scores == alphaSiteCount) { continue; }
                    }

                    xlFrags.Add(new CrossLinkFragment(xlp, f, null, xlp.MassModification, null, 1, CrossLinkType.CleavedCrossLink, null));

                }

                return xlFrags.AddChargedFragments(xlp);
            }

            // Only CrossLinkedPlusDeadEnd sets the secondary list here; for other types it stays
            // null and the checks below fall back to single-tag entries.
            if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd) {
                loopLinkedSecondaryModifications = xlp.CrossLinker.GetAllCleavedTagsMassModifications().DistinctBy(m => m.Name).ToList();
            }
            foreach (FragmentIon f in fragments.Where(f => f.Precursor.Id == xlp.AlphaPeptide.Id)) {
                int scores = f.CountSites(xlp.CrossLinker);
                // Alpha fragments holding every alpha site get either name-paired tags
                // (CrossLinkedPlusDeadEnd) or every cleaved tag singly, and nothing else.
                if (scores == alphaSiteCount) {

                    if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd && 
                        loopLinkedSecondaryModifications != null) {

                        HashSet<string> seenTags = new HashSet<string>();
                        foreach (MassModification m1 in cleavedTags) {
                            foreach (MassModification m2 in loopLinkedSecondaryModifications) {
                                if (!seenTags.Contains(m1.Name) && !seenTags.Contains(m2.Name)) {
                                    xlFrags.Add(new CrossLinkFragment(xlp, f, null, m1, m2, 1, CrossLinkType.CleavedCrossLink, null));
                                    seenTags.Add(m2.Name);
                                }
                            }
                            seenTags.Add(m1.Name);
                        }
                        continue;
                    }
                    foreach (MassModification m in cleavedTags) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, m, null, 1, CrossLinkType.CleavedCrossLink, null));
                    }
                    continue;
                }

                // A fragment with some but not all sites gets every cleaved tag singly. For
                // CrossLinkedPlusDeadEnd it also gets secondary-only entries and, when it holds
                // two or more sites, name pairs.
                if (scores > 0) {

                    // add first mass tags so we can localize scores
                    foreach (MassModification m in cleavedTags) {
                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, m, null, 1, CrossLinkType.CleavedCrossLink, null));
                    }

                    if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd && 
                        loopLinkedSecondaryModifications != null) {
                        // Contains compares with the type's Equals, not by Name as the pair loops
                        // do.
                        foreach (MassModification m in loopLinkedSecondaryModifications.Where(m => !cleavedTags.Contains(m))) {
                            xlFrags.Add(new CrossLinkFragment(xlp, f, null, null, m, 1, CrossLinkType.CleavedCrossLink, null));
                        }

                        if (scores > 1) {
                            HashSet<string> seenTags = new HashSet<string>();
                            foreach (MassModification m1 in cleavedTags) {
                                foreach (MassModification m2 in loopLinkedSecondaryModifications) {
                                    if (!seenTags.Contains(m1.Name) && !seenTags.Contains(m2.Name)) {
                                        xlFrags.Add(new CrossLinkFragment(xlp, f, null, m1, m2, 1, CrossLinkType.CleavedCrossLink, null));
                                        seenTags.Add(m2.Name);
                                    }
                                }
                                seenTags.Add(m1.Name);
                            }
                        }
                    }
                }


            }


            // Without a beta peptide the beta pass is skipped and the alpha entries are widened
            // and returned.
            if (xlp.BetaPeptide == null) {
                return xlFrags.AddChargedFragments(xlp);
            }


            // Mirrors the alpha pass, using betaSiteCount and the beta slot. When both peptides
            // share an Id, the alpha fragments match this filter as well and are added again in
            // the beta slot.
            foreach (FragmentIon f in fragments.Where(f => f.Precursor.Id == xlp.BetaPeptide.Id)) {

                int scores = f.CountSites(xlp.CrossLinker);
                if (scores == betaSiteCount) {


                    if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd &&
                        loopLinkedSecondaryModifications != null) {

                        HashSet<string> seenTags = new HashSet<string>();
                        foreach (MassModification m1 in cleavedTags) {
                            foreach (MassModification m2 in loopLinkedSecondaryModifications) {
                                if (!seenTags.Contains(m1.Name) && !seenTags.Contains(m2.Name)) {
                                    xlFrags.Add(new CrossLinkFragment(xlp, null, f, m1, m2, 1, CrossLinkType.CleavedCrossLink, null));
                                    seenTags.Add(m2.Name);
                                }
                            }
                            seenTags.Add(m1.Name);
                        }
                        continue;
                    }
                    foreach (MassModification m in cleavedTags) {
                        xlFrags.Add(new CrossLinkFragment(xlp, null, f, m, null, 1, CrossLinkType.CleavedCrossLink, null));
                    }
                    continue;
                }

                if (scores > 0) {

                    // add first mass tags so we can localize scores
                    foreach (MassModification m in cleavedTags) {
                        xlFrags.Add(new CrossLinkFragment(xlp, null, f, m, null, 1, CrossLinkType.CleavedCrossLink, null));
                    }

                    if (xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd &&
                        loopLinkedSecondaryModifications != null) {

                        foreach (MassModification m in loopLinkedSecondaryModifications.Where(m => !cleavedTags.Contains(m))) {
                            xlFrags.Add(new CrossLinkFragment(xlp, null, f, null, m, 1, CrossLinkType.CleavedCrossLink, null));
                        }

                        if (scores > 1) {
                            HashSet<string> seenTags = new HashSet<string>();
                            foreach (MassModification m1 in cleavedTags) {
                                foreach (MassModification m2 in loopLinkedSecondaryModifications) {
                                    if (!seenTags.Contains(m1.Name) && !seenTags.Contains(m2.Name)) {
                                        xlFrags.Add(new CrossLinkFragment(xlp, null, f, m1, m2, 1, CrossLinkType.CleavedCrossLink, null));
                                        seenTags.Add(m2.Name);
                                    }
                                }
                                seenTags.Add(m1.Name);
                            }
                        }
                    }
                }
            }

            // ToList returns a copy of the widened list.
            return xlFrags.AddChargedFragments(xlp).ToList();

        }



        /// <summary>
        /// Gathers free fragments first, then outer pairs and inner pairs as the flags allow, all
        /// using the MS2 fragmentation methods of the run's source. includeCleavedLinkIons is
        /// passed as both includeLC and includePLC, and inner pairs always come from the overload
        /// without neutral losses.
        /// </summary>
        public static List<CrossLinkFragment> GenerateFragments(this RunResult rr, 
            bool includeOuterFragments = true, 
            bool includeCleavedLinkIons= true, 
            bool includeInnerIons = true,
            bool includeFreeInternalIons = true,
            bool includeOuterInternalIons = true,
            bool includeNH3Loss = false,
            bool includeH2OLoss = false) {

            // ToList copies the returned list, so the AddRange calls below extend a list owned by
            // this method.
            List<CrossLinkFragment> xLinkFragments = rr.LinkedPeptide.GetFreeFragments(rr.Run.Source.MS2FragmentationMethods,
                includeFreeInternalIons, includeH2OLoss, 
                includeNH3Loss, includeCleavedLinkIons, includeCleavedLinkIons).ToList();

            if (includeOuterFragments) {
                xLinkFragments.AddRange(rr.LinkedPeptide.GetOuterCrossLinkedFragments(rr.Run.Source.MS2FragmentationMethods,
                    includeOuterInternalIons, includeH2OLoss, includeNH3Loss));
            }
            if (includeInnerIons) {
                xLinkFragments.AddRange(rr.LinkedPeptide.GetInnerCrossLinkedFragments(rr.Run.Source.MS2FragmentationMethods));
            }

            return xLinkFragments;
        }
    }
}
