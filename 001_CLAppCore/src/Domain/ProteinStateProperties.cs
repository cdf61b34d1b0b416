using SelvaTor.Core.Serialization;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Collection of protein state properties
    /// </summary>
    [DataContract]
    public class ProteinStateProperties : DerivableDataContractBase
    {
        /// <summary>
        /// Gets or sets a flag indicating if the cleavage preceded labelling
        /// </summary>
        [DataMember]
        public bool IsDigestionBeforeLabelling { get; set; }
    }
}
