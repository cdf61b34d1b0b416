/*
 * Describes one fragment ion as a serializable record: its number, ion type, sequence, charge,
 * monoisotopic mass and modified positions paired with their rules. IsReference keeps object
 * identity during serialization, so an instance shared by several owners is written once.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace CLApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public class CLFragment : DerivableDataContractReferenceBase
    {
        [DataMember]
        public int Number { get; set; }
        
        [DataMember]
        public IonType Type { get; set; }
        
        [DataMember]
        public string Sequence { get; set; }
        
        [DataMember]
        public int Charge { get; set; }
        
        [DataMember]
        public double MonoisotopicMass { get; set; }
        
        /// <summary>
        /// Starts as an empty list so callers can add sites without a null check.
        /// </summary>
        [DataMember]
        public List<Tuple<int, AminoAcidModificationRule>> ElementalModificationSites { get; set; } = new List<Tuple<int, AminoAcidModificationRule>>();
    }
}
