/*
 * Pairs a protein state with a run group as a reference-tracked data contract, and ToString joins
 * their two names.
 */
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain {
    [DataContract(IsReference = true)]
    public class ProteinStateConcentrationPair : DerivableDataContractReferenceBase
    {
        public ProteinStateConcentrationPair(ProteinState proteinState, RunGroup runGroup)
        {
            ProteinState = proteinState;
            RunGroup = runGroup;
        }

        [DataMember]
        public virtual ProteinState ProteinState { get; private set; }

        /// <summary>
        /// The member is serialized under the name "Concentration" rather than RunGroup, so stored
        /// data uses that element name.
        /// </summary>
        [DataMember(Name = "Concentration")]
        public virtual RunGroup RunGroup { get; private set; }

        public override string ToString() {
            // This throws NullReferenceException if either reference is null.
            return ProteinState.Name + " - " + RunGroup.Name;
        }
    }
}
