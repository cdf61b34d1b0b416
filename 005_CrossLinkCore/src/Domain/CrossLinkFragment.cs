/*
 * Computes and classifies one theoretical fragment of a linked peptide pair from up to two
 * fragment ions (alpha and beta), a charge, a link type and up to three mass modifications. The
 * constructor checks which combinations are allowed, stores the inputs and then computes the
 * charged monoisotopic mass once. Most other members read only those stored values: the type
 * predicates look at which halves are present and whether they are parent or internal ions, and
 * IdentifierLabel builds the text used by RelativeKey and PrimaryKey. EvaluateForSite decides
 * whether the fragment fits a given link site, and hands free fragments to
 * StrictlyEvaluateFreeFragment.
 */
using System;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// IsReference = true makes the data contract serializer write a shared instance once and refer
    /// to it elsewhere, rather than copying it.
    /// </summary>
    [DataContract(IsReference = true)]
    public class CrossLinkFragment : DerivableDataContractReferenceBase, IMonoIsotopicMass, ILinkedPeptideContainer
    {
        /// <summary>
        /// Holds the value behind Weight. While it is null, Weight reads as 0.
        /// </summary>
        private double? _weight;

        /// <summary>
        /// Joins the label and the raw integer charge, not ChargeLabel, so charge 2 adds "_2" and
        /// charge -2 adds "_-2". It carries no precursor part, so two fragments with the same label
        /// and charge from different precursors give the same key.
        /// </summary>
        public string RelativeKey
        {
            get => $"{IdentifierLabel}_{Charge}";
        }

        /// <summary>
        /// Puts the precursor's charged key and a double underscore in front of RelativeKey. Free
        /// fragments may be built with a null Precursor, and reading this key for one of them
        /// throws a NullReferenceException.
        /// </summary>
        public string PrimaryKey
        {
            get => $"{Precursor.ChargedPeptideKey(true)}__{IdentifierLabel}_{Charge}";
        }

        /// <summary>
        /// Leaves every property at its default, including MonoIsotopicMass at 0, because no mass
        /// is computed here. The full constructor chains through this one.
        /// </summary>
        public CrossLinkFragment()
        {
        }

        /// <summary>
        /// Validation rules: at least one ion must be given, a precursor is required unless the
        /// type is Free, CrossLinked needs both ions, and CleavedCrossLink needs the primary
        /// modification. The tertiary modification is optional.
        /// </summary>
        public CrossLinkFragment(CrossLinkPeptide precursor, FragmentIon alphaFragment, FragmentIon betaFragment, MassModification modification, MassModification secondaryModification, int charge, CrossLinkType type, MassModification tertiaryMassModification = null) : this()
        {
            if (alphaFragment == null && betaFragment == null)
            {
                throw new ArgumentException("Alpha and Beta fragment cannot be null.");
            }

            if (precursor == null && type != CrossLinkType.Free)
            {
                throw new ArgumentException("Precursor peptide cannot be null for a crosslinked fragment.", nameof(precursor));
            }

            if (type == CrossLinkType.CrossLinked)
            {
                if (betaFragment == null || alphaFragment == null)
                {
                    throw new ArgumentException("A crosslink fragment of type '" + type.ToString() + "' must have both fragments. One (or both) of them is/are null.", nameof(type));
                }
            }

            //If this is only stemming from the uncleaved modification, need that to confirm which peptide is at each end.
            if (type == CrossLinkType.CleavedCrossLink && modification == null)
            {
                throw new ArgumentException("CleavedCrossLink fragments require a reference to the uncleaved mass modification");
            }

            Precursor = precursor;
            AlphaFragment = alphaFragment;
            BetaFragment = betaFragment;
            Charge = charge;
            Type = type;
            MassModification = modification;
            SecondaryMassModification = secondaryModification;
            TertiaryMassModification = tertiaryMassModification;
            // Must run last: GetMonoisotopicMass reads Type, both ions, Charge and all three
            // modifications from the properties set just above. The setters are private, so the
            // stored mass cannot go stale after construction.
            MonoIsotopicMass = GetMonoisotopicMass();
        }

        /// <summary>
        /// Null when only the beta half is present. Whenever the constructor runs, at least one of
        /// AlphaFragment and BetaFragment is non-null.
        /// </summary>
        [DataMember(Order = 1)]
        public virtual FragmentIon AlphaFragment { get; private set; }

        [DataMember(Order = 3)]
        public virtual FragmentIon BetaFragment { get; private set; }

        public bool HasBeta
        {
            get => BetaFragment != null;
        }

        [DataMember(Order = 4)]
        public virtual int Charge { get; private set; }

        /// <summary>
        /// May be null only for fragments of type Free.
        /// </summary>
        [DataMember(Order = 5)]
        public virtual CrossLinkPeptide Precursor { get; private set; }

        /// <summary>
        /// Returns the same object as Precursor.
        /// </summary>
        public CrossLinkPeptide LinkedPeptide { get => Precursor; }

        [DataMember(Order = 6)]
        public virtual CrossLinkType Type { get; private set; }

        /// <summary>
        /// Charged mass fixed by the constructor. An instance made with the parameterless
        /// constructor keeps 0 unless it is set some other way.
        /// </summary>
        [DataMember(Order = 7)]
        public virtual double MonoIsotopicMass { get; private set; }

        /// <summary>
        /// The key fits in an int only while MonoIsotopicMass times 100000 stays below
        /// int.MaxValue, that is, for masses below about 21474.8.
        /// </summary>
        public virtual int FeatureKey
        {
            // The mass rounded to four decimals, times 100000, plus the charge. Example: 1234.5678
            // at charge 2 gives 123456780 + 2 = 123456782.
            get => (int)(Math.Round(MonoIsotopicMass, 4) * 100000) + Charge;
        }

        /// <summary>
        /// Built fresh from the stored mass and charge on every read, with nothing cached, so
        /// repeated reads repeat the prediction.
        /// </summary>
        public virtual IsotopicProfile TheoreticalIsotopicProfile
        {
            get => new PoissonIsotopicDistributionPredictor().GetIsotopicDistribution(MonoIsotopicMass, Charge, 0.01, 3);
        }

        /// <summary>
        /// Required by the constructor for CleavedCrossLink fragments. IdentifierLabel prints its
        /// name as the cap part.
        /// </summary>
        [DataMember(Order = 9)]
        public virtual MassModification MassModification { get; private set; }

        [DataMember(Order = 10)]
        public virtual MassModification SecondaryMassModification { get; private set; }

        /// <summary>
        /// The intensity and ratio values below have public setters and are filled in after
        /// construction. Score is built from three of them.
        /// </summary>
        [DataMember(Order = 11)]
        public double MIPIntensity { get; set; }

        [DataMember(Order = 15)]
        public double ScaledIntensity { get; set; }

        [DataMember(Order = 16)]
        public double OERatio { get; set; }

        [DataMember(Order = 17)]
        public double SpectrumIntensityShare { get; set; }

        [DataMember(Order = 18)]
        public double MatchedIntensityShare { get; set; }

        [DataMember(Order = 19)]
        public virtual MassModification TertiaryMassModification { get; private set; }

        /// <summary>
        /// Averages MIP intensity weighted by OERatio with the scaled intensity. Example:
        /// MIPIntensity 0.8, OERatio 0.5 and ScaledIntensity 0.6 give (0.4 + 0.6) / 2 = 0.5.
        /// </summary>
        public double Score
        {
            get => ((MIPIntensity * OERatio) + ScaledIntensity) / 2;
        }

        /// <summary>
        /// Crosslinked types report "αβ" whatever the ions are. Otherwise an alpha-only fragment
        /// reports "α". Every other case reports "β", including a non-crosslinked fragment that
        /// holds both ions.
        /// </summary>
        public virtual string ParentType
        {
            get
            {
                if(Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    return "αβ";
                }
                else if (AlphaFragment != null && BetaFragment == null)
                {
                    return "α";
                }
                else
                {
                    return "β";
                }
            }
        }

        //Types of fragments
        public bool IsFree { get => Type == CrossLinkType.Free; }
        /// <summary>
        /// Looks only at a lone ion. IsFree is tested first, so a non-free fragment returns false
        /// without reading the ion. The constructor ensures at least one ion exists.
        /// </summary>
        public bool IsFreeInternal
        {
            get
            {
                if(AlphaFragment != null && BetaFragment != null)
                {
                    return false;
                }
                else
                {
                    FragmentIon ion = AlphaFragment ?? BetaFragment;
                    return IsFree && ion.IsInternalIon;
                }
            }
        }

        public bool IsCleavedLink { get => Type == CrossLinkType.CleavedCrossLink; }
        /// <summary>
        /// True only for a cleaved link with a single ion that is neither internal nor the parent
        /// ion, meaning a plain terminal piece.
        /// </summary>
        public bool IsFreeCleavedLink {
            get
            {
                if (Type != CrossLinkType.CleavedCrossLink)
                {
                    return false;
                }
                if (AlphaFragment != null && BetaFragment != null)
                {
                    return false;
                }
                FragmentIon ion = AlphaFragment ?? BetaFragment;
                return !ion.IsInternalIon && !ion.IsParentIon;
            }
        }

        /// <summary>
        /// The internal-ion counterpart of IsFreeCleavedLink: a cleaved link with a single ion that
        /// is internal.
        /// </summary>
        public bool IsFreeInternalCleavedLink
        {
            get
            {
                if (Type != CrossLinkType.CleavedCrossLink)
                {
                    return false;
                }
                if (AlphaFragment != null && BetaFragment != null)
                {
                    return false;
                }
                FragmentIon ion = AlphaFragment ?? BetaFragment;
                return ion.IsInternalIon;
            }
        }

        /// <summary>
        /// Needs both halves, at least one of them the intact parent ion, and at least one internal
        /// ion among the two.
        /// </summary>
        public bool IsIntactOuterInternal
        {
            get
            {
                if (AlphaFragment != null && BetaFragment != null)
                {
                    if(AlphaFragment.IsParentIon || BetaFragment.IsParentIon)
                    {
                        return AlphaFragment.IsInternalIon || BetaFragment.IsInternalIon;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Like IsIntactOuterInternal, but does not require a parent ion. Single-ion fragments
        /// always give false.
        /// </summary>
        public bool IsOuterInternal
        {
            get
            {
                if(AlphaFragment != null && BetaFragment != null)
                {
                    return AlphaFragment.IsInternalIon || BetaFragment.IsInternalIon;
                }
                return false;
            }
        }

        /// <summary>
        /// With both halves present, IsInner and IsOuter are exact opposites. With one half, both
        /// are false.
        /// </summary>
        public bool IsInner
        {
            get
            {
                if (AlphaFragment != null && BetaFragment != null)
                {
                    return !AlphaFragment.IsParentIon && !BetaFragment.IsParentIon;
                }
                return false;
            }
        }

        public bool IsOuter
        {
            get
            {
                if (AlphaFragment != null && BetaFragment != null)
                {
                    return AlphaFragment.IsParentIon || BetaFragment.IsParentIon;
                }
                return false;
            }
        }

        public bool H2OLoss
        {
            // A missing tertiary modification counts as mass 0. It counts as a water loss when
            // the tertiary mass, negative for a loss, is within 0.0001 Da of -18.0105633, or when
            // either ion carries its own loss.
            get => Math.Abs(
                    (TertiaryMassModification?.MonoisotopicMass ?? 0) + 18.0105633
                   ) < 0.0001 ||
                   (AlphaFragment?.H2OLoss ?? false) ||
                   (BetaFragment?.H2OLoss ?? false);
        }

        public bool NH3Loss
        {
            // As with H2OLoss, a missing tertiary modification counts as mass 0. An ammonia loss
            // is a tertiary mass within 0.0001 Da of -17.026549, or a loss flagged on either ion.
            get => Math.Abs(
                    (TertiaryMassModification?.MonoisotopicMass ?? 0) + 17.026549
                   ) < 0.0001 ||
                   (AlphaFragment?.NH3Loss ?? false) ||
                   (BetaFragment?.NH3Loss ?? false);
        }

        //Types of ions
        public bool HasBackwardIon { get => (AlphaFragment?.IsBackwardIon ?? false) || (BetaFragment?.IsBackwardIon ?? false); }
        public bool HasForwardIon { get => (AlphaFragment?.IsForwardIon ?? false) || (BetaFragment?.IsForwardIon ?? false); }
        public bool HasInternalIon { get => (AlphaFragment?.IsInternalIon ?? false) || (BetaFragment?.IsInternalIon ?? false); }
        /// <summary>
        /// True if either H2OLoss or NH3Loss holds, so a matching tertiary modification or a loss
        /// flagged on either ion is enough.
        /// </summary>
        public bool NeutralLoss { get => H2OLoss || NH3Loss; }

        /// <summary>
        /// For crosslinked types, true when the alpha ion is cleaved, that is, not the parent ion;
        /// this reads AlphaFragment without a null check. For other types, true only when alpha is
        /// the lone ion.
        /// </summary>
        public virtual bool IsAlphaFragment
        {
            get
            {
                if (Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    if (!AlphaFragment.IsParentIon)
                    {
                        return true;
                    }
                }
                else if (AlphaFragment != null && BetaFragment == null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Not a mirror of IsAlphaFragment: for non-crosslinked types, any present beta ion gives
        /// true, even when an alpha ion is also present.
        /// </summary>
        public virtual bool IsBetaFragment
        {
            get
            {
                if (Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    if (!BetaFragment.IsParentIon)
                    {
                        return true;
                    }
                }
                else if (BetaFragment != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gives the same result as HasInternalIon, using explicit null checks instead of
        /// null-conditional access.
        /// </summary>
        public virtual bool IsInternal
        {
            get
            {
                return (AlphaFragment != null && AlphaFragment.IsInternalIon) || (BetaFragment != null && BetaFragment.IsInternalIon);
            }
        }

        /// <summary>
        /// Examples: -2 gives "-2", 3 gives "+3", and 0 gives an empty string. A char added to a
        /// string concatenates, so '+' + "3" is "+3".
        /// </summary>
        public virtual string ChargeLabel
        {
            get
            {
                if(Charge < 0)
                {
                    return '-' + Math.Abs(Charge).ToString();
                }
                else if(Charge > 0)
                {
                    return '+' + Charge.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// With both halves the result is alpha part, "_", cap, "_", beta part, then the second cap
        /// and the spacer. A parent ion adds only its Greek letter, so the cap separators stay even
        /// when the cap is empty: alpha label L with a parent beta and no modifications gives
        /// "Lα__β". With one half the Greek letter appears only for a parent ion, the cap and
        /// second cap appear only when the cap is non-empty, and the spacer is always appended.
        /// With no ion the result is "?".
        /// </summary>
        public virtual string IdentifierLabel
        {
            get
            {
                var spacerMod = TertiaryMassModification?.Name ?? "";
                var capMod = MassModification?.Name ?? "";
                var secondCapMod = SecondaryMassModification?.Name ?? "";

                // An underscore goes in front only when a second cap exists, so an absent one adds
                // nothing.
                if (secondCapMod != "")
                {
                    secondCapMod = "_" + secondCapMod;
                }

                string alpha = "";
                string beta = "";

                if (AlphaFragment != null && BetaFragment != null)
                {
                    alpha = AlphaFragment.IsParentIon ? "" : AlphaFragment.GetIdentifierLabel(includeCharge: false);
                    alpha += "α";
                    beta = BetaFragment.IsParentIon ? "" : BetaFragment.GetIdentifierLabel(includeCharge: false);
                    beta += "β";
                    return alpha + "_" + capMod + "_" + beta + secondCapMod + spacerMod;
                }
                else if (AlphaFragment != null)
                {
                    alpha = AlphaFragment.IsParentIon ? "α" : AlphaFragment.GetIdentifierLabel(includeCharge: false);
                    if (capMod != "")
                    {
                        return alpha + "_" + capMod + secondCapMod + spacerMod;
                    }
                    else
                    {
                        return alpha + spacerMod;
                    }
                }
                else if (BetaFragment != null)
                {
                    beta = BetaFragment.IsParentIon ? "β" : BetaFragment.GetIdentifierLabel(includeCharge: false);
                    if (capMod != "")
                    {
                        return beta + "_" + capMod + secondCapMod + spacerMod;
                    }
                    else
                    {
                        return beta + spacerMod;
                    }
                }
                return "?";
            }
        }

        /// <summary>
        /// Returns the first non-null of the primary, secondary and tertiary modifications, in that
        /// order, or null if all three are absent.
        /// </summary>
        private MassModification CurrentModification
        {
            get
            {
                if (MassModification == null)
                {
                    return SecondaryMassModification ?? TertiaryMassModification;
                }
                return MassModification;
            }
        }

        /// <summary>
        /// For Free fragments it uses only one ion's formula, preferring alpha, and ignores the
        /// primary and secondary modifications. Other types merge both ions with the primary and
        /// secondary compositions. One H is added per positive unit of charge (charge 3 gives
        /// "HHH", zero or negative charge gives none). The tertiary modification's formula is
        /// subtracted from the merged total.
        /// </summary>
        private MolecularFormula ElementalComposition
        {
            get
            {
                MolecularFormula a = null, velm = null, secvelm = null, b = null;
                if (Type == CrossLinkType.Free)
                {
                    if (AlphaFragment != null)
                    {
                        a = PeptideUtility.GetMolecularFormulaFromFragmentIonUncharged(AlphaFragment);
                    }
                    else
                    {
                        b = PeptideUtility.GetMolecularFormulaFromFragmentIonUncharged(BetaFragment);
                    }
                }
                else
                {
                    if (AlphaFragment != null)
                    {
                        a = PeptideUtility.GetMolecularFormulaFromFragmentIonUncharged(AlphaFragment);
                    }
                    if (BetaFragment != null)
                    {
                        b = PeptideUtility.GetMolecularFormulaFromFragmentIonUncharged(BetaFragment);
                    }

                    velm = new MolecularFormula(MassModification?.ElementalComposition);
                    secvelm = new MolecularFormula(SecondaryMassModification?.ElementalComposition);
                }
                string charges = string.Empty;
                for (int i = 0; i < Charge; i++)
                {
                    charges += "H";
                }
                MolecularFormula chargeElm = new MolecularFormula(charges);
                MolecularFormula comp = MolecularFormula.Merge(new MolecularFormula[] { a, velm, b, secvelm, chargeElm });
                if (TertiaryMassModification != null)
                {
                    comp -= TertiaryMassModification.MolecularFormula;
                }
                return comp;
            }
        }

        /// <summary>
        /// Sums the uncharged masses and then applies GetChargedMass once, treating missing
        /// modifications as 0. Crosslinked types add both ions and all three modifications. Dead
        /// ends, self links and cleaved links add one ion, preferring alpha when both are present,
        /// plus all three modifications. Every other type, Free included, adds one ion plus only
        /// the tertiary modification. Example: a Free alpha of uncharged mass 500.0 with tertiary
        /// -18.0105633 passes 481.9894367 to GetChargedMass.
        /// </summary>
        private double GetMonoisotopicMass()
        {
            if (Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
            {
                return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaFragment) +
                    (MassModification?.MonoisotopicMass ?? 0) +
                    (SecondaryMassModification?.MonoisotopicMass ?? 0) +
                    PeptideUtility.GetUnchargedMonoIsotopicMass(BetaFragment) +
                    (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
            }
            else if (Type == CrossLinkType.DeadEnd || Type == CrossLinkType.SelfLinked || Type == CrossLinkType.CleavedCrossLink)
            {
                // Can be reached only when the constructor is bypassed, since the constructor
                // rejects a fragment with neither ion.
                if (AlphaFragment == null && BetaFragment == null)
                {
                    return PeptideUtility.GetChargedMass((MassModification?.MonoisotopicMass ?? 0) +
                        (SecondaryMassModification?.MonoisotopicMass ?? 0) +
                        (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
                }
                else if (AlphaFragment == null)
                {
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(BetaFragment) +
                        (MassModification?.MonoisotopicMass ?? 0) +
                        (SecondaryMassModification?.MonoisotopicMass ?? 0) +
                        (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
                }
                else
                {
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaFragment) +
                        (MassModification?.MonoisotopicMass ?? 0) +
                        (SecondaryMassModification?.MonoisotopicMass ?? 0) +
                        (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
                }
            }
            else
            {
                if (AlphaFragment != null)
                {
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaFragment) + (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
                }
                else
                {
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(BetaFragment) + (TertiaryMassModification?.MonoisotopicMass ?? 0), Charge);
                }
            }
        }

        /// <summary>
        /// Tests the alpha ion if it is present and not a parent ion, otherwise the beta ion under
        /// the same condition, otherwise returns false. Site indices are compared as site + 1
        /// against the ion's start and stop. For a non-self link the result is true when the ion
        /// does not cover its own site (FirstSite for alpha, SecondSite for beta). Example:
        /// FirstSite 4 and alpha ions 1 to 3 give true, while 3 to 7 gives false.
        /// </summary>
        public bool StrictlyEvaluateFreeFragment(CrossLinkSite site, bool checkObligate = true)
        {
            if (AlphaFragment != null && AlphaFragment.Type != IonType.Parent)
            {
                // For a self link the result is true when the ion starts at or before both site
                // positions, or stops at or after both.
                if (site.IsSelfLinked)
                {
                    return (AlphaFragment.AminoAcidStart <= site.FirstSite + 1 && AlphaFragment.AminoAcidStart <= site.SecondSite + 1) ||
                        (AlphaFragment.AminoAcidStop >= site.FirstSite + 1 && AlphaFragment.AminoAcidStop >= site.SecondSite + 1);
                }
                else
                {
                    bool firstOk = AlphaFragment.AminoAcidStart <= site.FirstSite + 1;
                    bool secondOk = AlphaFragment.AminoAcidStop >= site.FirstSite + 1;

                    // Two identical sequences in a homotypic link may have their sites swapped. A
                    // covered site is therefore retested against the other site, and the fragment
                    // passes if it leaves out either one.
                    if (firstOk && secondOk && checkObligate && site.LinkedPeptide.IsHomotypicInterLink && site.LinkedPeptide.AlphaPeptide.Sequence == site.LinkedPeptide.BetaPeptide.Sequence)
                    {
                        firstOk = AlphaFragment.AminoAcidStart <= site.SecondSite + 1;
                        secondOk = AlphaFragment.AminoAcidStop >= site.SecondSite + 1;
                    }

                    return !(firstOk && secondOk);
                }
            }
            else if (BetaFragment != null && BetaFragment.Type != IonType.Parent)
            {
                if (site.IsSelfLinked)
                {
                    return (BetaFragment.AminoAcidStart <= site.FirstSite + 1 && BetaFragment.AminoAcidStart <= site.SecondSite + 1) ||
                        (BetaFragment.AminoAcidStop >= site.FirstSite + 1 && BetaFragment.AminoAcidStop >= site.SecondSite + 1);
                }
                else
                {
                    // The beta branch mirrors the alpha branch: SecondSite is tested first, and
                    // FirstSite is the swapped site.
                    bool firstOk = BetaFragment.AminoAcidStart <= site.SecondSite + 1;
                    bool secondOk = BetaFragment.AminoAcidStop >= site.SecondSite + 1;

                    if (firstOk && secondOk && checkObligate && site.LinkedPeptide.IsHomotypicInterLink && site.LinkedPeptide.AlphaPeptide.Sequence == site.LinkedPeptide.BetaPeptide.Sequence)
                    {
                        firstOk = BetaFragment.AminoAcidStart <= site.FirstSite + 1;
                        secondOk = BetaFragment.AminoAcidStop >= site.FirstSite + 1;
                    }

                    return !(firstOk && secondOk);
                }
            }
            return false;
        }

        /// <summary>
        /// Site indices are compared as site + 1 against the ion's start and stop, or equivalently
        /// as start - 1 ≤ site ≤ stop - 1. The branches are tried in order, so a self link is
        /// handled before the single-residue and type-specific branches. checkObligate turns on the
        /// retry with swapped sites for homotypic links of identical sequences.
        /// </summary>
        public bool EvaluateForSite(CrossLinkSite site, bool checkObligate = true)
        {
            if (AlphaFragment == null && BetaFragment == null)
            {
                throw new Exception("Cannot evaluate site. CrossLinkFragment is missing both the Alpha and Beta fragment definition");
            }

            // A free site with both indices negative matches only a free fragment.
            if (site.LinkedPeptide.Type == CrossLinkType.Free && site.FirstSite < 0 && site.SecondSite < 0)
            {
                return Type == CrossLinkType.Free;
            }
            else if (Type == CrossLinkType.Free)
            {
                // The call omits checkObligate, so StrictlyEvaluateFreeFragment uses its default
                // of true whatever this method was given.
                return StrictlyEvaluateFreeFragment(site);
            }
            else
            {
                // If this is a self link, and the crosslink metadata says its a self link, evaluate based on that.
                // This is not the case for Cleaved crosslinks that have a modification on one peptide.
                // Those hang around with the CroSSS identification.
                if (Precursor.Type == CrossLinkType.SelfLinked &&
                     (Type == CrossLinkType.SelfLinked ||
                     (Type == CrossLinkType.CleavedCrossLink && SecondaryMassModification != null)))
                {
                    // The alpha ion must cover both site positions, and the site itself must be a
                    // self link.
                    return site.IsSelfLinked &&
                           AlphaFragment.AminoAcidStart <= site.FirstSite + 1 && AlphaFragment.AminoAcidStop >= site.FirstSite + 1 &&
                           AlphaFragment.AminoAcidStop >= site.SecondSite + 1 && AlphaFragment.AminoAcidStart <= site.SecondSite + 1;
                }
                else if (AlphaFragment != null && AlphaFragment.Sequence.Length == 1 &&
                         BetaFragment == null || (BetaFragment != null && BetaFragment.Sequence.Length == 1 &&
                         AlphaFragment == null))
                {
                    if (!site.IsSelfLinked)
                    {
                        return Precursor.AlphaPeptide.Sequence[site.FirstSite] == (AlphaFragment ?? BetaFragment).Sequence[0];
                    }
                    return false;
                }
                else if (AlphaFragment != null && BetaFragment != null && AlphaFragment.Sequence.Length == 1 && BetaFragment.Sequence.Length == 1)
                {
                    if (!site.IsSelfLinked &&
                        Precursor.AlphaPeptide.Sequence[site.FirstSite] == AlphaFragment.Sequence[0])
                    {
                        return (Precursor.BetaPeptide ?? Precursor.AlphaPeptide).Sequence[site.SecondSite] == BetaFragment.Sequence[0];
                    }
                    return false;
                }
                else if (Type == CrossLinkType.DeadEnd)
                {
                    FragmentIon ion = AlphaFragment;
                    int siteOfInterest = site.FirstSite;
                    if (AlphaFragment == null)
                    {
                        ion = BetaFragment ?? AlphaFragment;
                        siteOfInterest = site.SecondSite;
                    }
                    return ion.AminoAcidStart - 1 <= siteOfInterest && ion.AminoAcidStop - 1 >= siteOfInterest;
                }
                else if (Type == CrossLinkType.CleavedCrossLink)
                {
                    FragmentIon ion = AlphaFragment;
                    int siteOfInterest = site.FirstSite;
                    bool thisIsOK = false;
                    if (AlphaFragment == null)
                    {
                        ion = BetaFragment ?? AlphaFragment;
                        siteOfInterest = site.SecondSite;
                    }
                    thisIsOK = ion.AminoAcidStart - 1 <= siteOfInterest && ion.AminoAcidStop - 1 >= siteOfInterest;
                    // When the site fails, a loop link or a homotypic link may still carry the
                    // other site on this ion.
                    if (!thisIsOK && (Precursor.Type == CrossLinkType.SelfLinked || (checkObligate && Precursor.IsHomotypicInterLink && Precursor.AlphaPeptide.Sequence == Precursor.BetaPeptide.Sequence)))
                    {
                        // The index is swapped: an alpha ion is retried against SecondSite, a beta
                        // ion against FirstSite.
                        siteOfInterest = AlphaFragment == null ? site.FirstSite : site.SecondSite;
                        return (ion.AminoAcidStart - 1 <= siteOfInterest && ion.AminoAcidStop - 1 >= siteOfInterest);
                    }
                    else
                    {
                        return thisIsOK;
                    }
                }
                else if (Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    bool forward = false;
                    if (AlphaFragment.IsParentIon)
                    {
                        forward = BetaFragment.AminoAcidStop >= site.SecondSite + 1 && BetaFragment.AminoAcidStart <= site.SecondSite + 1;
                        if (checkObligate && !forward)
                        {
                            //Site could have peptides swapped in a self link..
                            if (Precursor.IsHomotypicInterLink &&
                                Precursor.AlphaPeptide.Sequence == Precursor.BetaPeptide.Sequence)
                            {
                                forward = BetaFragment.AminoAcidStop >= site.FirstSite + 1 && BetaFragment.AminoAcidStart <= site.FirstSite + 1;
                            }
                        }
                        return forward;
                    }
                    else if (BetaFragment.IsParentIon)
                    {
                        forward = AlphaFragment.AminoAcidStart <= site.FirstSite + 1 && AlphaFragment.AminoAcidStop >= site.FirstSite + 1;
                        if (checkObligate && !forward)
                        {
                            //Site could have peptides swapped in a self link...
                            if (Precursor.IsHomotypicInterLink &&
                                Precursor.AlphaPeptide.Sequence == Precursor.BetaPeptide.Sequence)
                            {
                                forward = AlphaFragment.AminoAcidStart <= site.SecondSite + 1 && AlphaFragment.AminoAcidStop >= site.SecondSite + 1;
                            }
                        }
                        return forward;
                    }
                    else
                    {
                        forward = AlphaFragment.AminoAcidStart <= site.FirstSite + 1 && AlphaFragment.AminoAcidStop >= site.FirstSite + 1
                            && BetaFragment.AminoAcidStop >= site.SecondSite + 1 && BetaFragment.AminoAcidStart <= site.SecondSite + 1;
                        if (checkObligate && !forward)
                        {
                            //Site could have peptides swapped in a self link...
                            if (Precursor.IsHomotypicInterLink &&
                                Precursor.AlphaPeptide.Sequence == Precursor.BetaPeptide.Sequence)
                            {
                                forward = AlphaFragment.AminoAcidStart <= site.SecondSite + 1 && AlphaFragment.AminoAcidStop >= site.SecondSite + 1
                                   && BetaFragment.AminoAcidStop >= site.FirstSite + 1 && BetaFragment.AminoAcidStart <= site.FirstSite + 1;
                            }
                        }
                        return forward;
                    }
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Has no Order, unlike the other data members. The private setter fills the nullable
        /// backing field, and an unset value reads as 0.
        /// </summary>
        [DataMember]
        public double Weight
        {
            get => _weight ?? default;
            private set => _weight = value;
        }
    }
}
