using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Defines the result or a peptide
    /// </summary>
    [DataContract(IsReference = true)]
    public class PeptideLabellingResult : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Initializes a new peptide labelling result.
        /// </summary>
        public PeptideLabellingResult(string proteinName, string proteinState, string reagentName, CLPeptide peptide)
        {
            // An empty string is rejected as well as null. Peptide is not checked and may be null.
            if (string.IsNullOrEmpty(proteinName))
            {
                throw new ArgumentException("Protein name cannot be null", "proteinName");
            }
            if (string.IsNullOrEmpty(proteinState))
            {
                throw new ArgumentException("Protein state cannot be null", "proteinState");
            }
            if (string.IsNullOrEmpty(reagentName))
            {
                throw new ArgumentException("Reagent name cannot be null", "reagentName");
            }

            ProteinName = proteinName;
            ProteinState = proteinState;
            ReagentName = reagentName;
            // Statistic fields start as NaN so that "not calculated" can be told apart from a real
            // zero labelling.
            Peptide = peptide;
        }

        /// <summary>
        /// Gets or sets the average labelling
        /// </summary>
        [DataMember]
        public double AverageLabelling { get; set; } = Double.NaN;

        /// <summary>
        /// Gets or sets the stdev labelling.
        /// </summary>
        [DataMember]
        public double StdevLabelling { get; set; } = Double.NaN;

        /// <summary>
        /// Gets or sets the average XIC area distribution
        /// </summary>
        [DataMember]
        public IDictionary<int, double> AverageXICAreaDistribution { get; set; } = new Dictionary<int, double> ();

        /// <summary>
        /// Gets or sets the stdev XIC area distribution
        /// </summary>
        [DataMember]
        public IDictionary<int, double> StdevXICAreaDistribution { get; set; } = new Dictionary<int, double> ();

        /// <summary>
        /// Gets the average amount of labelling per residue
        /// </summary>
        [DataMember]
        public IDictionary<int, double> AvergageResidueLabellingDistribution { get; set; } = new Dictionary<int, double> ();

        /// <summary>
        /// Gets the stdev amount of labelling per residue
        /// </summary>
        [DataMember]
        public IDictionary<int, double> StdevResidueLabellingDistribution { get; set; } = new Dictionary<int, double> ();

        /// <summary>
        /// Gets or sets the run results
        /// </summary>
        [DataMember]
        public IList<RunResult> RunResults { get; private set; } = new List<RunResult>();

        /// <summary>
        /// Gets the name of the protein
        /// </summary>
        [DataMember]
        public string ProteinName { get; private set; }

        /// <summary>
        /// Gets the name of the protein state
        /// </summary>
        [DataMember]
        public string ProteinState { get; private set; }

        /// <summary>
        /// Gets or sets the name of the reagent
        /// </summary>
        [DataMember]
        public string ReagentName { get; private set; }

        /// <summary>
        /// Gets the peptide
        /// </summary>
        [DataMember]
        public CLPeptide Peptide { get; private set; }

        /// <summary>
        /// Gets the calculated average residue labelling as 
        /// determined by the forward complementing fragments.
        /// </summary>
        [DataMember]
        public double[] ForwardAverageResidueLabelling { get; set; }

        /// <summary>
        /// Gets the calculates average residue labelling as
        /// determined by the backward complementing fragments.
        /// </summary>
        [DataMember]
        public double[] BackwardAverageResidueLabelling { get; set; }

        /// <summary>
        /// Gets the calculated standard dev residue labelling
        /// as determined by the forward complementing fragments.
        /// </summary>
        [DataMember]
        public double[] ForwardStdevResidueLabelling { get; set; }

        /// <summary>
        /// Gets the calculated standard dev residue labelling
        /// as determined by the backward complementing fragments.
        /// </summary>
        [DataMember]
        public double[] BackwardStdevResidueLabelling { get; set; }

        /// <summary>
        /// Gets the N value for this peptide
        /// </summary>
        [DataMember]
        public int NValue { get; set; }

        /// <summary>
        /// Gets the sequence 
        /// </summary>
        public string Sequence
        {
            // These pass-through properties throw when Peptide is null, which can remain so after
            // deserializing a result with no run results.
            get { return Peptide.Sequence; }
        }

        /// <summary>
        /// Gets the sequence with modifications
        /// </summary>
        public string SequenceWithModifications
        {
            get { return Peptide.SequenceWithModifications; }
        }

        /// <summary>
        /// Gets the peptide charge
        /// </summary>
        public int Charge
        {
            get { return Peptide.Charge; }
        }

        /// <summary>
        /// Gets the start amino acid
        /// </summary>
        public int Start
        {
            get { return Peptide.AminoAcidStart; }
        }

        /// <summary>
        /// Gets the end amino acid 
        /// </summary>
        public int Stop
        {
            get { return Peptide.AminoAcidStop; }
        }

        /// <summary>
        /// On deserializing
        /// </summary>
        /// <remarks>In the past only run results had
        /// the peptide whereas now both run results
        /// and the PeptideLabellingResult contain the
        /// peptide.
        /// </remarks>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Older saved files kept the peptide only on the run results, so it is taken from the
            // first run result when missing.
            if (Peptide == null)
            {
                var first = RunResults.FirstOrDefault();

                if (first != null)
                {
                    Peptide = first.Peptide;
                }
            }
        }
    }
}
