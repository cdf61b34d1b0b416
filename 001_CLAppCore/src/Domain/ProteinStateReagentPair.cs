using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Encapsulates a paired protein state and a reagent
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProteinStateReagentPair : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public ProteinStateReagentPair(ProteinState proteinState, Reagent reagent)
        {
            // Neither argument is checked; ToString throws if either is null.
            ProteinState = proteinState;
            Reagent = reagent;
        }

        /// <summary>
        /// Gets the protein state
        /// </summary>
        [DataMember]
        public ProteinState ProteinState { get; private set; }

        /// <summary>
        /// Gets the reagent
        /// </summary>
        [DataMember]
        public Reagent Reagent { get; private set; }

        /// <summary>
        /// To string
        /// </summary>
        public override string ToString()
        {
            // Gives "StateName - ReagentName" for display.
            return ProteinState.Name + " - " + Reagent.Name;
        }
    }
}
