/*
 * Builds theoretical fragment lists for a CrossLinkPeptide: single-peptide (linear) fragments,
 * alpha–beta cross-linked pairs, fragments carrying cleaved linker tags, and dead-end variants,
 * each wrapped as a CrossLinkFragment with a charge and a CrossLinkType. The two GenerateFragments
 * entry points start from GetLinearFragments and add GetOuterCrossLinkedFragments only when the
 * linker is not cleavable; the RunResult form also derives dead-end copies for
 * CrossLinkedPlusDeadEnd peptides. Raw ion lists come from PeptideUtility.GenerateFragmentIons,
 * and InternallyFragment adds internal ions when more than one fragmentation event is requested.
 * Whether a peptide or fragment can carry the linker is decided by the GetLinkSites, CountSites
 * and AnySites families, which test residues against the linker's binding-site characters and its
 * terminal flags. All members are static and share no state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SelvaTor.Core.Extensions;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using System.Linq;

namespace CrossLink.Core.Utility
{
    /// <summary>
    /// Holds no fields and every member is static, so calls need no setup and no particular order.
    /// </summary>
    public static class ExperimentalCrossLinkUtility
    {
        /// <summary>
        /// Yields internal fragment ions of p for every distinct internal ion type that
        /// PeptideUtility reports for the given fragmentation methods, passing 2 and
        /// Sequence.Length - 1 as the range bounds to GenerateFragmentIons (for a 10-residue
        /// peptide, 2 and 9). As an iterator it does no work until enumerated, and it runs its body
        /// again on each new enumeration.
        /// </summary>
        public static IEnumerable<FragmentIon> InternallyFragment(Peptide p, IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            //Get internal fragments (PTMAP)
            var seenTypes = new HashSet<IonType>();

            foreach (var type in PeptideUtility.GetInternalFragmentIonTypes(fragmentationMethods))
            {
                // Several fragmentation methods can report the same internal ion type; the set
                // makes each type produce its ions only once, so a type's ions are not yielded
                // twice.
                if (!seenTypes.Contains(type))
                {
                    seenTypes.Add(type);
                    foreach (var i in PeptideUtility.GenerateFragmentIons(p, type, 2, p.Sequence.Length - 1))
                    {
                        yield return i;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs each alpha-peptide fragment with compatible beta-peptide fragments into
        /// CrossLinked fragments carrying xlp.MassModification, one per charge from 1 to
        /// xlp.Charge. Only a CrossLinked peptide yields anything: Free, DeadEnd and
        /// CleavedCrossLink stop at once, and every other type is skipped by the type test inside
        /// the charge loop. Which beta fragments may pair depends on numFragEvents and on whether
        /// each side is a parent, an internal or another ion.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetOuterCrossLinkedFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, int numFragEvents, bool h2oLoss, bool nh3Loss)
        {
            // Free, dead end and cleaved peptides have no outer cross-linked fragments.
            if (xlp.Type == CrossLinkType.Free || xlp.Type == CrossLinkType.DeadEnd || xlp.Type == CrossLinkType.CleavedCrossLink)
            {
                yield break;
            }

            // Alpha fragments stay lazy and are walked once by the loop below; internal ions join
            // only when more than one fragmentation event is allowed, so numFragEvents of 0 or 1
            // adds none.
            var alphaFragments = PeptideUtility.GenerateFragmentIons(xlp.AlphaPeptide, fragmentationMethods, h2oLoss, nh3Loss).Concat(numFragEvents <= 1 ? new FragmentIon[] { } : InternallyFragment(xlp.AlphaPeptide, fragmentationMethods));

            // Materialized into a list because it is filtered again for every alpha fragment and
            // every charge. With no beta peptide it stays empty and no pair is yielded.
            var betaFragments = new List<FragmentIon>();
            if (xlp.BetaPeptide != null)
            {
                betaFragments.AddRange(PeptideUtility.GenerateFragmentIons(xlp.BetaPeptide, fragmentationMethods, h2oLoss, nh3Loss));
                if (numFragEvents > 1)
                {
                    betaFragments.AddRange(InternallyFragment(xlp.BetaPeptide, fragmentationMethods));
                }
            }

            // Because alphaFragments is lazy, ion generation actually runs here as the loop
            // advances.
            foreach (var fragment in alphaFragments)
            {
                // For a heterobifunctional linker the alpha sites use the first binding set and the
                // beta sites the second; otherwise only the first set is used, and the beta sites
                // are the same list.
                var alphaSites = xlp.CrossLinker.HeteroBiFunctional ? GetAlphaLinkSites(fragment, xlp.CrossLinker) : GetLinkSites(fragment, xlp.CrossLinker);
                // Without a heterobifunctional linker this is the same list object as alphaSites,
                // not a copy.
                var betaSites = xlp.CrossLinker.HeteroBiFunctional ? GetBetaLinkSites(fragment, xlp.CrossLinker) : alphaSites;
                // An alpha fragment that keeps no link site cannot hold the linker, so it is
                // dropped before any beta fragment is examined.
                if (!(xlp.CrossLinker.HeteroBiFunctional ? alphaSites.Union(betaSites) : alphaSites).Any())
                {
                    // No alpha fragment sites; no need to look at the beta peptide fragments.
                    continue;
                }

                // The candidate filter below does not depend on the charge, so the same set of
                // pairs is yielded once for each charge.
                for (var charge = 1; charge <= xlp.Charge; charge++)
                {
                    // SelfLinked and CrossLinkedPlusDeadEnd pass the guard at the top of the
                    // method but are skipped here, so they yield nothing.
                    if (xlp.Type != CrossLinkType.CrossLinked)
                    {
                        continue;
                    }

                    // Pick the beta fragments that can pair with this alpha fragment for the number of fragmentation events.
                    IEnumerable<FragmentIon> candidates;
                    // One event breaks only one peptide: a parent alpha fragment pairs with
                    // fragmented beta ions, and a fragmented alpha ion pairs only with the intact
                    // beta parent.
                    if (numFragEvents == 1)
                    {
                        candidates = fragment.IsParentIon ? betaFragments.Where(f => !f.IsParentIon) : betaFragments.Where(f => f.IsParentIon);
                    }
                    else if (numFragEvents == 2)
                    {
                        // With two events an internal alpha ion has used both breaks, so its
                        // partner must be the beta parent; a parent alpha pairs with any
                        // non-parent beta ion, internal ones included; any other alpha ion pairs
                        // with any non-internal beta ion, the parent included.
                        if (fragment.IsInternalIon)
                        {
                            candidates = betaFragments.Where(f => f.IsParentIon);
                        }
                        else if (fragment.IsParentIon)
                        {
                            candidates = betaFragments.Where(f => !f.IsParentIon);
                        }
                        else
                        {
                            candidates = betaFragments.Where(f => !f.IsInternalIon);
                        }
                    }
                    else if (numFragEvents == 3)
                    {
                        // With three events an internal alpha ion may pair with a beta parent or
                        // terminal ion but not an internal one; a parent alpha still needs a
                        // fragmented partner; any other alpha ion pairs with every beta fragment.
                        if (fragment.IsInternalIon)
                        {
                            candidates = betaFragments.Where(f => !f.IsInternalIon);
                        }
                        else if (fragment.IsParentIon)
                        {
                            candidates = betaFragments.Where(f => !f.IsParentIon);
                        }
                        else
                        {
                            candidates = betaFragments;
                        }
                    }
                    else if (fragment.IsParentIon)
                    {
                        // For any other count, 0 and values above 3 included, only a parent–parent
                        // pair is excluded and every non-parent alpha ion takes all beta
                        // fragments.
                        candidates = betaFragments.Where(f => !f.IsParentIon);
                    }
                    else
                    {
                        candidates = betaFragments;
                    }

                    foreach (var fragment2 in candidates)
                    {
                        // Link sites of the beta fragment under the same rules as for the alpha
                        // fragment: the first binding set for a heterobifunctional linker,
                        // otherwise whatever set GetLinkSites(FragmentIon, CrossLinker) picks.
                        var fragment2AlphaSites = xlp.CrossLinker.HeteroBiFunctional ? GetAlphaLinkSites(fragment2, xlp.CrossLinker) : GetLinkSites(fragment2, xlp.CrossLinker);
                        var fragment2BetaSites = xlp.CrossLinker.HeteroBiFunctional ? GetBetaLinkSites(fragment2, xlp.CrossLinker) : alphaSites;
                        // A heterobifunctional pair needs complementary ends: the beta fragment
                        // has a first-set site and the alpha fragment a second-set site, or the
                        // reverse. For example, an alpha fragment with only first-set sites and a
                        // beta fragment with only second-set sites passes here.
                        if (xlp.CrossLinker.HeteroBiFunctional && !(fragment2AlphaSites.Any() && betaSites.Any() ||
                                                                    fragment2BetaSites.Any() && alphaSites.Any()))
                        {
                            continue;
                        }
                        // Every pair also needs the beta fragment to keep at least one site from
                        // its own alpha list, which is the first binding set for a
                        // heterobifunctional linker.
                        if (!fragment2AlphaSites.Any())
                        {
                            continue;
                        }
                        // Pairs carry only the primary modification; the secondary slot is left
                        // null.
                        yield return new CrossLinkFragment(xlp, fragment, fragment2, xlp.MassModification, null, charge, CrossLinkType.CrossLinked);
                    }
                }
            }
        }

        /// <summary>
        /// Convenience overload with both neutral-loss flags off.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetInnerCrossLinkedFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            return GetInnerCrossLinkedFragments(xlp, fragmentationMethods, false, false);
        }

        /// <summary>
        /// Yields pairs only for a CrossLinked peptide by delegating to
        /// GetCrossLinkedTypeInternalFragments; Free and all other types yield nothing.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetInnerCrossLinkedFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, bool h2oLoss, bool nh3Loss)
        {
            if (xlp.Type == CrossLinkType.Free)
            {
                yield break;
            }
            else if (xlp.Type == CrossLinkType.CrossLinked)
            {
                foreach (var frag in GetCrossLinkedTypeInternalFragments(xlp, fragmentationMethods))
                {
                    yield return frag;
                }
            }

        }

        /// <summary>
        /// Pairs every non-parent alpha fragment holding a first-set binding residue with every
        /// non-parent beta fragment holding a second-set binding residue, provided
        /// FragmentsCanCoexistInSameSpectrum accepts the pair, and yields each pair once per charge
        /// from 1 to xlp.Charge with both mass modifications and the peptide's own type. Backward
        /// ions get a stricter residue test that drops the terminal residues the linker may not
        /// bind.
        /// </summary>
        private static IEnumerable<CrossLinkFragment> GetCrossLinkedTypeInternalFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods)
        {
            // The type guard is repeated here so the method yields nothing for any other type even
            // when called directly.
            if (xlp.Type != CrossLinkType.CrossLinked)
            {
                yield break;
            }

            var charges = new List<int>();
            for (var i = 1; i <= xlp.Charge; i++) { charges.Add(i); }

            // Both lists are generated without neutral losses or internal ions; peptide2Fragments
            // is enumerated again for each alpha fragment that qualifies.
            var peptide1Fragments = PeptideUtility.GenerateFragmentIons(xlp.AlphaPeptide, fragmentationMethods);
            var peptide2Fragments = PeptideUtility.GenerateFragmentIons(xlp.BetaPeptide, fragmentationMethods);


            foreach (var fragment1 in peptide1Fragments)
            {
                // First guess: any residue of the fragment that appears in the first binding-site
                // string. BindingSites1 is a string, so Contains tests single characters.
                var xlnAlpha = fragment1.Sequence.Where(c => xlp.CrossLinker.BindingSites1.Contains(c)).Any();
                // Check that the internal ion can hold the cross-linker based on the CanBeLinkedToPeptideNTerminalResidue property.
                if (PeptideUtility.IsBackwardIon(fragment1))
                {
                    // before is 1 when the peptide N-terminal residue may not be linked, trimming
                    // the first character; after starts as the end position, one short of the
                    // length when the C-terminal residue may not be linked. A null flag compares
                    // unequal to true, so it acts as false.
                    var before = xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue == true ? 0 : 1;
                    var after = xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue == true ? fragment1.Sequence.Length : fragment1.Sequence.Length - 1;
                    // Turns the end position into a substring length. Example: length 5,
                    // N-terminal not allowed, C-terminal allowed gives before 1 and after 5 - 1 =
                    // 4, so Substring(1, 4) tests residues 1 to 4. With both flags off the same
                    // ion gives Substring(1, 3).
                    after = after - before;
                    // A length of zero or less, such as a one-residue ion with both flags off
                    // (before 1, after 0 - 1 = -1), means no residue can hold the linker;
                    // Substring is then not called, so no ArgumentOutOfRangeException arises.
                    if (after > 0)
                    {
                        xlnAlpha = fragment1.Sequence.Substring(before, after).Where(c => xlp.CrossLinker.BindingSites1.Contains(c)).Any();
                    }
                    else
                    {
                        xlnAlpha = false;
                    }
                }


                // Only alpha fragments that can hold the linker are paired; for any other the beta
                // list is not walked.
                if (xlnAlpha)
                {
                    foreach (var fragment2 in peptide2Fragments)
                    {
                        //Make sure the fragments can co-exist in the same spectrum.
                        if (fragment1.Type != IonType.Parent && fragment2.Type != IonType.Parent && FragmentsCanCoexistInSameSpectrum(fragment1, fragment2))
                        {
                            // Same residue test as for the alpha fragment, but against the second
                            // binding-site string.
                            var xlnBeta = fragment2.Sequence.Where(c => xlp.CrossLinker.BindingSites2.Contains(c)).Any();
                            // Check that the internal ion can hold the cross-linker based on the CanBeLinkedToPeptideNTerminalResidue property.
                            if (PeptideUtility.IsBackwardIon(fragment2))
                            {
                                // Same trimming of linker-forbidden terminal residues as for the
                                // alpha ion; the same worked numbers apply.
                                var before = xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue == true ? 0 : 1;
                                var after = xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue == true ? fragment2.Sequence.Length : fragment2.Sequence.Length - 1;
                                after = after - before;
                                if (after > 0)
                                {
                                    xlnBeta = fragment2.Sequence.Substring(before, after).Where(c => xlp.CrossLinker.BindingSites2.Contains(c)).Any();
                                }
                                else
                                {
                                    xlnBeta = false;
                                }
                            }
                            if (xlnBeta)
                            {
                                // Charges run from 1 to xlp.Charge inclusive; a precursor charge
                                // of 0 or less yields nothing for the pair.
                                for (var charge = 1; charge <= xlp.Charge; ++charge)
                                {
                                    yield return new CrossLinkFragment(xlp, fragment1, fragment2, xlp.MassModification, xlp.SecondaryMassModification, charge, xlp.Type);
                                }

                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns an eagerly built list of single-peptide fragments: every alpha fragment as Free,
        /// tagged copies of them for some types, beta fragments as Free for cross-linked types,
        /// and, when the linker leaves cleaved tags, CleavedCrossLink fragments derived from a
        /// chosen subset of the Free ones. Each fragment appears at charges from 1 up to a cap, and
        /// only where its sequence is at least as long as the charge.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetLinearFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, int numFragEvents, bool h2oLoss, bool nh3Loss, bool includeLC = true, bool includePLC = true)
        {
            //if type is xl or deadend plus xl, charge is halved because we cleave the peptides apart.
            var newCharge = xlp.Charge;

            var linearFragments = new List<CrossLinkFragment>();

            if (xlp.Type == CrossLinkType.CrossLinked || xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                // The charge is halved and rounded up: precursor charge 3 gives Math.Ceiling(1.5)
                // = 2, charge 4 gives 2, charge 1 gives 1. Dividing by 2.0 keeps the division in
                // floating point; integer division would round 3 down to 1.
                newCharge = (int)Math.Ceiling(xlp.Charge / 2.0);
            }

            var frags1 = PeptideUtility.GenerateFragmentIons(xlp.AlphaPeptide, fragmentationMethods, h2oLoss, nh3Loss).ToList();
            // Internal ions join only when more than one fragmentation event is allowed.
            if (numFragEvents > 1)
            {
                frags1.AddRange(InternallyFragment(xlp.AlphaPeptide, fragmentationMethods));
            }

            foreach (var f in frags1)
            {
                // newCharge caps the charge; with the length test below a one-residue fragment
                // appears only at charge 1 and a two-residue one at charges 1 and 2.
                for (var j = 1; j <= newCharge; j++)
                {
                //Check that the fragments is longer than the charge state.
                    if (f.Sequence.Length >= j)
                    {
                        // Add the normal linear peptide.
                        linearFragments.Add(new CrossLinkFragment(xlp, f, null, null, null, j, CrossLinkType.Free));
                        // Add the cleaved linear to each tag fragment.
                        if (xlp.Type == CrossLinkType.CleavedCrossLink ||
                            (xlp.Type == CrossLinkType.DeadEnd && !xlp.CrossLinker.IsCleavable) ||
                            (xlp.Type == CrossLinkType.SelfLinked && CanSelfLink(f, xlp.CrossLinker)))
                        {
                            // The tagged copy keeps the same charge and takes the peptide's own
                            // type. A SelfLinked fragment qualifies only when CanSelfLink finds
                            // more than one link site in it, and a DeadEnd only with a
                            // non-cleavable linker.
                            linearFragments.Add(new CrossLinkFragment(xlp, f, null, xlp.MassModification, null, j, xlp.Type));
                        }
                    }
                }
            }
            // Beta fragments are added only as untagged Free entries on the beta side, with alpha
            // left null, under the same charge cap and length rule.
            if (xlp.Type == CrossLinkType.CrossLinked || xlp.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                var frags = PeptideUtility.GenerateFragmentIons(xlp.BetaPeptide, fragmentationMethods, h2oLoss, nh3Loss).ToList();
                if (numFragEvents > 1)
                {
                    frags.AddRange(InternallyFragment(xlp.BetaPeptide, fragmentationMethods));
                }
                foreach (var f in frags)
                {
                    for (var j = 1; j <= newCharge; j++)
                    {
                        if (f.Sequence.Length >= j)
                        {
                            linearFragments.Add(new CrossLinkFragment(xlp, null, f, (MassModification)null, null, j, CrossLinkType.Free));
                        }
                    }
                }
            }

            // && binds tighter than ||, so this reads: a CrossLinked peptide whose linker has any
            // cleaved tags, or a DeadEnd or SelfLinked peptide with a cleavable linker.
            // CrossLinkedPlusDeadEnd and CleavedCrossLink never take this branch.
            if (xlp.Type == CrossLinkType.CrossLinked && xlp.CrossLinker.GetAllCleavedTagsMassModifications().Any() ||
                ((xlp.Type == CrossLinkType.DeadEnd || xlp.Type == CrossLinkType.SelfLinked ) && xlp.CrossLinker.IsCleavable))
            {
                // The chosen base entries are copied into their own list because new entries are
                // appended to linearFragments while these are walked; enumerating a lazy Where
                // over linearFragments during that would throw InvalidOperationException.
                var linearFragsToUse = new List<CrossLinkFragment>();
                // The base set depends on the number of fragmentation events; every choice starts
                // from Free entries, so tagged copies made above are never tagged again.
                if (numFragEvents == 1)
                {
                    // For ETD fragments precursor and parent ions are the most important and internal ions are possible.  
                    // If the parent ion is detected then it could still be cross-linked.
                    // neither c nor z - 1 ions will work.
                    if (xlp.CrossLinker.IsCleavable)
                    {
                        // Each Free entry made above has exactly one side set, so this keeps the
                        // entries whose single fragment is not an internal ion.
                        linearFragsToUse.AddRange(linearFragments.Where(f => f.Type == CrossLinkType.Free &&
                                                                             ((f.AlphaFragment != null && !f.AlphaFragment.IsInternalIon) ||
                                                                              (f.BetaFragment != null && !f.BetaFragment.IsInternalIon))));
                    }
                    else
                    {
                        // A non-cleavable linker keeps only entries whose fragment is an intact
                        // parent ion.
                        linearFragsToUse.AddRange(linearFragments.Where(f => f.Type == CrossLinkType.Free &&
                                                                             ((f.AlphaFragment?.IsParentIon ?? false) ||
                                                                              (f.BetaFragment?.IsParentIon ?? false))));
                    }
                }
                else if (numFragEvents == 2)
                {
                    // For HCD no cross-linked fragments can be detected, single cleaved, precursor, or parent ions are important                
                    linearFragsToUse.AddRange(linearFragments.Where(f => f.Type == CrossLinkType.Free &&
                                                                         ((f.AlphaFragment != null && !f.AlphaFragment.IsInternalIon) ||
                                                                          (f.BetaFragment != null && !f.BetaFragment.IsInternalIon))));
                }
                else 
                {
                    // For ETD/HCD all fragments can be detected, single cleaved, precursor, or parent ions are important                
                    linearFragsToUse.AddRange(linearFragments.Where(f => f.Type == CrossLinkType.Free));
                }


                // return cleaved fragments where parent ions only have one site at most.
                foreach (var s1t in xlp.CrossLinker.GetSite1CleavedTagsMassModifications() ?? new List<MassModification>())
                {
                    // Only entries with an alpha fragment receive first-site tags; beta entries
                    // are handled by the second-site loop.
                    foreach (var f in linearFragsToUse.Where(f => f.AlphaFragment != null))
                    {
                        // Only look for cross-linker modifications in the alpha peptide.
                        var frag = f.AlphaFragment;
                        // Same first-set residue test and backward-ion trimming as in
                        // GetCrossLinkedTypeInternalFragments.
                        var xlnAlpha = frag.Sequence.Where(c => xlp.CrossLinker.BindingSites1.Contains(c)).Any();
                        //Check that the internal ion can hold the cross-linker based on the CanBeLinkedToPeptideNTerminalResidue property.
                        if (ObriRia.Core.Utility.PeptideUtility.IsBackwardIon(f.AlphaFragment))
                        {
                            var before = xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue == true ? 0 : 1;
                            var after = xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue == true ? f.AlphaFragment.Sequence.Length : f.AlphaFragment.Sequence.Length - 1;
                            after = after - before;
                            if (after > 0)
                            {
                                xlnAlpha = f.AlphaFragment.Sequence.Substring(before, after).Where(c => xlp.CrossLinker.BindingSites1.Contains(c)).Any();
                            }
                            else
                            {
                                xlnAlpha = false;
                            }
                        }
                        if (xlnAlpha)
                        {
                            // Adds one CleavedCrossLink entry per first-site tag at the base
                            // entry's charge. The site-specific modifications below are added
                            // inside the same tag loop, so they repeat per tag: two tags and one
                            // matching dictionary entry with three modifications give 2 + 2 × 3 =
                            // 8 new entries for one alpha fragment.
                            linearFragments.Add(new CrossLinkFragment(xlp, f.AlphaFragment, null, s1t, null, f.Charge, CrossLinkType.CleavedCrossLink));
                            // A null dictionary is replaced by an empty one, so then no
                            // site-specific entries are added.
                            foreach (var m in xlp.CrossLinker.SiteSpecificFragmentModifications1 ?? new Dictionary<string, List<MassModification>>())
                            {
                                // The dictionary key is a string of residue characters; an entry
                                // applies when the fragment has at least one link site among those
                                // residues under the linker's terminal rules.
                                if (CountSites(f.AlphaFragment, xlp.CrossLinker, m.Key) > 0)
                                {
                                    foreach (var v in m.Value)
                                    {
                                        linearFragments.Add(new CrossLinkFragment(xlp, f.AlphaFragment, null, v, null, f.Charge, CrossLinkType.CleavedCrossLink));
                                    }
                                }
                            }
                        }
                    }
                }
                // Mirror of the loop above for second-site tags, the second binding set and the
                // beta side. Only CrossLinked peptides have beta entries here, so for DeadEnd and
                // SelfLinked this adds nothing.
                foreach (var s2t in xlp.CrossLinker.GetSite2CleavedTagsMassModifications() ?? new List<MassModification>())
                {
                    foreach (var f in linearFragsToUse.Where(f => f.BetaFragment != null))
                    {
                        var frag = f.BetaFragment;

                        var xlnBeta = frag.Sequence.Where(c => xlp.CrossLinker.BindingSites2.Contains(c)).Any();
                        // Check that the backwards ion can hold the cross-linker based on the CanBeLinkedToPeptideNTerminalResidue property.
                        if (ObriRia.Core.Utility.PeptideUtility.IsBackwardIon(frag))
                        {
                            var before = xlp.CrossLinker.CanBeLinkedToPeptideNTerminalResidue == true ? 0 : 1;
                            var after = xlp.CrossLinker.CanBeLinkedToPeptideCTerminalResidue == true ? frag.Sequence.Length : frag.Sequence.Length - 1;
                            after = after - before;
                            if (after > 0)
                            {
                                xlnBeta = frag.Sequence.Substring(before, after).Where(c => xlp.CrossLinker.BindingSites2.Contains(c)).Any();
                            }
                            else
                            {
                                xlnBeta = false;
                            }
                        }
                        if (xlnBeta)
                        {
                            linearFragments.Add(new CrossLinkFragment(xlp, null, frag, s2t, null, f.Charge, CrossLinkType.CleavedCrossLink));
                            foreach (var m in xlp.CrossLinker.SiteSpecificFragmentModifications2 ?? new Dictionary<string, List<MassModification>>())
                            {
                                if (CountSites(f.BetaFragment, xlp.CrossLinker, m.Key) > 0)
                                {
                                    foreach (var v in m.Value)
                                    {
                                        linearFragments.Add(new CrossLinkFragment(xlp, null, frag, v, null, f.Charge, CrossLinkType.CleavedCrossLink));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Entries come back in the order they were added: alpha Free and tagged entries, beta
            // Free entries, then cleaved-tag entries.
            return linearFragments;
        }


        /// <summary>
        /// Returns true when fragment1 is internal. Otherwise it returns false when exactly one of
        /// the two ions belongs to the group C, CIonMinusOne, ZDotIon, ZDotIonMinusOne, Z,
        /// ZIonMinusOne, and true when both or neither do. Examples: C with Z gives true, C with an
        /// ion outside the group gives false, two ions outside the group give true. Only fragment1
        /// is tested for being internal, so the argument order matters.
        /// </summary>
        public static bool FragmentsCanCoexistInSameSpectrum(FragmentIon fragment1, FragmentIon fragment2)
        {
            if (fragment1.IsInternalIon)
            {
                return true;
            }
            if ((fragment1.Type == IonType.C || fragment1.Type == IonType.CIonMinusOne || fragment1.Type == IonType.ZDotIon ||
                 fragment1.Type == IonType.ZDotIonMinusOne || fragment1.Type == IonType.Z || fragment1.Type == IonType.ZIonMinusOne) &&
                (fragment2.Type != IonType.C && fragment2.Type != IonType.CIonMinusOne && fragment2.Type != IonType.ZDotIon &&
                 fragment2.Type != IonType.ZDotIonMinusOne && fragment2.Type != IonType.Z && fragment2.Type != IonType.ZIonMinusOne) ||
                (fragment2.Type == IonType.C || fragment2.Type == IonType.CIonMinusOne || fragment2.Type == IonType.ZDotIon ||
                 fragment2.Type == IonType.ZDotIonMinusOne || fragment2.Type == IonType.Z || fragment2.Type == IonType.ZIonMinusOne) &&
                (fragment1.Type != IonType.C && fragment1.Type != IonType.CIonMinusOne && fragment1.Type != IonType.ZDotIon &&
                 fragment1.Type != IonType.ZDotIonMinusOne && fragment1.Type != IonType.Z && fragment1.Type != IonType.ZIonMinusOne))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Link sites of a fragment for the first binding set. The four terminal flags are read
        /// with .Value, which throws InvalidOperationException when any of them is null, whereas
        /// the CountSites overloads treat null as false.
        /// </summary>
        public static List<int> GetAlphaLinkSites(FragmentIon f, CrossLinker crossLinker)
        {
            return GetLinkSites(
                f,
                crossLinker.BindingSites1.ToCharArray(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.Value,
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.Value,
                crossLinker.CanBeLinkedToProteinNTerminal.Value,
                crossLinker.CanBeLinkedToProteinCTerminal.Value
                );
        }

        /// <summary>
        /// Same as the fragment form of GetAlphaLinkSites but for the second binding set, with the
        /// same null-flag rule.
        /// </summary>
        public static List<int> GetBetaLinkSites(FragmentIon f, CrossLinker crossLinker)
        {
            return GetLinkSites(
                f,
                crossLinker.BindingSites2.ToCharArray(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.Value,
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.Value,
                crossLinker.CanBeLinkedToProteinNTerminal.Value,
                crossLinker.CanBeLinkedToProteinCTerminal.Value
                );
        }

        /// <summary>
        /// Peptide form of the first-set lookup; indices are positions in the peptide sequence, and
        /// the same null-flag rule applies.
        /// </summary>
        public static List<int> GetAlphaLinkSites(Peptide p, CrossLinker crossLinker)
        {
            return GetLinkSites(
                p,
                crossLinker.BindingSites1.ToCharArray(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.Value,
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.Value,
                crossLinker.CanBeLinkedToProteinNTerminal.Value,
                crossLinker.CanBeLinkedToProteinCTerminal.Value
                );
        }

        /// <summary>
        /// Peptide form of the second-set lookup, with the same null-flag rule.
        /// </summary>
        public static List<int> GetBetaLinkSites(Peptide p, CrossLinker crossLinker)
        {
            return GetLinkSites(
                p,
                crossLinker.BindingSites2.ToCharArray(),
                crossLinker.CanBeLinkedToPeptideNTerminalResidue.Value,
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.Value,
                crossLinker.CanBeLinkedToProteinNTerminal.Value,
                crossLinker.CanBeLinkedToProteinCTerminal.Value
                );
        }


        /// <summary>
        /// True when the peptide has at least two residues and at least two link sites for the
        /// union of both binding sets. A null peptide throws ArgumentException; the linker is not
        /// checked here, so a null linker fails inside CountSites instead.
        /// </summary>
        public static bool CanSelfLink(Peptide p, CrossLinker crossLinker)
        {
            if (p == null)
            {
                throw new ArgumentException("Peptide object is null.", "p");
            }
            if (p.Sequence.Length < 2 || CountSites(p, crossLinker) < 2)
            {
                return false;
            }
            return CountSites(p, crossLinker) > 1;
        }


        /// <summary>
        /// Fragment form: true when the fragment keeps more than one link site under
        /// GetLinkSites(FragmentIon, CrossLinker), which uses only the first binding set unless the
        /// linker is heterobifunctional. There is no separate length check, since one residue can
        /// give at most one site.
        /// </summary>
        public static bool CanSelfLink(FragmentIon ion, CrossLinker crossLinker)
        {
            if (ion == null)
            {
                throw new ArgumentException("FragmentIon object is null.", "ion");
            }
            if (crossLinker == null)
            {
                throw new ArgumentException("CrossLinker object is null.", "crossLinker");
            }
            return CountSites(ion, crossLinker) > 1;
        }

        private static bool CanSelfLink(string aminoAcidSequence, CrossLinker crossLinker, Int32 beginningOffset, Int32 endOffset)
        {
            ErrorCheckCanSelfLink(aminoAcidSequence, crossLinker, beginningOffset, endOffset);

            var position1 = -1;
            var position2 = -1;
            for (var index = beginningOffset; index < aminoAcidSequence.Length - endOffset; index++)
            {
                var aminoAcid = aminoAcidSequence[index];
                // If the index position is unset and the crossLinker first can link to this amino acide then update the index.
                if (position1 < 0 && crossLinker.BindingSites1.Contains(aminoAcid))
                {
                    position1 = index;
                }
                // If the second index position is unset and the crossLinking second can link to this amino acide
                // and the index position is not equal to the first index position then update the index.
                if (position2 < 0 && index != position1 && crossLinker.BindingSites2.Contains(aminoAcid))
                {
                    position2 = index;
                }
            }

            return position1 >= 0 && position2 > position1;
        }




        /// <summary>
        /// Returns true as soon as one position can hold the linker. A binding residue qualifies
        /// unless it is first and the peptide N-terminal residue is excluded, or last and the
        /// C-terminal residue is excluded; a non-binding residue qualifies only as the first with
        /// protein N-terminal linking allowed and present, or the last with protein C-terminal
        /// linking allowed and present. An empty sequence returns false.
        /// </summary>
        public static bool AnySites(char[] sequence, bool containsProteinNTerm, bool containsPeptideNTerm,
            bool containsProteinCTerm, bool containsPeptideCTerm, char[] sites,
            bool canLinkToPeptideNTerminalResidue, bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal,
            bool tryHardwareAccel = true)
        {

            var peptideSequenceMax = sequence.Length - 1;

            for (var index = 0; index < sequence.Length; index++)
            {
                if (!sites.Contains(sequence[index]))
                {
                    // & on bools evaluates every operand but gives the same result as &&.
                    if (index == 0 & canLinkToProteinNTerminal & containsProteinNTerm)
                    {
                        return true;
                    }
                    if (index == peptideSequenceMax & canLinkToProteinCTerminal & containsProteinCTerm)
                    {
                        return true;
                    }
                }
                else if (index == 0 ? canLinkToPeptideNTerminalResidue : true)
                {
                    // In a one-residue sequence index 0 is also the last index, so both
                    // terminal-residue flags must allow it.
                    if (index == peptideSequenceMax ? canLinkToPeptideCTerminalResidue : true)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Total sites over both sides of a cross-link fragment; a null side counts 0, so an
        /// alpha-only entry counts its alpha sites alone.
        /// </summary>
        public static int CountSites(CrossLinkFragment f, CrossLinker xl)
        {
            var alphaCount = (f.AlphaFragment != null ? CountSites(f.AlphaFragment, xl) : 0);
            var betaCount = (f.BetaFragment != null ? CountSites(f.BetaFragment, xl) : 0);
            return alphaCount + betaCount;
        }

        /// <summary>
        /// Counts sites for the union of both binding strings; Union yields distinct characters, so
        /// "KS" and "K" give K and S. Null terminal flags count as false. GetLinkSites(FragmentIon,
        /// CrossLinker) uses only the first set for a non-heterobifunctional linker, so the two can
        /// give different results.
        /// </summary>
        public static int CountSites(FragmentIon f, CrossLinker xl)
        {
            return CountSites(f, xl.BindingSites1.Union(xl.BindingSites2).ToArray(), xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Counts sites for an explicit residue string, such as a key of the site-specific
        /// modification dictionaries.
        /// </summary>
        public static int CountSites(FragmentIon f, CrossLinker xl, string sites)
        {
            return CountSites(f, sites.ToCharArray(), xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Counting goes through GetLinkSites, so the fragment-terminal rules there apply to the
        /// count.
        /// </summary>
        public static int CountSites(FragmentIon f, char[] sites, bool canLinkToPeptideNTerminalResidue,
            bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal)
        {
            return GetLinkSites(f, sites, canLinkToPeptideNTerminalResidue, canLinkToPeptideCTerminalResidue, canLinkToProteinNTerminal, canLinkToProteinCTerminal).Count;
        }

        /// <summary>
        /// Peptide count with an explicit character set; null terminal flags count as false.
        /// </summary>
        public static int CountSites(Peptide p, CrossLinker xl, char[] sites)
        {
            return CountSites(p, sites, xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Same as the char-array overload, taking the residues as a string.
        /// </summary>
        public static int CountSites(Peptide p, CrossLinker xl, string sites)
        {
            return CountSites(p, sites.ToCharArray(), xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Peptide count for the union of both binding sets whatever the heterobifunctional
        /// setting; used by CanSelfLink and for the whole-peptide totals in
        /// GetCleavedLinkerFragments.
        /// </summary>
        public static int CountSites(Peptide p, CrossLinker xl)
        {
            return CountSites(p, xl.BindingSites1.Union(xl.BindingSites2).ToArray(), xl.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                xl.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), xl.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), xl.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }


        /// <summary>
        /// Same per-position rules and early return as the other AnySites overload, taking only
        /// protein-terminal presence flags.
        /// </summary>
        public static bool AnySites(char[] sequence, bool containsProteinNTerm, bool containsProteinCTerm, char[] sites,
            bool canLinkToPeptideNTerminalResidue, bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal)
        {

            var peptideSequenceMax = sequence.Length - 1;

            for (var index = 0; index < sequence.Length; index++)
            {
                if (!sites.Contains(sequence[index]))
                {
                    if (index == 0 & canLinkToProteinNTerminal & containsProteinNTerm)
                    {
                        return true;
                    }
                    if (index == peptideSequenceMax & canLinkToProteinCTerminal & containsProteinCTerm)
                    {
                        return true;
                    }
                }
                else if (index == 0 ? canLinkToPeptideNTerminalResidue : true)
                {
                    if (index == peptideSequenceMax ? canLinkToPeptideCTerminalResidue : true)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counting form of AnySites over a raw character array. A non-binding residue counts at
        /// most once: in a one-residue sequence matching both protein terminals the else-if counts
        /// it a single time.
        /// </summary>
        public static int CountSites(char[] sequence, bool containsProteinNTerm, bool containsPeptideNTerm,
            bool containsProteinCTerm, bool containsPeptideCTerm, char[] sites,
            bool canLinkToPeptideNTerminalResidue, bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal,
            bool tryHardwareAccel = true)
        {
            var peptideSequenceMax = sequence.Length - 1;
            var siteCount = 0;
            for (var index = 0; index < sequence.Length; index++)
            {
                if (!sites.Contains(sequence[index]))
                {
                    if (index == 0 & canLinkToProteinNTerminal & containsProteinNTerm)
                    {
                        siteCount++;
                    }
                    else if (index == peptideSequenceMax & canLinkToProteinCTerminal & containsProteinCTerm)
                    {
                        siteCount++;
                    }
                }
                else if (index == 0 ? canLinkToPeptideNTerminalResidue : true)
                {
                    if (index == peptideSequenceMax ? canLinkToPeptideCTerminalResidue : true)
                    {
                        siteCount++;
                    }
                }
            }
            return siteCount;
        }

        /// <summary>
        /// Counts the positions GetLinkSites(Peptide, char[], ...) would return, taking
        /// protein-terminal presence from the peptide; for the same arguments the count equals that
        /// list's Count.
        /// </summary>
        public static int CountSites(Peptide p, char[] sites, bool canLinkToPeptideNTerminalResidue,
            bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal)
        {
            var peptideSequenceMax = p.Sequence.Length - 1;
            var siteCount = 0;
            for (var index = 0; index < p.Sequence.Length; index++)
            {
                if (!sites.Contains(p.Sequence[index]))
                {
                    if (index == 0 & canLinkToProteinNTerminal && p.ContainsProteinNTerminal)
                    {
                        siteCount++;
                    }
                    else if (index == peptideSequenceMax & canLinkToProteinCTerminal && p.ContainsProteinCTerminal)
                    {
                        siteCount++;
                    }
                }
                else if (index == 0 ? canLinkToPeptideNTerminalResidue : true)
                {
                    if (index == peptideSequenceMax ? canLinkToPeptideCTerminalResidue : true)
                    {
                        siteCount++;
                    }
                }
            }
            return siteCount;
        }

        /// <summary>
        /// Peptide link sites for an explicit residue string; null terminal flags count as false.
        /// </summary>
        public static List<int> GetLinkSites(Peptide p, CrossLinker crossLinker, string sites)
        {
            return GetLinkSites(p, sites.ToCharArray(), crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Peptide link sites for the union of both binding sets; null terminal flags count as
        /// false.
        /// </summary>
        public static List<int> GetLinkSites(Peptide p, CrossLinker crossLinker)
        {
            return GetLinkSites(p, crossLinker.BindingSites1.Union(crossLinker.BindingSites2).ToArray(), crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// For a heterobifunctional linker this uses the union of both binding sets; otherwise only
        /// the first set, so a residue found only in the second set is never a site here.
        /// </summary>
        public static List<int> GetLinkSites(FragmentIon f, CrossLinker crossLinker)
        {
            return GetLinkSites(f, crossLinker.HeteroBiFunctional ? crossLinker.BindingSites1.Union(crossLinker.BindingSites2).ToArray() : crossLinker.BindingSites1.ToCharArray(), crossLinker.CanBeLinkedToPeptideNTerminalResidue.GetValueOrDefault(),
                crossLinker.CanBeLinkedToPeptideCTerminalResidue.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinNTerminal.GetValueOrDefault(), crossLinker.CanBeLinkedToProteinCTerminal.GetValueOrDefault());
        }

        /// <summary>
        /// Returns indices into the fragment's own sequence where the linker can bind. A fragment
        /// whose precursor is not a Peptide gives an empty list, and a parent ion is handled by the
        /// peptide form. For other ions the terminal rules apply only where a fragment end is also
        /// a peptide end: the first residue is the peptide N-terminal residue for a forward ion or
        /// an internal ion starting at position 1, and the last is the C-terminal residue for a
        /// backward ion or an internal ion ending at the peptide length.
        /// </summary>
        public static List<int> GetLinkSites(FragmentIon f, char[] sites, bool canLinkToPeptideNTerminalResidue,
            bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal)
        {
            var p = f.Precursor as Peptide;
            if (p == null)
            {
                return new List<int>();
            }
            if (f.IsParentIon)
            {
                return GetLinkSites(p, sites, canLinkToPeptideNTerminalResidue, canLinkToPeptideCTerminalResidue, canLinkToProteinNTerminal, canLinkToProteinCTerminal);
            }

            // These local flags record whether each fragment end coincides with a peptide end and,
            // for the protein flags, also with a protein terminus contained in the peptide;
            // AminoAcidStart and AminoAcidStop are compared with 1 and with the peptide length.
            var canLinkToProteinNTerminal2 = false;
            var canLinkToProteinCTerminal2 = false;
            var canLinkToPeptideNTerminalResidue2 = false;
            var canLinkToPeptideCTerminalResidue2 = false;
            if (p.ContainsProteinNTerminal)
            {
                if (f.IsForwardIon || (f.AminoAcidStart == 1 && f.IsInternalIon))
                {
                    canLinkToPeptideNTerminalResidue2 = true;
                    canLinkToProteinNTerminal2 = true;
                }
            }
            else if (f.IsForwardIon || (f.AminoAcidStart == 1 && f.IsInternalIon))
            {
                canLinkToPeptideNTerminalResidue2 = true;
            }

            if (p.ContainsProteinCTerminal)
            {
                if (f.IsBackwardIon || (f.AminoAcidStop == p.Sequence.Length && f.IsInternalIon))
                {
                    canLinkToPeptideCTerminalResidue2 = true;
                    canLinkToProteinCTerminal2 = true;
                }
            }
            else if (f.IsBackwardIon || (f.AminoAcidStop == p.Sequence.Length && f.IsInternalIon))
            {
                canLinkToPeptideCTerminalResidue2 = true;
            }

            // This is the last index of the fragment, not of the peptide, so the C-terminal checks
            // look at the fragment's own last residue.
            var seqMaxIndex = f.Sequence.Length - 1;
            var siteIndicies = new List<Int32>();
            for (var aminoAcidIndex = 0; aminoAcidIndex < f.Sequence.Length; aminoAcidIndex++)
            {
                // A non-binding residue counts only as a protein-terminal site, and only when the
                // linker allows it and that fragment end is the protein terminus.
                if (!sites.Contains(f.Sequence[aminoAcidIndex]))
                {
                    if (aminoAcidIndex == 0 & canLinkToProteinNTerminal & canLinkToProteinNTerminal2)
                    {
                        siteIndicies.Add(aminoAcidIndex);
                    }
                    else if (aminoAcidIndex == seqMaxIndex & canLinkToProteinCTerminal & canLinkToProteinCTerminal2)
                    {
                        siteIndicies.Add(aminoAcidIndex);
                    }
                }
                else
                {

                    // A binding residue at index 0 is dropped only when the linker excludes the
                    // peptide N-terminal residue and this fragment really starts there; a backward
                    // ion whose first residue lies inside the peptide keeps it.
                    if (!((aminoAcidIndex == 0 ? !canLinkToPeptideNTerminalResidue : false) & canLinkToPeptideNTerminalResidue2))
                    {
                        // Likewise the last residue is dropped when the linker excludes the
                        // C-terminal residue and the fragment ends at the peptide C-terminus;
                        // break is reached only at the last index, so it just skips that residue.
                        // Example: peptide PEPKTIDEK, sites K, C-terminal residue excluded:
                        // backward ion TIDEK gives no sites, forward ion PEPK gives [3].
                        if ((aminoAcidIndex == seqMaxIndex ? !canLinkToPeptideCTerminalResidue : false) & canLinkToPeptideCTerminalResidue2)
                        {
                            break;
                        }
                        siteIndicies.Add(aminoAcidIndex);
                    }
                }
            }
            return siteIndicies;
        }

        /// <summary>
        /// Peptide form returning indices into the peptide sequence. A binding residue at index 0
        /// needs the N-terminal-residue flag and at the last index the C-terminal-residue flag; a
        /// non-binding residue counts only at a protein terminus the peptide contains and the
        /// linker may bind. The break can occur only at the last index, so it merely skips that
        /// residue.
        /// </summary>
        public static List<int> GetLinkSites(Peptide p, char[] sites, bool canLinkToPeptideNTerminalResidue,
            bool canLinkToPeptideCTerminalResidue, bool canLinkToProteinNTerminal, bool canLinkToProteinCTerminal)
        {
            var peptideSequenceMax = p.Sequence.Length - 1;
            var siteIndicies = new List<Int32>();
            for (var index = 0; index < p.Sequence.Length; index++)
            {
                if (!sites.Contains(p.Sequence[index]))
                {
                    if (index == 0 & canLinkToProteinNTerminal && p.ContainsProteinNTerminal)
                    {
                        siteIndicies.Add(index);
                    }
                    else if (index == peptideSequenceMax & canLinkToProteinCTerminal && p.ContainsProteinCTerminal)
                    {
                        siteIndicies.Add(index);
                    }
                }
                else if (index == 0 ? canLinkToPeptideNTerminalResidue : true)
                {
                    if (index == peptideSequenceMax ? !canLinkToPeptideCTerminalResidue : false)
                    {
                        break;
                    }
                    siteIndicies.Add(index);
                }
            }
            return siteIndicies;
        }

        private static void ErrorCheckCanSelfLink(string aminoAcidSequence, CrossLinker crossLinker, Int32 beginningOffset, Int32 endOffset)
        {
            if (string.IsNullOrEmpty(aminoAcidSequence))
            {
                throw new ArgumentException("Amino acid sequence is null or empty.", "aminoAcidSequence");
            }
            if (crossLinker == null)
            {
                throw new ArgumentException("Cross-linker object is null.", "crossLinker");
            }
            if (beginningOffset < 0)
            {
                throw new ArgumentException("Cannot have an offset precede the first residue in the sequence.", "beginningOffset");
            }
            if (beginningOffset >= aminoAcidSequence.Length)
            {
                throw new ArgumentException("Cannot have an offset exceed the last residue in the sequence.", "beginningOffset");
            }
            if (endOffset < 0)
            {
                throw new ArgumentException("Cannot have an offset exceed the last residue in the sequence.", "endOffset");
            }
            if (endOffset >= aminoAcidSequence.Length)
            {
                throw new ArgumentException("Cannot have an offset preceeding the first residue in the sequence.", "endOffset");
            }
        }


        /// <summary>
        /// Overload with internal ions included and no neutral losses.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetCleavedLinkerFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fms)
        {
            return GetCleavedLinkerFragments(xlp, fms, true, false, false);
        }


        /// <summary>
        /// Builds CleavedCrossLink entries for a cleavable linker's leftover tags plus untagged
        /// Free entries. Apart from the Free path, entries are created at charge 1 and
        /// AddChargedFragments then appends copies at higher charges. The path depends on xlp.Type:
        /// Free returns early, SelfLinked with a non-heterobifunctional linker and CleavedCrossLink
        /// have their own branches, and every other type tags alpha then beta fragments against the
        /// cleaved-tag lists.
        /// </summary>
        public static IEnumerable<CrossLinkFragment> GetCleavedLinkerFragments(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, bool includeInternals, bool h2oLoss, bool nh3Loss)
        {
            //First generate a list of all the fragments we will use in the loop.
            var theseFragmentationMethods = fragmentationMethods.ToList();
            var peptide1Fragments = PeptideUtility.GenerateFragmentIons(xlp.AlphaPeptide, theseFragmentationMethods, h2oLoss, nh3Loss);
            // Materialized so beta fragments can be appended and the list filtered twice below.
            var frags = peptide1Fragments.Concat(includeInternals ? InternallyFragment(xlp.AlphaPeptide, theseFragmentationMethods) : new FragmentIon[] { }).ToList();
            var finalFrags = new List<CrossLinkFragment>();

            // For a linear peptide return all the fragments without the cross-linkers because there should never be 
            // any tags on the fragments.
            if (xlp.Type == Domain.CrossLinkType.Free)
            {
                // A Free peptide gets every fragment untagged at each charge from 1 to xlp.Charge
                // directly, without AddChargedFragments.
                foreach (var f in frags)
                {
                    for (var i = 1; i <= xlp.Charge; i++)
                    {
                        finalFrags.Add(new CrossLinkFragment(xlp, f, null, null, null, i, CrossLinkType.Free));
                    }
                }
                return finalFrags;
            }

            // Beta fragments are added only for a distinct beta peptide, so fragments of a peptide
            // linked to itself under the same Id are not listed twice.
            if (xlp.BetaPeptide != null && xlp.BetaPeptide.Id != xlp.AlphaPeptide.Id)
            {
                var peptide2Fragments = PeptideUtility.GenerateFragmentIons(xlp.BetaPeptide,
                    theseFragmentationMethods, h2oLoss, nh3Loss).Concat(includeInternals ? InternallyFragment(xlp.BetaPeptide, theseFragmentationMethods) : new FragmentIon[] { });
                frags.AddRange(peptide2Fragments);
            }

            // Fragments with no link site can carry no tag and are kept as Free at charge 1; a
            // fragment goes on the alpha side when its precursor Id matches the alpha peptide,
            // otherwise on the beta side.
            finalFrags.AddRange(frags.Where(f => CountSites(f, xlp.CrossLinker) < 1).Select(f => new CrossLinkFragment(xlp, xlp.AlphaPeptide.Id == f.Precursor.Id ? f : null, xlp.AlphaPeptide.Id == f.Precursor.Id ? null : f, null, null, 1, CrossLinkType.Free)));

            // Get all the remaining fragments that may contain tags.
            frags = frags.Where(f => CountSites(f, xlp.CrossLinker) > 0).ToList();
            // Whole-peptide site totals: a fragment whose count equals numAlphaSites or
            // numBetaSites holds every site of its peptide, which the branches below use to choose
            // between doubly and singly tagged entries.
            var numAlphaSites = CountSites(xlp.AlphaPeptide, xlp.CrossLinker);
            var numBetaSites = (xlp.BetaPeptide != null ? CountSites(xlp.BetaPeptide, xlp.CrossLinker) : 0);

            List<MassModification> primaryTags;
            List<MassModification> deadEndTags = null;

            //Add the cleaved linear to each tag fragment.
            if (xlp.Type == CrossLinkType.SelfLinked && !xlp.CrossLinker.HeteroBiFunctional)
            {
                // Both tag lists keep one modification per Name.
                primaryTags = xlp.CrossLinker.GetSite1CleavedTagsMassModifications().DistinctBy(m => m.Name).ToList();
                deadEndTags = xlp.CrossLinker.GetSite2CleavedTagsMassModifications().DistinctBy(m => m.Name).ToList();

                foreach (var f in frags)
                {
                    var fragSiteCount = CountSites(f, xlp.CrossLinker);
                    // A fragment with more than one site can hold both ends of a self-link, so it
                    // gets paired entries with a primary tag and a dead-end tag.
                    if (CanSelfLink(f, xlp.CrossLinker))
                    {
                        // Pairing walk: a pair is added only when neither name is in found; each
                        // dead-end name is marked once used and each primary name after its pass.
                        // With primary {A, B} and dead-end {A, B} this gives (A, A) and (B, B);
                        // with primary {A, B} and dead-end {C, D} it gives (A, C) and (A, D), and
                        // B gets no pair.
                        var found = new HashSet<string>();
                        foreach (var t in primaryTags)
                        {
                            foreach (var d in deadEndTags)
                            {
                                if (!found.Contains(t.Name) && !found.Contains(d.Name))
                                {
                                    finalFrags.Add(new CrossLinkFragment(xlp, f, null, t, d, 1, CrossLinkType.CleavedCrossLink));
                                    found.Add(d.Name);
                                }
                            }
                            found.Add(t.Name);
                        }
                        // When the fragment holds all alpha sites the paired entries suffice and
                        // the single-tag copies are skipped.
                        if (fragSiteCount == numAlphaSites)
                        {
                            continue;
                        }
                    }
                    // Otherwise, fragments that cannot self-link included, one single-tag entry is
                    // added per distinct name across both lists. Every fragment in this branch,
                    // beta ones included, sits on the alpha side.
                    foreach (var m in primaryTags.Concat(deadEndTags).DistinctBy(m => m.Name))
                    {
                        finalFrags.Add(new CrossLinkFragment(xlp, f, null, m, null, 1, CrossLinkType.CleavedCrossLink));
                    }
                }
                return AddChargedFragments(xlp, finalFrags);
            }
            // Every remaining type tags with all cleaved-tag modifications, one per Name.
            primaryTags = xlp.CrossLinker.GetAllCleavedTagsMassModifications().DistinctBy(m => m.Name).ToList();

            // A CleavedCrossLink peptide uses its own two modifications rather than the tag lists;
            // fragments from either peptide sit on the alpha side and are compared with the alpha
            // total.
            if (xlp.Type == CrossLinkType.CleavedCrossLink)
            {
                foreach (var f in frags.Select(f => new Tuple<FragmentIon, Int32>(f, CountSites(f, xlp.CrossLinker))).Where(t => t.Item2 > 0))
                {
                    var frag = f.Item1;
                    var cnt = f.Item2;
                    //Add all the dead ends.
                    if (xlp.SecondaryMassModification != null && cnt > 1)
                    {
                        // A fragment with more than one site and a secondary modification gets a
                        // doubly tagged entry; if it also holds all alpha sites, that entry
                        // replaces the singly tagged one.
                        finalFrags.Add(new CrossLinkFragment(xlp, frag, null, xlp.MassModification, xlp.SecondaryMassModification, 1, CrossLinkType.CleavedCrossLink));
                        //All the tagged fragments already added
                        if (cnt == numAlphaSites)
                        {
                            continue;
                        }
                    }
                    // Singly tagged entry with the primary modification only.
                    finalFrags.Add(new CrossLinkFragment(xlp, frag, null, xlp.MassModification, null, 1, CrossLinkType.CleavedCrossLink));
                }
                return AddChargedFragments(xlp, finalFrags);
            }


            // Only CrossLinkedPlusDeadEnd sets dead-end tags here, from the same cleaved-tag
            // source as primaryTags, so pairing follows the (A, A), (B, B) pattern of the walk
            // above; for other types deadEndTags stays null and the dead-end steps below are
            // skipped.
            if (xlp.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                deadEndTags = xlp.CrossLinker.GetAllCleavedTagsMassModifications().DistinctBy(m => m.Name).ToList();
            }

            // Alpha fragments: a count equal to the alpha total adds paired entries for
            // CrossLinkedPlusDeadEnd or one entry per primary tag otherwise; a smaller positive
            // count adds one entry per primary tag and, for CrossLinkedPlusDeadEnd, dead-end-only
            // entries plus pairs when the count is above 1.
            foreach (var f in frags.Where(f => f.Precursor.Id == xlp.AlphaPeptide.Id))
            {
                var cnt = CountSites(f, xlp.CrossLinker);
                // Add an uncleaved version of the fragment if the there are too many sites for cleavage or if the linker is 
                // not cross-linkable.
                if (cnt == numAlphaSites)
                {
                    if (xlp.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd && deadEndTags != null)
                    {
                        var found = new HashSet<string>();
                        foreach (var t in primaryTags)
                        {
                            foreach (var d in deadEndTags)
                            {
                                if (!found.Contains(t.Name) && !found.Contains(d.Name))
                                {
                                    finalFrags.Add(new CrossLinkFragment(xlp, f, null, t, d, 1, CrossLinkType.CleavedCrossLink));
                                    found.Add(d.Name);
                                }
                            }
                            found.Add(t.Name);
                        }
                    }
                    else
                    {
                        foreach (var p1t in primaryTags)
                        {
                            finalFrags.Add(new CrossLinkFragment(xlp, f, null, p1t, null, 1, CrossLinkType.CleavedCrossLink));
                        }
                    }
                }
                else if (cnt > 0) // When there are other sites as well.
                {
                    // Always add primary tag fragments
                    foreach (var p1t in primaryTags)
                    {
                        finalFrags.Add(new CrossLinkFragment(xlp, f, null, p1t, null, 1, CrossLinkType.CleavedCrossLink));
                    }

                    if (xlp.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd && deadEndTags != null)
                    {
                        // Dead-end-only entries leave the primary modification null and put the
                        // tag in the secondary slot; the filter uses List.Contains, so it follows
                        // how MassModification compares for equality.
                        foreach (var p1t in deadEndTags.Where(st => !primaryTags.Contains(st)))
                        {
                            finalFrags.Add(new CrossLinkFragment(xlp, f, null, null, p1t, 1, CrossLinkType.CleavedCrossLink));
                        }
                        // Pairs need at least two sites in the fragment, one for each tag.
                        if (cnt > 1)
                        {
                            var found = new HashSet<string>();
                            foreach (var t in primaryTags)
                            {
                                foreach (var d in deadEndTags)
                                {
                                    if (!found.Contains(t.Name) && !found.Contains(d.Name))
                                    {
                                        finalFrags.Add(new CrossLinkFragment(xlp, f, null, t, d, 1, CrossLinkType.CleavedCrossLink));
                                        found.Add(d.Name);
                                    }
                                }
                                found.Add(t.Name);
                            }
                        }
                    }
                }
            }
            // Without a beta peptide only the alpha entries are charged and returned.
            if (xlp.BetaPeptide == null)
            {
                return AddChargedFragments(xlp, finalFrags);
            }
            // Beta fragments go through the same steps against the beta total and sit on the beta
            // side of each entry.
            foreach (var f in frags.Where(f => f.Precursor.Id == xlp.BetaPeptide.Id))
            {
                var cnt = CountSites(f, xlp.CrossLinker);
                // Add an uncleaved version of the fragment if the there are too many sites for cleavage or if the linker is 
                // not cross-linkable.
                if (cnt == numBetaSites)
                {
                    if (xlp.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd && deadEndTags != null)
                    {
                        var found = new HashSet<string>();
                        foreach (var t in primaryTags)
                        {
                            foreach (var d in deadEndTags)
                            {
                                if (!found.Contains(t.Name) && !found.Contains(d.Name))
                                {
                                    finalFrags.Add(new CrossLinkFragment(xlp, null, f, t, d, 1, CrossLinkType.CleavedCrossLink));
                                    found.Add(d.Name);
                                }
                            }
                            found.Add(t.Name);
                        }
                    }
                    else
                    {
                        foreach (var p2t in primaryTags)
                        {
                            finalFrags.Add(new CrossLinkFragment(xlp, null, f, p2t, null, 1, CrossLinkType.CleavedCrossLink));
                        }
                    }
                }
                else if (cnt > 0) // When there are other sites as well.
                {
                    // Always add primary tag fragments
                    foreach (var p2t in primaryTags)
                    {
                        finalFrags.Add(new CrossLinkFragment(xlp, null, f, p2t, null, 1, CrossLinkType.CleavedCrossLink));
                    }

                    if (xlp.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd && deadEndTags != null)
                    {
                        foreach (var p2t in deadEndTags.Where(st => !primaryTags.Contains(st)))
                        {
                            finalFrags.Add(new CrossLinkFragment(xlp, null, f, null, p2t, 1, CrossLinkType.CleavedCrossLink));
                        }
                        if (cnt > 1)
                        {
                            var found = new HashSet<string>();
                            foreach (var t in primaryTags)
                            {
                                foreach (var d in deadEndTags)
                                {
                                    if (!found.Contains(t.Name) && !found.Contains(d.Name))
                                    {
                                        finalFrags.Add(new CrossLinkFragment(xlp, null, f, t, d, 1, CrossLinkType.CleavedCrossLink));
                                        found.Add(d.Name);
                                    }
                                }
                                found.Add(t.Name);
                            }
                        }
                    }
                }
            }
            return AddChargedFragments(xlp, finalFrags).ToList();
        }


        private static IEnumerable<CrossLinkFragment> OldOuterLoop(CrossLinkPeptide xlp, IEnumerable<FragmentationMethod> fragmentationMethods, bool includeInternals, bool h2oLoss, bool nh3Loss)
        {
            // Keep this for generating laddering.
            var fragments = new List<CrossLinkFragment>();

            // Generate fragments for peptide 1
            var peptide1Fragments = PeptideUtility.GenerateFragmentIons(xlp.AlphaPeptide, fragmentationMethods, h2oLoss, nh3Loss);
            var alphaFragments = peptide1Fragments.Concat(includeInternals ? InternallyFragment(xlp.AlphaPeptide, fragmentationMethods) : new FragmentIon[] { });

            foreach (var fragment in alphaFragments)
            {
                // Only look for cross-linker modifications in the alpha peptide.
                var alphaSites = xlp.CrossLinker.HeteroBiFunctional ? GetAlphaLinkSites(fragment, xlp.CrossLinker) : GetLinkSites(fragment, xlp.CrossLinker);
                var betaSites = xlp.CrossLinker.HeteroBiFunctional ? GetBetaLinkSites(fragment, xlp.CrossLinker) : alphaSites;
                if (!(xlp.CrossLinker.HeteroBiFunctional ? alphaSites.Union(betaSites) : alphaSites).Any())
                {
                    // No Alpha Fragment Sites; No Need to Look at Beta Peptide Fragments.
                    continue;
                }

                for (var charge = 1; charge <= xlp.Charge; ++charge)
                {
                    switch (xlp.Type)
                    {
                        case Domain.CrossLinkType.Free:
                            // Return free peptide alpha fragments without modification.
                            yield break;
                        case Domain.CrossLinkType.DeadEnd:
                        case Domain.CrossLinkType.CleavedCrossLink:
                            if (fragment.Sequence.Length >= xlp.Charge)
                            {
                                yield return new CrossLinkFragment(xlp, fragment, null, xlp.MassModification, null, charge, xlp.Type);
                            }
                            break;
                        case Domain.CrossLinkType.SelfLinked:
                            if (fragment.Sequence.Length >= xlp.Charge && CanSelfLink(fragment, xlp.CrossLinker))
                            {
                                yield return new CrossLinkFragment(xlp, fragment, null, xlp.MassModification, null, charge, xlp.Type);
                            }
                            break;
                        case Domain.CrossLinkType.CrossLinked:
                            var peptide2Fragments = PeptideUtility.GenerateFragmentIons(xlp.BetaPeptide, fragmentationMethods, h2oLoss, nh3Loss);
                            var betaFragments = peptide2Fragments.Concat(includeInternals ? InternallyFragment(xlp.BetaPeptide, fragmentationMethods) : new FragmentIon[] { });
                            foreach (var fragment2 in betaFragments)
                            {
                                var fragment2AlphaSites = xlp.CrossLinker.HeteroBiFunctional ? GetAlphaLinkSites(fragment2, xlp.CrossLinker) : GetLinkSites(fragment2, xlp.CrossLinker);
                                var fragment2BetaSites = xlp.CrossLinker.HeteroBiFunctional ? GetBetaLinkSites(fragment2, xlp.CrossLinker) : alphaSites;
                                if (xlp.CrossLinker.HeteroBiFunctional && !(fragment2AlphaSites.Any() && betaSites.Any() ||
                                                                            fragment2BetaSites.Any() && alphaSites.Any()))
                                {
                                    continue;
                                }
                                if (!fragment2AlphaSites.Any())
                                {
                                    // None of the fragment 2 link-sites are retained.
                                    continue;
                                }
                                yield return new CrossLinkFragment(xlp, fragment, fragment2, xlp.MassModification, null, charge, CrossLinkType.CrossLinked);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Appends, for each entry at charge 1 or below, copies at every charge from xlp.Charge
        /// down to 2, then returns the same list it was given. The count is read before the loop so
        /// the copies are not themselves expanded. Example: xlp.Charge 3 turns one charge-1 entry
        /// into three, at charges 1, 3 and 2; xlp.Charge 1 adds nothing.
        /// </summary>
        private static List<CrossLinkFragment> AddChargedFragments(CrossLinkPeptide xlp, List<CrossLinkFragment> xlFrags)
        {
            var len = xlFrags.Count;
            for (var i = 0; i < len; i++)
            {
                if (xlFrags[i].Charge <= 1)
                {
                    for (var j = xlp.Charge; j > 1; j--)
                    {
                        xlFrags.Add(new CrossLinkFragment(
                            xlp, xlFrags[i].AlphaFragment, xlFrags[i].BetaFragment, xlFrags[i].MassModification, xlFrags[i].SecondaryMassModification, j, xlFrags[i].Type));
                    }
                }
            }
            return xlFrags;
        }



        //Get a list of fragmentsfor this run result.
        public static List<CrossLinkFragment> GenerateFragments(RunResult rr, int numFragEvents = 2, bool includeNH3Loss = false, bool includeH2OLoss = false)
        {
            //get linear and outer fragments.
            var xlpFragments = GetLinearFragments(rr.LinkedPeptide, rr.Run.Source.MS2FragmentationMethods, numFragEvents, includeH2OLoss, includeNH3Loss).ToList();

            // Cross-linked pairs are added only for a non-Free peptide with a non-cleavable
            // linker, and GetOuterCrossLinkedFragments yields pairs only for CrossLinked peptides.
            if (rr.LinkedPeptide.Type != CrossLinkType.Free && !rr.LinkedPeptide.CrossLinker.IsCleavable)
            {
                xlpFragments.AddRange(GetOuterCrossLinkedFragments(rr.LinkedPeptide, rr.Run.Source.MS2FragmentationMethods, numFragEvents, includeH2OLoss, includeNH3Loss));

                if (rr.LinkedPeptide.Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    // The dead-end copies are gathered into a new list before AddRange, since
                    // adding to xlpFragments while SelectMany walks it would throw
                    // InvalidOperationException. For this type the templates are the Free entries
                    // from GetLinearFragments, as the outer step yields nothing.
                    var xlDeadEndfrags = xlpFragments.SelectMany(f => CreateXLDEFragments(rr, f)).ToList();
                    xlpFragments.AddRange(xlDeadEndfrags);
                }
            }

            return xlpFragments;
        }


        /// <summary>
        /// Derives dead-end entries from one template, one for each mass in DeadEndMasses. A
        /// CrossLinked template with more than two sites in total keeps its fragments and primary
        /// modification and gains the mass as secondary, typed CrossLinkedPlusDeadEnd; a Free
        /// template with at least one site gets the mass as primary, typed DeadEnd, at the
        /// template's charge. Other template types yield nothing.
        /// </summary>
        private static IEnumerable<CrossLinkFragment> CreateXLDEFragments(RunResult rr, CrossLinkFragment template)
        {
            if (template.Type != CrossLinkType.Free && template.Type != CrossLinkType.CrossLinked)
            {
                yield break;
            }
            foreach (var mm in rr.LinkedPeptide.CrossLinker.DeadEndMasses)
            {
                if (template.Type == CrossLinkType.CrossLinked && CountSites(template, rr.LinkedPeptide.CrossLinker) > 2)
                {
                    yield return new CrossLinkFragment(rr.LinkedPeptide, template.AlphaFragment, template.BetaFragment, template.MassModification, mm, template.Charge, CrossLinkType.CrossLinkedPlusDeadEnd);
                }
                else if (template.Type == CrossLinkType.Free && CountSites(template, rr.LinkedPeptide.CrossLinker) > 0)
                {
                    // Dead-end entries made from free fragments take the template's charge.
                    yield return new CrossLinkFragment(rr.LinkedPeptide, template.AlphaFragment, template.BetaFragment, mm, null, template.Charge, CrossLinkType.DeadEnd);
                }
            }
        }


        /// <summary>
        /// Variant with no neutral losses and no dead-end expansion: linear fragments plus, for
        /// CrossLinked or CrossLinkedPlusDeadEnd peptides with a non-cleavable linker, the outer
        /// cross-linked pairs, which only CrossLinked peptides yield.
        /// </summary>
        public static List<CrossLinkFragment> GenerateFragments(CrossLink.Core.Domain.IRun run, CrossLink.Core.Domain.CrossLinkPeptide xl, int numFragEvents = 2)
        {
            var linearFrags = GetLinearFragments(xl, run.Source.MS2FragmentationMethods, numFragEvents, false, false).ToList();

            if (xl.Type == Domain.CrossLinkType.CrossLinked || xl.Type == Domain.CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                if (!xl.CrossLinker.IsCleavable)
                {
                    linearFrags.AddRange(GetOuterCrossLinkedFragments(xl, run.Source.MS2FragmentationMethods, numFragEvents, false, false));
                }
            }

            return linearFrags;
        }

    }
}
