/*
 * Models a fragment ion of a precursor molecule, holding its sequence span, ion type, modification
 * data and source protein. Most flags and labels are derived from Type through IonTypes. Masses
 * are converted through PeptideUtility from the inherited MonoIsotopicMass and Charge. The copy
 * constructor gives the copy its own list of modification sites, and deserialization restores
 * Protein from a Peptide precursor when it was not stored.
 */
using SelvaTor.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract(IsReference = true)]
    public class FragmentIon : Molecule
    {
        public FragmentIon() 
        {
            ElementalModificationSites = new List<Tuple<int, AminoAcidModificationRule>>();
        }

        /// <summary>
        /// Protein is taken from the precursor only when that precursor is a Peptide; other
        /// molecules leave Protein null.
        /// </summary>
        public FragmentIon(Molecule peptide) : this()
        {
            Precursor = peptide;
            if (peptide is Peptide)
            {
                Protein = (peptide as Peptide).Protein;
            }
        }

        public FragmentIon(Protein protein) : this()
        {
            Protein = protein;
            ElementalModificationSites = new List<Tuple<int, AminoAcidModificationRule>>();
        }

        /// <summary>
        /// The sites are rebuilt as a new list of new tuples, each holding its rule's Clone(), so
        /// adding or removing sites on the copy leaves the original's list untouched; Protein is
        /// the same reference.
        /// </summary>
        public FragmentIon(FragmentIon toCopy) : base(toCopy)
        {
            Number = toCopy.Number;
            Sequence = toCopy.Sequence;
            AminoAcidStart = toCopy.AminoAcidStart;
            AminoAcidStop = toCopy.AminoAcidStop;
            Type = toCopy.Type;
            ElementalModification = toCopy.ElementalModification;
            Protein = toCopy.Protein;
            ElementalModificationSites = toCopy.ElementalModificationSites.Select(t => new Tuple<int, AminoAcidModificationRule>(t.Item1, t.Item2.Clone())).ToList();
        }

        [DataMember(Order = 1)]
        public virtual int Number { get; set; }

        [DataMember(Order = 2)]
        public virtual string Sequence { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        public virtual int AminoAcidStart { get; set; } = -1;

        [DataMember(Order = 4)]
        public virtual int AminoAcidStop { get; set; } = -1;

        [DataMember(Order = 5)]
        public virtual IonType Type { get; set; }

        [DataMember(Order = 6)]
        public virtual string ElementalModification { get; set; } = string.Empty;

        [DataMember(Order = 7)]
        public virtual List<Tuple<int, AminoAcidModificationRule>> ElementalModificationSites { get; set; } = new List<Tuple<int, AminoAcidModificationRule>>();

        [DataMember(Order = 8)]
        public virtual Protein Protein { get; set; }

        [DataMember(Order = 9)]
        public virtual string ElementalComposition { get; set; }

        public virtual bool IsForwardIon
        {
            get { return IonTypes.IsForwardIon(Type); }
        }

        public virtual bool IsBackwardIon
        {
            get { return IonTypes.IsBackwardIon(Type); }
        }

        /// <summary>
        /// Type is read as two two-bit fields, bits 0-1 (Type &amp; 3) and bits 4-5 ((Type &amp;
        /// 48) &gt;&gt; 4); a value of 1 in either field means water loss. Example: Type 18 has 2
        /// in bits 0-1 and 1 in bits 4-5, so H2OLoss and NH3Loss are both true.
        /// </summary>
        public virtual bool H2OLoss
        {
            get { return ((byte)Type & 3) == 1 || ((byte)Type & 48) >> 4 == 1; }
        }

        /// <summary>
        /// A value of 2 or 3 in either two-bit field reads as ammonia loss.
        /// </summary>
        public virtual bool NH3Loss
        {
            get { return ((byte)Type & 3) > 1 || ((byte)Type & 48) >> 4 > 1; }
        }

        public virtual bool IsParentIon
        {
            get { return IonTypes.IsParentIon(Type); }
        }

        public virtual bool IsInternalIon
        {
            get { return IonTypes.IsInternalIon(Type); }
        }

        public virtual bool HasModifications
        {
            // True when either the composition string or the site list carries a modification; the
            // null-conditional keeps a null site list from throwing.
            get { return !string.IsNullOrEmpty(ElementalModification) || ElementalModificationSites?.Count > 0; }
        }

        public virtual double UnchargedMass
        {
            get { return PeptideUtility.GetUnchargedMass(MonoIsotopicMass, Charge); }
        }

        /// <summary>
        /// Converts the stored mass from the current Charge to desiredCharge.
        /// </summary>
        public virtual double GetMonoIsotopicMassForCharge(int desiredCharge)
        {
            return PeptideUtility.GetChargedMassFromDifferentCharge(MonoIsotopicMass, Charge, desiredCharge);
        }

        /// <summary>
        /// Builds a label from the strings returned by IonTypes.ToStringsTuple. An internal ion
        /// with both labels shows the forward label and mod, then its residue and start (one
        /// residue) or its start-stop range in brackets, then the backward label, mod and charge.
        /// Backward ions use the backward label, and all others use the forward label. Example: a
        /// forward ion with label "B", number 4, mod label "H2O" and Charge 2 gives "b4(-H2O)+2".
        /// Parent ions omit the number, and the charge is omitted when includeCharge is false or
        /// Charge is 0 or less.
        /// </summary>
        public virtual string GetIdentifierLabel(bool includeCharge = true, bool includeMod = true)
        {
            var number = IonTypes.IsParentIon(Type) ? string.Empty : Number.ToString();
            var charge = includeCharge && Charge > 0 ? "+" + Charge : string.Empty;
            var (ionTypeLabel, modLabel, backwardIonLabel, backwardModLabel) = IonTypes.ToStringsTuple(Type);
            modLabel = includeMod && !string.IsNullOrEmpty(modLabel) ? "(-" + modLabel + ")" : string.Empty;
            backwardModLabel = includeMod && !string.IsNullOrEmpty(backwardModLabel) ? "(-" + backwardModLabel + ")" : string.Empty;
            if (IsInternalIon && !(string.IsNullOrEmpty(ionTypeLabel) || string.IsNullOrEmpty(backwardIonLabel)))
            {
                if (Sequence.Length == 1)
                {
                    return string.Format("{0}{1}[{2}{3}]{4}{5}{6}", ionTypeLabel.ToLower(), modLabel, Sequence, AminoAcidStart, backwardIonLabel.ToLower(), backwardModLabel, charge);
                }
                else
                {
                    return string.Format("{0}{1}[{2}-{3}]{4}{5}{6}", ionTypeLabel.ToLower(), modLabel, AminoAcidStart, AminoAcidStop, backwardIonLabel.ToLower(), backwardModLabel, charge);
                }
            }
            else if (IsBackwardIon)
            {
                return backwardIonLabel.ToLower() + number + backwardModLabel + charge;
            }
            else
            {
                return ionTypeLabel.ToLower() + number + modLabel + charge;
            }
        }

        /// <summary>
        /// Runs after data-contract deserialization, so a fragment stored without its Protein still
        /// gets it through a Peptide precursor.
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            if (Protein == null && Precursor is Peptide)
            {
                Protein = (Precursor as Peptide).Protein;
            }
        }
    }
}
