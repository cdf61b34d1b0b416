/*
 * Models a cross-link match made of one or two peptides joined or capped by mass modifications,
 * with a charge and a link type. The main constructor checks that the type has the modifications
 * and peptides it needs. It then orders the peptides so the larger one is alpha, stores all parts,
 * and computes the charged monoisotopic mass once. Isotopic profiles are derived lazily from that
 * mass or from the elemental composition. String keys built from protein names, sequences and
 * modification names serve for grouping. Replacing a peptide or modification later does not
 * refresh the stored mass until UpdateMonoisotopicMass is called.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// Creates a new cross-link object with possible @mass modifications.
    /// </summary>
    /// <since>1.0</since>
    [DataContract(IsReference = true)]
    [DebuggerDisplay("XL Peptide id = {ID} a = {AlphaPeptide} b = {BetaPeptide} z = {Charge} type = {Type}")]
    public class CrossLinkPeptide : DerivableDataContractReferenceBase, IMonoIsotopicMass
    {
        /// <summary>
        /// Returned by GetLabelForPeptide when the given peptide's Id matches the alpha or beta
        /// peptide.
        /// </summary>
        public const string AlphaPeptideLabel = "α";
        public const string BetaPeptideLabel = "β";

        /// <summary>
        /// Backing cache for TheoreticalIsotopicProfile; it can also be assigned directly through
        /// the setter.
        /// </summary>
        private IsotopicProfile theoreticalProfile;
        /// <summary>
        /// Cache for EMassTheoreticIsotopicProfile, filled on first read and not reset anywhere in
        /// this class.
        /// </summary>
        private IsotopicProfile emassTheoreticalProfile;

        #region default constructor

        /// <summary>
        /// Leaves every property at its default, so AlphaPeptide is null and MonoIsotopicMass is 0
        /// until they are set; members that dereference AlphaPeptide would throw on such an
        /// instance.
        /// </summary>
        public CrossLinkPeptide()
        {
        }

        /// <summary>
        /// Goes through the full constructor, so validation and peptide ordering run again and the
        /// mass is recomputed. ID, PeptidePairID, Note, FDRClass and the cached profiles are not
        /// carried over and start at their defaults.
        /// </summary>
        public CrossLinkPeptide(CrossLinkPeptide toClone)
            : this(toClone.AlphaPeptide, toClone.BetaPeptide, toClone.CrossLinker, toClone.MassModification, toClone.SecondaryMassModification, toClone.TertiaryMassModification, toClone.Charge, toClone.Type)
        {
        }
        #endregion

        #region  constructors

        /// <summary>
        /// Creates a non-modified cross-link object.
        /// </summary>
        /// <since>1.0</since>
        public CrossLinkPeptide(Peptide alphaPeptide, Peptide betaPeptide, CrossLinker linker, MassModification mainModification, int charge, CrossLinkType type)
            : this(alphaPeptide, betaPeptide, linker, mainModification, null, null, charge, type)
        {
        }

        /// <summary>
        /// Same as the full constructor with no tertiary modification.
        /// </summary>
        public CrossLinkPeptide(Peptide alphaPeptide, Peptide betaPeptide, CrossLinker linker, MassModification mainModification, MassModification secondaryModification, int charge, CrossLinkType type)
            : this(alphaPeptide, betaPeptide, linker, mainModification, secondaryModification, null, charge, type)
        {
        }

        /// <since>1.0</since>
        public CrossLinkPeptide(Peptide alphaPeptide, Peptide betaPeptide, CrossLinker linker, MassModification mainModification, MassModification secondaryModification, MassModification tertiaryModification, int charge, CrossLinkType type)
            : this()
        {
            // Alpha is required for every type; beta may be null unless the type is CrossLinked.
            if (alphaPeptide == null)
            {
                throw new ArgumentException("Alpha peptide cannot be null.", "alphaPeptide");
            }

            // Every linked type needs a main modification, because GetMonoisotopicMass and
            // ElementalComposition read it without a null check for any type other than
            // Free.
            if (type != CrossLinkType.Free && mainModification == null)
            {
                throw new ArgumentException("A crosslink peptide of type '" + type + "' must have a mass modification. Mass modification is missing.", "type");
            }

            // Only CrossLinked is checked for a missing beta here, although the mass and
            // composition code also reads beta for CrossLinkedPlusDeadEnd.
            if (type == CrossLinkType.CrossLinked && betaPeptide == null)
            {
                throw new ArgumentException("A crosslink peptide of type '" + type + "' must have both peptides. One (or both) of them is/are null.", "type");
            }
            
              
            // The secondary modification is mandatory only for CrossLinkedPlusDeadEnd; for
            // CleavedCrossLink it is optional, and both mass and composition branch on whether it
            // is present.
            if (type == CrossLinkType.CrossLinkedPlusDeadEnd && secondaryModification == null)
            {
                throw new ArgumentException("A crosslink peptide of type '" + type + "' must have a secondary (dead end) mass modification. Secondary mass modification is missing.", "type");
            }
            

            // The arguments are stored first and then possibly swapped, so the caller's alpha and
            // beta roles are not guaranteed to survive.
            AlphaPeptide = alphaPeptide;
            BetaPeptide = betaPeptide;

            if (BetaPeptide != null)
            {
                // The longer sequence becomes alpha. For example, given alpha "PEPK" and beta
                // "PEPTIDEK", the lengths 4 and 8 cause a swap, so alpha becomes "PEPTIDEK".
                if (AlphaPeptide.Sequence.Length < BetaPeptide.Sequence.Length)
                {
                    var peptideSwap = BetaPeptide;
                    var betaPeptideSwap = AlphaPeptide;
                    AlphaPeptide = peptideSwap;
                    BetaPeptide = betaPeptideSwap;
                }
                else if (AlphaPeptide.Sequence.Length == BetaPeptide.Sequence.Length)
                {
                    // With equal lengths, both sequences are scored with the same utility call at
                    // charge 1. The order is settled by that mass, then by ordinal sequence
                    // comparison, then by each peptide's own MonoIsotopicMass.
                    var alpha = PeptideUtility.GetMonoIsotopicMassFromAminoAcidSequenceCharged(AlphaPeptide.Sequence, 1, 18.0105633);
                    var beta = BetaPeptide != null ? PeptideUtility.GetMonoIsotopicMassFromAminoAcidSequenceCharged(BetaPeptide.Sequence, 1, 18.0105633) : 0.0;
                    // The heavier sequence by this calculation becomes alpha.
                    if (alpha < beta)
                    {
                        var peptideSwap = BetaPeptide;
                        var betaPeptideSwap = AlphaPeptide;
                        AlphaPeptide = peptideSwap;
                        BetaPeptide = betaPeptideSwap;
                    }
                    else if (alpha.CompareTo(beta) == 0 && String.Compare(AlphaPeptide.Sequence, BetaPeptide.Sequence, StringComparison.Ordinal) < 0)
                    {
                        var peptideSwap = BetaPeptide;
                        var betaPeptideSwap = AlphaPeptide;
                        AlphaPeptide = peptideSwap;
                        BetaPeptide = betaPeptideSwap;
                    }
                    else if (alpha.CompareTo(beta) == 0 && String.Compare(AlphaPeptide.Sequence, BetaPeptide.Sequence, StringComparison.Ordinal) == 0)
                    {
                        // The sequences are identical here, so the peptide with the larger stored
                        // mass becomes alpha. Equal values leave the original order.
                        if (AlphaPeptide.MonoIsotopicMass < BetaPeptide.MonoIsotopicMass)
                        {
                            var peptideSwap = BetaPeptide;
                            var betaPeptideSwap = AlphaPeptide;
                            AlphaPeptide = peptideSwap;
                            BetaPeptide = betaPeptideSwap;
                        }
                    }
                }
            }

            // Everything is assigned after the swap because GetMonoisotopicMass, called last,
            // reads the final peptides, modifications, Type and Charge.
            MassModification = mainModification;
            SecondaryMassModification = secondaryModification;
            TertiaryMassModification = tertiaryModification;
            CrossLinker = linker;
            
            Charge = charge;
            Type = type;

            // The mass is computed only here and in UpdateMonoisotopicMass. Later property
            // assignments leave it unchanged.
            MonoIsotopicMass = GetMonoisotopicMass();
        }
        #endregion

        

        #region Properties
        [DataMember(Order = 1)]
        public virtual Peptide AlphaPeptide { get; private set; }

        [DataMember(Order = 2)]
        public virtual MassModification MassModification { get; set; }

        [DataMember(Order = 3)]
        public virtual CrossLinker CrossLinker { get; set; }

        [DataMember(Order = 4)]
        public virtual Peptide BetaPeptide { get; private set; }

        [DataMember(Order = 5)]
        public virtual int Charge { get; private set; }

        [DataMember(Order = 6)]
        public virtual CrossLinkType Type { get; private set; }

        [DataMember(Order = 8)]
        public virtual double MonoIsotopicMass { get; private set; }

        [DataMember(Order = 9)]
        public virtual IsotopicProfile TheoreticalIsotopicProfile 
        { 
            get
            {
                if (theoreticalProfile == null || theoreticalProfile.IsEmpty || theoreticalProfile.SumOfIsotopicPeakIntensities > 0.0)
                {
                    // Computed from the stored MonoIsotopicMass and Charge, so a mass that was not
                    // refreshed after a change produces a profile for the old mass.
                    theoreticalProfile = new SelvaTor.Processing.Steps.Algorithms.PoissonIsotopicDistributionPredictor().GetIsotopicDistribution(MonoIsotopicMass, Charge, 0.01, 3);
                }
                
                return theoreticalProfile;
            }
            set
            {
                theoreticalProfile = value;
            }            
        }

        [JsonIgnore]
        public virtual IsotopicProfile EMassTheoreticIsotopicProfile
        {
            get
            {
                // Computed once; later changes to peptides, modifications or Charge do not rebuild
                // it.
                if (emassTheoreticalProfile == null)
                {
                    // Missing modifications contribute 0. For example, a main offset of 1.0 with
                    // no secondary and a tertiary offset of 0.5 gives a combined offset of 1.5.
                    var alphaMass = this.MassModification?.MonoisotopicMassOffset ?? 0;
                    var betaMass = this.SecondaryMassModification?.MonoisotopicMassOffset ?? 0;
                    var tertMass = this.TertiaryMassModification?.MonoisotopicMassOffset ?? 0;
                    // The composition already includes the modification formulas and Charge
                    // hydrogens; the summed offsets are passed to the utility as a separate
                    // argument.
                    emassTheoreticalProfile = PeptideUtility.GetIsotopicProfile(this.ElementalComposition, this.Charge, alphaMass + betaMass + tertMass);
                }
                return emassTheoreticalProfile;
            }
        }


        [DataMember(Order = 10)]
        public virtual int ID { get; set; }

        [DataMember(Order = 13)]
        public virtual int PeptidePairID { get; set; }

        [DataMember(Order = 11)]
        public virtual string Note { get; set; }

        [DataMember(Order = 12)]
        public virtual MassModification SecondaryMassModification { get; set; }

        [DataMember(Order = 13)]
        public virtual int FDRClass { get; set; }

        [DataMember(Order = 14)]
        public virtual MassModification TertiaryMassModification { get; set; }
        #endregion

        #region methods
        /// <summary>
        /// Without swap, "&amp;" stands in for a missing beta or beta protein; with swap, beta and
        /// its protein must exist. For example, alpha protein A and beta protein B give "A_B", or
        /// "B_A" when swapped, and "A_&amp;" when there is no beta.
        /// </summary>
        public virtual string ProteinKey(bool swap = false)
        {
            if (swap)
            {
                return BetaPeptide.Protein.Name + "_" + AlphaPeptide.Protein.Name;
            }
            else
            {
                string complement = BetaPeptide?.Protein?.Name ?? "&";
                return AlphaPeptide.Protein.Name + "_" + complement;
            }
        }

        /// <summary>
        /// A modified peptide pair, orientation specfic
        /// </summary>
        public virtual string ModifiedPeptidePairKey(bool includeTertiary = true)
        {
            // Returns exactly the PeptideKey for the same flag.
            return PeptideKey(includeTertiary);
        }

        /// <summary>
        /// NON Charge specific peptide key
        /// </summary>
        public virtual string PeptideKey(bool includeTertiary=true)
        {
            // Each slot has its own placeholder so a missing part still shows in its position.
            // Example: protein key "P1_&", alpha "PEPK", modification "M1", nothing else gives
            // "P1_&_PEPK_M1_[_._,".
            string alpha = AlphaPeptide.ModifiedSequence;
            string beta = BetaPeptide?.ModifiedSequence ?? "[";
            string mod = MassModification?.Name ?? ":";
            string sec = SecondaryMassModification?.Name ?? ".";
            // The conditional binds looser than ??, so with includeTertiary false the slot is
            // empty and the key ends "_" instead of "_,".
            string tert = includeTertiary ? TertiaryMassModification?.Name ?? "," : "";

            return $"{ProteinKey()}_{alpha}_{mod}_{beta}_{sec}_{tert}";
        }

        public virtual string ChargedPeptideKey(bool separateTertiary=true)
        {
            // Appends this object's own Charge, so the same pair at charges 2 and 3 gives keys
            // ending "_2" and "_3".
            return $"{PeptideKey(separateTertiary)}_{this.Charge}";
        }

        /// <summary>
        /// Builds the key for another charge state from a template without creating a new object.
        /// </summary>
        public static string ChargedPeptideKey(CrossLinkPeptide template, int z, bool separateTertiary = true)
        {
            return $"{template.PeptideKey(separateTertiary)}_{z}";
        }

        public virtual string UniquePeptidePairKey()
        {
            // Ignores modifications and charge, so all modification and charge variants of one
            // peptide pair share this key; "+" marks a missing beta.
            string alpha = AlphaPeptide.Sequence;
            string beta = BetaPeptide?.Sequence ?? "+";

            return $"{ProteinKey()}_{alpha}_{beta}";
        }

        public virtual string MassModificationsStringRepresentation
        {
            get
            {
                // For example, main "M1" with secondary "M2" and no tertiary gives "M1(+M2)". A
                // missing main modification leaves the start empty.
                return (MassModification?.Name ?? string.Empty) +
                    (SecondaryMassModification != null ? "(+" + SecondaryMassModification.Name + ")" : string.Empty) +
                    (TertiaryMassModification != null ? "(+" + TertiaryMassModification.Name + ")" : string.Empty);
            }
        }

        public virtual bool IsCrosslinked
        {
            get
            {
                // DeadEnd, Free and any other type not listed here count as not cross-linked.
                return Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd || Type == CrossLinkType.SelfLinked || Type == CrossLinkType.CleavedCrossLink;
            }
        }

        public virtual bool IsDecoy
        {
            get
            {
                // A single decoy component, whether a peptide or a modification, marks the whole
                // match as decoy.
                return
                    AlphaPeptide.IsDecoy ||
                    (BetaPeptide?.IsDecoy ?? false) ||
                    (MassModification?.IsDecoy ?? false) ||
                    (SecondaryMassModification?.IsDecoy ?? false) ||
                    (TertiaryMassModification?.IsDecoy ?? false);
            }
        }
        #endregion

        public virtual string GetLabelForPeptide(Peptide peptide)
        {
            // Matches by Id, not by reference, and alpha is checked first, so if both peptides
            // share an Id the alpha label is returned.
            if (peptide.Id.Equals(AlphaPeptide.Id))
            {
                return AlphaPeptideLabel;
            }

            if (this.BetaPeptide != null)
            {
                if (peptide.Id.Equals(BetaPeptide.Id))
                {
                    return BetaPeptideLabel;
                }
            }
            // A peptide that is neither alpha nor beta gets an empty label.
            return string.Empty;
        }

        public override string ToString() =>
            $@"CrossLinkedPeptide Type = {Type} Alpha-Peptide = {AlphaPeptide} " +
            $@"Beta-Peptide = {BetaPeptide} CrossLinker = {CrossLinker} " +
            $@"MonoIsotopicMass = {MonoIsotopicMass} Z = {Charge}";

        /// <summary>
        /// Rebuilt on every read from the current properties. Free adds only alpha and tertiary;
        /// linked types add the main modification; CrossLinked types add beta;
        /// CrossLinkedPlusDeadEnd, or CleavedCrossLink with a secondary, adds the secondary
        /// formula.
        /// </summary>
        public virtual MolecularFormula ElementalComposition
        {
            get
            {
                var alphaComposition = PeptideUtility.GetMolecularFormulaFromPeptideUncharged(AlphaPeptide);

                var modFormula = MolecularFormula.Empty;
                var betaFormula = MolecularFormula.Empty;
                var secondaryFormula = MolecularFormula.Empty;
                var tertiaryFormula = TertiaryMassModification?.MolecularFormula ?? MolecularFormula.Empty;

                if (Type != CrossLinkType.Free)
                {
                    modFormula = MassModification.MolecularFormula;
                    if (Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                    {
                        betaFormula = PeptideUtility.GetMolecularFormulaFromPeptideUncharged(BetaPeptide);
                    }
                    if (Type == CrossLinkType.CrossLinkedPlusDeadEnd || (Type == CrossLinkType.CleavedCrossLink && SecondaryMassModification != null))
                    {
                        secondaryFormula = SecondaryMassModification.MolecularFormula;
                    }
                }

                // A single-entry map from hydrogen to Charge; for Charge 3 it adds three hydrogens
                // to the merged formula.
                var h = new[]
                            {
                                new
                                {
                                    key = Element.Hydrogen,
                                    value = (double)Charge
                                }
                            }.ToDictionary(s => s.key, s => s.value);

                return MolecularFormula.Merge(alphaComposition, modFormula, betaFormula, secondaryFormula, tertiaryFormula, new MolecularFormula(h));
            }
        }

        /// <summary>
        /// Compares peptides by Id and modifications and linker by name, with a missing beta
        /// treated as Id -1. The Double.Epsilon tolerance means the two masses must be practically
        /// identical.
        /// </summary>
        public virtual bool EquivalentTo(CrossLinkPeptide b)
        {
            return
                AlphaPeptide.Id == b.AlphaPeptide.Id &&
                Charge == b.Charge &&
                Type == b.Type &&

                (BetaPeptide?.Id ?? -1) == (b.BetaPeptide?.Id ?? -1) &&
                Math.Abs(MonoIsotopicMass - b.MonoIsotopicMass) < Double.Epsilon &&

                (MassModification?.Name ?? "_free") == (b.MassModification?.Name ?? "_free") &&
                (SecondaryMassModification?.Name ?? "") == (b.SecondaryMassModification?.Name ?? "") &&
                (TertiaryMassModification?.Name ?? "") == (b.TertiaryMassModification?.Name ?? "") &&
                (CrossLinker?.Name ?? "") == (b.CrossLinker?.Name ?? "");
        }

        /// <summary>
        /// A multiply-add hash, seeded with 17 and multiplied by 23 at each step, covering type,
        /// charge, modifications, masses, Ids, sequences, binding sites and protein names.
        /// </summary>
        public virtual int WeakHash()
        {
            unchecked // Overflow is fine, just wrap
            {
                int hashcode = 17;
                hashcode = hashcode * 23 + Type.GetHashCode();
                hashcode = hashcode * 23 + Charge.GetHashCode();
                hashcode = (hashcode * 23 + MassModification?.GetHashCode()) ?? 0;
                hashcode = hashcode * 23 + (SecondaryMassModification?.GetHashCode() ?? 0);
                hashcode = hashcode * 23 + (TertiaryMassModification?.GetHashCode() ?? 0);
                // Masses are rounded to 6 decimals so that tiny floating-point differences do not
                // change the hash.
                hashcode = hashcode * 23 + Math.Round(MonoIsotopicMass, 6).GetHashCode();
                hashcode = hashcode * 23 + AlphaPeptide.Id.GetHashCode();
                hashcode = (hashcode * 23 + BetaPeptide?.Id.GetHashCode()) ?? 0;
                hashcode = hashcode * 23 + Math.Round(AlphaPeptide.MonoIsotopicMass, 6).GetHashCode();
                hashcode = hashcode * 23 + Math.Round(BetaPeptide?.MonoIsotopicMass ?? 0.0, 6).GetHashCode();
                hashcode = hashcode * 23 + AlphaPeptide.Sequence.GetHashCode();
                hashcode = (hashcode + BetaPeptide?.Sequence.GetHashCode()) ?? 0;
                hashcode = (hashcode * 23 + CrossLinker?.BindingSites1?.GetHashCode()) ?? 0;
                hashcode = (hashcode * 23 + CrossLinker?.BindingSites2?.GetHashCode()) ?? 0;
                hashcode = hashcode * 23 + (AlphaPeptide?.Protein?.Name?.GetHashCode() ?? 0);
                hashcode = hashcode + (BetaPeptide?.Protein?.Name?.GetHashCode() ?? 0);
                return hashcode;
            }
        }

        /// <summary>
        /// A missing beta always means false. Decoy protein names lose their decoy prefix first, so
        /// a decoy and its target compare as the same protein.
        /// </summary>
        public virtual bool InterProteinStatus
        {
            get
            {
                if (BetaPeptide == null)
                {
                    return false;
                }

                // Assumes each decoy protein name starts with the decoy prefix and is at least
                // that long; a shorter name makes Substring throw.
                string cleanSeqAlpha = AlphaPeptide.IsDecoy ? AlphaPeptide.Protein.Name.Substring(Constants.DecoyPrefix.Length) : AlphaPeptide.Protein.Name;
                string cleanSeqBeta = BetaPeptide.IsDecoy ? BetaPeptide.Protein.Name.Substring(Constants.DecoyPrefix.Length) : BetaPeptide.Protein.Name;

                // Different cleaned protein names return true without looking at positions.
                if (cleanSeqAlpha != cleanSeqBeta)
                {
                    return true;
                }
                else
                {
                    if (BetaPeptide.IsDecoy == AlphaPeptide.IsDecoy)
                    {
                        // Two inclusive ranges overlap when either start lies inside the other.
                        // For example, alpha 10 to 19 and beta 15 to 30 overlap because beta's
                        // start 15 falls within 10 to 19.
                        return ((BetaPeptide.AminoAcidStart <= AlphaPeptide.AminoAcidStart
                                 && AlphaPeptide.AminoAcidStart <= BetaPeptide.AminoAcidStop)
                                || (AlphaPeptide.AminoAcidStart <= BetaPeptide.AminoAcidStart
                                    && BetaPeptide.AminoAcidStart <= AlphaPeptide.AminoAcidStop));
                    }
                    else
                    {
                        // location of alpha residue in beta frame
                        if (AlphaPeptide.IsDecoy)
                        {
                            // The decoy peptide's range is mirrored into the target frame, each
                            // position p to length minus p plus one. For example, in a protein of
                            // length 100, residues 10 to 19 map to 82 to 91.
                            var start = AlphaPeptide.Protein.Sequence.Length - AlphaPeptide.AminoAcidStop + 1;
                            var stop = AlphaPeptide.Protein.Sequence.Length - AlphaPeptide.AminoAcidStart + 1;
                            // The mirrored alpha range is tested against beta in the target frame.
                            // For example, a mirrored range of 82 to 91 and beta 85 to 95 overlap
                            // because 85 falls within 82 to 91.
                            return ((BetaPeptide.AminoAcidStart <= start
                                     && start <= BetaPeptide.AminoAcidStop)
                                    || (start <= BetaPeptide.AminoAcidStart
                                        && BetaPeptide.AminoAcidStart <= stop));
                        }
                        else // location of beta residue in alpha frame
                        {
                            // Here beta is the decoy, so its range is mirrored into alpha's frame
                            // using the same length-based formula.
                            var start = BetaPeptide.Protein.Sequence.Length - BetaPeptide.AminoAcidStop + 1;
                            var stop = BetaPeptide.Protein.Sequence.Length - BetaPeptide.AminoAcidStart + 1;
                            return ((AlphaPeptide.AminoAcidStart <= start && start <= AlphaPeptide.AminoAcidStop) ||
                                    (start <= AlphaPeptide.AminoAcidStart && AlphaPeptide.AminoAcidStart <= stop));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without beta or when the cleaned protein names differ. Otherwise it
        /// applies the same range-overlap test as InterProteinStatus, mirroring a decoy range when
        /// exactly one peptide is decoy.
        /// </summary>
        public virtual bool IsHomotypicInterLink
        {
            get
            {
                if (BetaPeptide == null)
                {
                    return false;
                }

                string cleanSeqAlpha = AlphaPeptide.IsDecoy ? AlphaPeptide.Protein.Name.Substring(Constants.DecoyPrefix.Length) : AlphaPeptide.Protein.Name;
                string cleanSeqBeta = BetaPeptide.IsDecoy ? BetaPeptide.Protein.Name.Substring(Constants.DecoyPrefix.Length) : BetaPeptide.Protein.Name;

                // Ordinal comparison of the names after the decoy prefix has been stripped.
                if (String.CompareOrdinal(cleanSeqAlpha, cleanSeqBeta) != 0)
                {
                    return false;
                }
                else
                {
                    if (BetaPeptide.IsDecoy == AlphaPeptide.IsDecoy)
                    {
                        return ((BetaPeptide.AminoAcidStart <= AlphaPeptide.AminoAcidStart
                                 && AlphaPeptide.AminoAcidStart <= BetaPeptide.AminoAcidStop)
                                || (AlphaPeptide.AminoAcidStart <= BetaPeptide.AminoAcidStart
                                    && BetaPeptide.AminoAcidStart <= AlphaPeptide.AminoAcidStop));
                    }
                    else
                    {
                        // location of alpha residue in beta frame
                        if (AlphaPeptide.IsDecoy)
                        {
                            // The decoy range is mirrored into the target frame, each position p
                            // to length minus p plus one.
                            var start = AlphaPeptide.Protein.Sequence.Length - AlphaPeptide.AminoAcidStop + 1;
                            var stop = AlphaPeptide.Protein.Sequence.Length - AlphaPeptide.AminoAcidStart + 1;
                            return ((BetaPeptide.AminoAcidStart <= start
                                     && start <= BetaPeptide.AminoAcidStop)
                                    || (start <= BetaPeptide.AminoAcidStart
                                        && BetaPeptide.AminoAcidStart <= stop));
                        }
                        else // location of beta residue in alpha frame
                        {
                            // The beta decoy range is mirrored into alpha's frame before the
                            // overlap test.
                            var start = BetaPeptide.Protein.Sequence.Length - BetaPeptide.AminoAcidStop + 1;
                            var stop = BetaPeptide.Protein.Sequence.Length - BetaPeptide.AminoAcidStart + 1;
                            return ((AlphaPeptide.AminoAcidStart <= start && start <= AlphaPeptide.AminoAcidStop) ||
                                    (start <= AlphaPeptide.AminoAcidStart && AlphaPeptide.AminoAcidStart <= stop));
                        }
                    }
                }
            }
        }

        #region Protected/Private methods

        /// <summary>
        /// Sums the uncharged parts that the Type includes and converts the total to a charged mass
        /// at Charge. For example, a CrossLinked match with alpha 1000, beta 800, main modification
        /// 100 and no tertiary passes 1900 to GetChargedMass.
        /// </summary>
        private double GetMonoisotopicMass()
        {
            // The tertiary modification is added for every type and counts as 0 when absent.
            var tertiaryMass = TertiaryMassModification?.MonoisotopicMass ?? 0;

            switch (Type)
            {
                // Self-links and dead ends are one peptide plus the main modification.
                case CrossLinkType.SelfLinked:
                case CrossLinkType.DeadEnd:
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + MassModification.MonoisotopicMass + tertiaryMass, Charge);
                // A cleaved link adds the secondary modification only when one is present.
                case CrossLinkType.CleavedCrossLink:
                    return SecondaryMassModification == null ?
                        PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + MassModification.MonoisotopicMass + tertiaryMass, Charge) :
                        PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + MassModification.MonoisotopicMass + SecondaryMassModification.MonoisotopicMass + tertiaryMass, Charge);
                case CrossLinkType.CrossLinked:
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + MassModification.MonoisotopicMass + PeptideUtility.GetUnchargedMonoIsotopicMass(BetaPeptide) + tertiaryMass, Charge);
                case CrossLinkType.CrossLinkedPlusDeadEnd:
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + MassModification.MonoisotopicMass + PeptideUtility.GetUnchargedMonoIsotopicMass(BetaPeptide) + SecondaryMassModification.MonoisotopicMass + tertiaryMass, Charge);
                default:
                    // Free and any unlisted type use alpha and tertiary only, so no main
                    // modification is needed.
                    return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMonoIsotopicMass(AlphaPeptide) + tertiaryMass, Charge);
            }
        }

        /// <summary>
        /// Call this after replacing peptides or modifications, since their setters do not update
        /// the mass; the cached isotopic profiles are not cleared.
        /// </summary>
        public virtual void UpdateMonoisotopicMass()
        {
            MonoIsotopicMass = GetMonoisotopicMass();
        }

        /// <summary>
        /// Replaces alpha directly without validation or reordering, so afterwards alpha may be the
        /// shorter or lighter peptide.
        /// </summary>
        public virtual void UpdateAlphaPeptideReference(Peptide newAlpha)
        {
            UpdatePeptideReference(newAlpha);
        }

        public virtual void UpdateBetaPeptideReference(Peptide newBeta)
        {
            UpdatePeptideReference(newBeta, true);
        }
        
        private void UpdatePeptideReference(Peptide peptide, bool isBeta = false)
        {
            if (isBeta)
            {
                // A new beta is accepted only if one already exists or the type needs one. For
                // example, a DeadEnd with no beta ignores the call silently.
                if (BetaPeptide != null || Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd)
                {
                    BetaPeptide = peptide;
                }
            }
            else
            {
                // Alpha is replaced unconditionally, even with null, which later members would
                // dereference.
                AlphaPeptide = peptide;
            }
        }

        #endregion
    }    
}
