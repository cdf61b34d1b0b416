using System.Runtime.Serialization;

namespace CrossLink.Core.Domain {
    /// <summary>
    /// Isotope-pattern comparison scores for one feature. Members differ in direction: for SAD
    /// smaller is better.
    /// </summary>
    [DataContract]
    public struct IsotopicFeatureScores {
        /// <summary>
        /// Gets or sets the similarity angle distance.
        /// </summary>
        /// <remarks>
        /// Although it is called 'similarity angle', it is actually the angle. So, the smaller the value - the better.
        /// </remarks>
        [DataMember]
        public double SAD { get; set; }

        /// <summary>
        /// Gets or sets the similarity angle weighted (cosine of the angle).
        /// </summary>
        [DataMember]
        public double Cosine { get; set; }

        /// <summary>
        /// Gets or sets the Bhattacharyya distance.
        /// </summary>
        [DataMember]
        public double P { get; set; }

        /// <summary>
        /// Gets or sets the Kolomogorov-Smirnov Test score (two sample KS test)
        /// </summary>
        [DataMember]
        public double KS { get; set; }

        /// <summary>
        /// Gets or sets the Kullback–Leibler divergence.
        /// </summary>
        [DataMember]
        public double KL { get; set; }

        /// <summary>
        /// Gets or sets the Pearson's correlation coefficient.
        /// </summary>
        [DataMember]
        public double Pearson { get; set; }

        /// <summary>
        /// Gets or sets the ratio between the observed positive and negative matches.
        /// </summary>
        [DataMember]
        public double OERatio { get; set; }

        /// <summary>
        /// Gets or sets the Hamming distance.
        /// </summary>
        [DataMember]
        public double Hamming { get; set; }

        /// <summary>
        /// Gets or sets the number of negative isotopes of the MIP that have been observed.
        /// </summary>
        [DataMember]
        public int NumberOfNegativeIsotopesObserved { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether feature has questionable MIP (most intense peak).
        /// </summary>
        /// <remarks>
        /// The factors that determine that is whether the theoretical MIP is lower than the second most 
        /// intense peptide and the M-1 isotope is particularly high compared to expectation (> 0.5)
        /// </remarks>
        [DataMember]
        public bool QuestionableMIP { get; set; }
    }
}
