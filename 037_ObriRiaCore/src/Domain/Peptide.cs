/*
 * Extends Molecule with a peptide's protein, span, flanking residues, modifications, retention and
 * ion-mobility values and MS1 scores, serialized in DataMember order. Derived values (decoy
 * status, terminal coverage, neutral mass, modified sequence) are computed on every read from the
 * stored fields, not cached. ModifiedSequence feeds both ToString and Equals, so the rule titles
 * at each position take part in equality. GetHashCode uses only sequence, charge and span, all of
 * which Equals also compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// A peptide of a protein: its sequence, 1-based inclusive span in the protein, charge,
    /// monoisotopic m/z (see Molecule) and modifications, each at a 1-based residue position.
    /// </summary>
    [DataContract(IsReference = true)]
    [KnownType(typeof(FragmentIon))]
    [KnownType(typeof(List<Molecule>))]
    [KnownType(typeof(List<object>))]
    public class Peptide : Molecule
    {
        public Peptide()
        {
        }

        /// <summary>
        /// The base copy constructor takes the Molecule part and the lines below copy the fields
        /// listed. The site list is rebuilt as a new List, so adding or removing sites on the copy
        /// leaves the original's list alone. The site tuples, the Protein and the isoform list stay
        /// shared references.
        /// </summary>
        public Peptide(Peptide toCopy) : base(toCopy)
        {
            Sequence = toCopy.Sequence;
            Protein = toCopy.Protein;
            AminoAcidStart = toCopy.AminoAcidStart;
            AminoAcidStop = toCopy.AminoAcidStop;
            FlankNAminoAcid = toCopy.FlankNAminoAcid;
            FlankCAminoAcid = toCopy.FlankCAminoAcid;
            ModificationName = toCopy.ModificationName;
            ElementalModification = toCopy.ElementalModification;
            ElementalModificationSites = toCopy.ElementalModificationSites.ToList();
            IonMobility = toCopy.IonMobility;
            IonMobilityTolerance = toCopy.IonMobilityTolerance;
            RetentionTime = toCopy.RetentionTime;
            RetentionTimeVariance = toCopy.RetentionTimeVariance;
            Notes = toCopy.Notes;
            AlternativeProteinIsoforms = toCopy.AlternativeProteinIsoforms;
        }

        /// <summary>
        /// Defaults to empty, so ModifiedSequence on a new Peptide returns "".
        /// </summary>
        [DataMember(Order = 2)]
        public virtual string Sequence { get; set; } = string.Empty;

        [DataMember(Order = 3)]
        public virtual Protein Protein { get; set; }

        [DataMember(Order = 4)]
        public virtual int AminoAcidStart { get; set; }

        [DataMember(Order = 5)]
        public virtual int AminoAcidStop { get; set; }

        [DataMember(Order = 6)]
        public virtual string FlankNAminoAcid { get; set; }

        [DataMember(Order = 7)]
        public virtual string FlankCAminoAcid { get; set; }

        [DataMember(Order = 8)]
        public virtual string ModificationName { get; set; }

        [DataMember(Order = 9)]
        public virtual string ElementalModification { get; set; } = string.Empty;

        [DataMember(Order = 10)]
        public virtual List<Tuple<int, AminoAcidModificationRule>> ElementalModificationSites { get; set; } = new List<Tuple<int, AminoAcidModificationRule>>();

        [DataMember(Order = 11)]
        public virtual IList<Molecule> FragmentIonList { get; set; } = new List<Molecule>();

        [DataMember(Order = 12)]
        public virtual double IonMobility { get; set; }

        [DataMember(Order = 13)]
        public virtual double IonMobilityTolerance { get; set; }

        [DataMember(Order = 14)]
        public virtual double RetentionTime { get; set; }

        [DataMember(Order = 15)]
        public virtual double RetentionTimeVariance { get; set; }

        [DataMember(Order = 16)]
        public virtual string Notes { get; set; }

        [DataMember(Order = 17)]
        public virtual IList<object> IsotopeClusters { get; set; } = new List<object>();

        /// <summary>
        /// Other proteins holding the same peptide.
        /// </summary>
        [DataMember(Order = 18)]
        public virtual List<Protein> AlternativeProteinIsoforms { get; set; }

        [DataMember(Order = 19)]
        public virtual string ElementalComposition { get; set; }

        /// <summary>
        /// Scores of the peptide's MS1 signal, set by the HX routines; NaN until scored.
        /// </summary>
        [DataMember(Order = 20)]
        public virtual double MS1FitPValue { get; set; } = double.NaN;

        [DataMember(Order = 21)]
        public virtual double MS1Density { get; set; } = double.NaN;

        [DataMember(Order = 22)]
        public virtual double MS1TotalIntensity { get; set; } = double.NaN;

        public virtual bool IsDecoy
        {
            get { return Protein != null && Protein.IsDecoy; }
        }

        public virtual bool HasModifications
        {
            // A null site list counts as no sites: the null-conditional yields null, and null > 0
            // is false.
            get { return !string.IsNullOrEmpty(ElementalModification) || ElementalModificationSites?.Count > 0; }
        }

        public virtual bool HasVariableModifications
        {
            get { return ElementalModificationSites != null && ElementalModificationSites.Any(t => t.Item2.Type == AminoAcidModificationRuleType.Variable); }
        }

        public virtual bool ContainsProteinNTerminal
        {
            // A start of 0, the unset default, also counts as covering the protein N-terminus.
            get { return AminoAcidStart <= 1; }
        }

        public virtual bool ContainsProteinCTerminal
        {
            // With no Protein this is false. Otherwise a stop at or past the protein length
            // counts, e.g. Stop 120 on a 120-residue protein.
            get { return Protein != null && AminoAcidStop >= Protein.Sequence.Length; }
        }

        /// <summary>
        /// Neutral mass (MonoIsotopicMass is the m/z at Charge).
        /// </summary>
        public virtual double UnchargedMass
        {
            // Example: MonoIsotopicMass 500.0 at Charge 2 gives 1000.0 − 2 × ProtonMass, about
            // 997.985. At Charge 0 the stored value is returned as it is.
            get { return Charge == 0 ? MonoIsotopicMass : MonoIsotopicMass * Charge - Charge * Element.ProtonMass; }
        }

        /// <summary>
        /// The sequence with each modified residue followed by its rule titles in brackets, e.g.
        /// "PEPM[Oxidation]TIDE".
        /// </summary>
        public virtual string ModifiedSequence
        {
            get
            {
                var sites = ElementalModificationSites ?? new List<Tuple<int, AminoAcidModificationRule>>();
                var builder = new StringBuilder();
                for (var i = 0; i < Sequence.Length; i++)
                {
                    builder.Append(Sequence[i]);
                    // Scans every site for each residue, so the cost grows with length times site
                    // count. Titles are sorted so that two rules on one residue print in the same
                    // order whatever order they were added, e.g. K[Acetyl][Methyl]. A site whose
                    // position lies outside 1..Sequence.Length is never printed.
                    foreach (var site in sites.Where(s => s.Item1 == i + 1).OrderBy(s => s.Item2.Title))
                    {
                        builder.Append('[').Append(site.Item2.Title).Append(']');
                    }
                }
                return builder.ToString();
            }
        }

        public override bool Equals(object obj)
        {
            var other = obj as Peptide;
            if (other == null)
            {
                return false;
            }
            // Protein names are compared with null-safe access, so two peptides without a Protein
            // can be equal. A null and an empty ElementalModification also compare as equal.
            return Sequence == other.Sequence && Charge == other.Charge && AminoAcidStart == other.AminoAcidStart && AminoAcidStop == other.AminoAcidStop
                && (ElementalModification ?? string.Empty) == (other.ElementalModification ?? string.Empty)
                && ModifiedSequence == other.ModifiedSequence && Protein?.Name == other.Protein?.Name;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Only fields that Equals also compares go into the hash, so equal peptides get
                // equal hashes. unchecked lets the multiplications wrap instead of throwing in a
                // checked build.
                return ((((17 * 23) + (Sequence ?? string.Empty).GetHashCode()) * 23 + Charge) * 23 + AminoAcidStart) * 23 + AminoAcidStop;
            }
        }

        public override string ToString()
        {
            // Gives e.g. "PEPTIDE+2"; an uncharged peptide prints only its modified sequence.
            return ModifiedSequence + (Charge != 0 ? "+" + Charge : string.Empty);
        }
    }
}
