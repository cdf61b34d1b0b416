using System.Collections.Generic;
using System.Runtime.Serialization;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain {
    /// <summary>
    /// IsReference lets serialisation keep shared Protein and result objects as one instance rather
    /// than copies.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProteinProteinInteraction {
        [DataMember]
        public int ID;

        [DataMember]
        public string BestRun { get; set; }

        [DataMember]
        public string RunGroup { get; set; }

        [DataMember]
        public string StateGroup { get; set; }

        [DataMember]
        public Protein A { get; set; }

        [DataMember]
        public Protein B { get; set; }

        [DataMember]
        public double Score { get; set; }

        /// <summary>
        /// Gets or sets Alpha protein score.
        /// </summary>
        [DataMember]
        public double AlphaProteinScore { get; set; }

        /// <summary>
        /// Gets or sets Inter-Intra Connectivity.
        /// </summary>
        [DataMember]
        public double InterIntraConnectivity { get; set; }

        /// <summary>
        /// Gets or sets Inter-Intra ID Ratio;
        /// </summary>
        [DataMember]
        public double InterIntraIDRatio { get; set; }

        /// <summary>
        /// Gets or sets Beta protein score.
        /// </summary>
        [DataMember]
        public double BetaProteinScore { get; set; }

        /// <summary>
        /// Gets or sets Q value for the protein - protein interaction.
        /// </summary>
        [DataMember]
        public double Q { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public List<CrossLinkSite> URPs { get; set; }

        [DataMember]
        public List<RunResultGroup> UPPs { get; set; }

        /// <summary>
        /// Optional so stored results that lack CSMs still load.
        /// </summary>
        [DataMember(IsRequired = false)]
        public List<RunResult> CSMs { get; set; }

        [DataMember]
        public string Notes { get; set; }

        [DataMember]

        public double XICArea { get; set; }


        #region Calculated properties

        /// <summary>
        /// Gets a value indicating whether any protein in this PPI is a decoy.
        /// </summary>
        public bool Decoy {
            // A and B must both be set before any of these calculated properties are read.
            get { return A.IsDecoy || B.IsDecoy; }
        }

        /// <summary>
        /// Gets a value indicating whether all proteins in this PPI are decoys.
        /// </summary>
        public bool FullDecoy {
            get { return A.IsDecoy && B.IsDecoy; }
        }

        /// <summary>
        /// Gets a value indicating whether all proteins in this PPI are targets.
        /// </summary>
        public bool Target {
            get { return !A.IsDecoy && !B.IsDecoy; }
        }

        #endregion
    }
}
