using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// A state of a protein in an experiment (e.g. apo or bound); the reference state is the one
    /// the others are compared with.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProteinState : DerivableDataContractReferenceBase
    {
        public ProteinState()
        {
        }

        public ProteinState(string name)
        {
            Name = name;
        }

        [DataMember(Order = 1)]
        public virtual string Name { get; set; }

        [DataMember(Order = 2)]
        public virtual string Conformation { get; set; }

        [DataMember(Order = 3)]
        public virtual bool IsReference { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
