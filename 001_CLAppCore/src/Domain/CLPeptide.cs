/*
 * Models one peptide with its protein, position, charge, non-reagent modifications and matched
 * PSMs, and derives strings from that data. ElementalModifications and SequenceWithModifications
 * build display text from the modification list. GetUniqueHash joins the protein hash, position,
 * charge and modification details, then hashes the result with CryptoUtility.Sha256, so peptides
 * with equal field values give the same string. OnDeserialized restores an empty modification list
 * after loading, because the getters enumerate it without a null check.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace CLApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public class CLPeptide : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Database ID for peptide
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string Sequence { get; set; }

        [DataMember]
        public string FlankNAminoAcid { get; set; }

        [DataMember]
        public string FlankCAminoAcid { get; set; }

        [DataMember]
        public int Charge { get; set; }

        [DataMember]
        public int AminoAcidStart { get; set; }

        [DataMember]
        public int AminoAcidStop { get; set; }

        [DataMember]
        public Protein Protein { get; set; }

        /// <summary>
        /// Item1 is a zero-based index into Sequence; SequenceWithModifications compares it with
        /// each character position.
        /// </summary>
        [DataMember]
        public IList<Tuple<int, AminoAcidModificationRule>> NonReagentModifications { get; private set; } = new List<Tuple<int, AminoAcidModificationRule>>();

        /// <summary>
        /// List of PSM's identified for this peptide
        /// </summary>
        [DataMember]
        public IList<CLPSM> PSMs { get; private set; } = new List<CLPSM>();

        /// <summary>
        /// Concatenated compositions of the non-reagent modifications.
        /// </summary>
        public string ElementalModifications
        {
            get
            {
                if (!NonReagentModifications.Any())
                {
                    return "";
                }

                // Compositions are concatenated in list order with no separator between them.
                return string.Concat(NonReagentModifications.Select(mod => mod.Item2.Composition));
            }
        }

        /// <summary>
        /// Sequence string with each modified amino acid followed by its rounded mass like A(+16) e.g. ARVTIAS(+16)SSR
        /// </summary>
        public string SequenceWithModifications
        {
            get
            {
                if (!NonReagentModifications.Any())
                {
                    return Sequence;
                }

                StringBuilder sequenceWithModifications = new StringBuilder();
                // Several modifications at one index each append their own mass after that
                // residue; a modification whose index lies outside the sequence is never shown.
                for (int i = 0; i < Sequence.Length; i++)
                {
                    sequenceWithModifications.Append(Sequence[i]);
                    foreach (var mod in NonReagentModifications)
                    {
                        if (i == mod.Item1)
                        {
                            // The mass comes from parsing the composition and is rounded to whole
                            // units, so a mass of 15.995 appears as S(+16).
                            sequenceWithModifications.Append("(+" + Math.Round(new MolecularFormula(mod.Item2.Composition).MonoIsotopicMass, 0) + ")");     
                        }
                    }
                }

                return sequenceWithModifications.ToString();
            }
        }

        public string GetUniqueHash()
        {
            // The order of these values matters: reordering them changes every hash produced.
            object[] values = {GetProteinUniqueHash(), Sequence, Charge, AminoAcidStart, AminoAcidStop, ElementalModifications,
                GetModificationsUniqueHash()};
            return CryptoUtility.Sha256(string.Join("_", values));
        }

        public string GetProteinUniqueHash()
        {
            // Name and sequence are concatenated with no separator; a null Protein makes this
            // throw.
            return CryptoUtility.Sha256(Protein.Name + Protein.Sequence);
        }

        private string GetModificationsUniqueHash()
        {
            string concatenatedHashCode = string.Empty;
            foreach(var modification in NonReagentModifications)
            {
                // Each modification contributes its index, type, sites, terminal sites and title
                // joined by underscores, followed by a pipe, so listing the same modifications in
                // another order gives a different string.
                object[] values = {
                                   modification.Item1.ToString(),
                                   modification.Item2.Type,
                                   modification.Item2.Sites,
                                   modification.Item2.NTerminalSites,
                                   modification.Item2.CTerminalSites,
                                   modification.Item2.Title
                };
                string hashCode = string.Join("_", values);
                concatenatedHashCode += hashCode + "|";
            }

            return concatenatedHashCode;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // DataContract deserialization does not run property initializers, so the empty list
            // set above may be missing after loading.
            if(NonReagentModifications == null)
            {
                NonReagentModifications = new List<Tuple<int, AminoAcidModificationRule>>();
            }
        }
    }
}
