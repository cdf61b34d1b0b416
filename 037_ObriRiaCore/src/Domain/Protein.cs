using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// A protein sequence read from FASTA. A labelled protein carries heavy nitrogen and/or carbon
    /// in every residue.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Protein : DerivableDataContractReferenceBase
    {
        public Protein()
        {
        }

        public Protein(string name, string sequence) : this(name, sequence, string.Empty)
        {
        }

        public Protein(string name, string sequence, string description)
        {
            Name = name;
            Sequence = sequence;
            Description = description;
        }

        [DataMember(Order = 1)]
        public virtual int Id { get; set; }

        [DataMember(Order = 2)]
        public virtual string Name { get; set; }

        [DataMember(Order = 3)]
        public virtual string Sequence { get; set; } = string.Empty;

        [DataMember(Order = 4)]
        public virtual string Description { get; set; }

        [DataMember(Order = 5)]
        public virtual bool IsDecoy { get; set; }

        [DataMember(Order = 6)]
        public virtual bool N15 { get; set; }

        [DataMember(Order = 7)]
        public virtual bool C13 { get; set; }

        [DataMember(Order = 8)]
        public virtual string PDBFilePath { get; set; }

        [DataMember(Order = 9)]
        public virtual string PDBStructureReference { get; set; }

        /// <summary>
        /// Residue number, in the PDB structure, of the first residue of Sequence.
        /// </summary>
        [DataMember(Order = 10)]
        public virtual int PDBResidue1SequenceLocation { get; set; } = 1;

        public virtual bool IsLabelled
        {
            get { return N15 || C13; }
        }

        /// <summary>
        /// A copy with the same values; every member is a value or a string, so nothing is shared.
        /// </summary>
        public virtual Protein DeepClone()
        {
            return (Protein)MemberwiseClone();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
