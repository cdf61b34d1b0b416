using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Represents a peptide-to-spectrum match for a given PPXPipeline run
    /// NOTE: Serialization of CLPSM should only be save physically referenced objects e.g. List&lt;Tuple&lt;int, CLPSM&gt;&gt; NOT Tuple&lt;int, int&gt; where CLPSM.Id = Tuple&lt;int, int&gt;.Item2
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class CLPSM : DerivableDataContractReferenceBase, ILabellingResult
    {
        [DataMember]
        public string FileName { get; private set; }

        [DataMember]
        public Guid Guid { get; set; }

        [DataMember]
        public double RT { get; set; }

        [DataMember]
        public double E { get; set; }

        /// <summary>
        /// Defaults to true for new instances only; DataContract deserialization skips
        /// initialisers, so missing members read as false.
        /// </summary>
        [DataMember]
        public bool IsUnique { get; set; } = true;

        /// <summary>
        /// Same default rule as IsUnique: true when constructed, false when absent from
        /// deserialized data.
        /// </summary>
        [DataMember]
        public bool IsUsedInCalculation { get; set; } = true;

        [DataMember]
        public bool IsDecoy { get; set; }

        /// <summary>
        /// PPM error of result.
        /// </summary>
        [DataMember]
        public double PPM { get; set; }

        [DataMember]
        public int Scan { get; set; }

        /// <summary>
        /// Number of fragment ions matched to this spectrum.
        /// </summary>
        [DataMember]
        public int FragmentHits { get; set; }

        [DataMember]
        public int NumTheoreticalFragments { get; set; }

        [DataMember]
        public int NumConflictingResults { get; set; }

        /// <summary>
        /// Used for search result statistics
        /// </summary>
        [DataMember]
        public int NumPeaksInSpectrum { get; set; }


        /// <summary>
        /// Whether or not there was a peak in the N most abundant peaks of the spectrum.
        /// Used for search result statistics.
        /// </summary>
        [DataMember]
        public bool PeakInTopN { get; set; }
        
        /// <summary>
        /// Raw sequence.
        /// </summary>
        [DataMember]
        public string Sequence { get; set; }
        
        [DataMember]
        public int Charge { get; set; }
        
        [DataMember]
        public double ExperimentalMass { get; set; }

        [DataMember]
        public IList<Tuple<int, Reagent>> Reagents { get; private set; } = new List<Tuple<int, Reagent>>();

        [DataMember]
        public IList<Tuple<int, AminoAcidModificationRule>> RegularModifications { get; private set; } = new List<Tuple<int, AminoAcidModificationRule>>();

        /// <summary>
        /// Confidence metric.
        /// </summary>
        [DataMember]
        public double Q { get; set; }

        [DataMember]
        public double TotalFragmentPPMError { get; set; }

        [DataMember]
        public int TotalNumberOfFragmentHits { get; set; }

        [DataMember]
        public Dictionary<string, double> AdditionalScores { get; private set; } = new Dictionary<string, double>();

        // Uses the peptide's sequence, modifications, and corresponding proteins inormation to generate a unique code
        // This is used to resolve discrepencies between comparison when peptide references are different
        [DataMember]
        public string PeptideUniqueHashCode { get; set; }

        /// <summary>
        /// FileName can only be set here, or restored by deserialization.
        /// </summary>
        public CLPSM(string fileName)
        {
            FileName = fileName;
        }

        #region Jumper Ratios

        /// <summary>
        /// Ratio of peptide fragments from forward labelled-to-unlabelled.
        /// </summary>
        [DataMember]
        public double[] ForwardJumperResidueRatios { get; set; }

        /// <summary>
        /// Ratio of peptide fragments from backwards labelled-to-unlabelled.
        /// </summary>
        [DataMember]
        public double[] BackwardJumperResidueRatios { get; set; }

        /// <summary>
        /// Forward labelling = (forwardJumperResidueRatio/(1+forwardJumperResidueRatio)).
        /// </summary>
        [DataMember]
        public double[] ForwardResidueLabelling { get; set; }

        /// <summary>
        /// Backward labelling = (backwardJumperResidueRatio/(1+backwardJumperResidueRatio)).
        /// </summary>
        [DataMember]
        public double[] BackwardResidueLabelling { get; set; }

        /// <summary>
        /// Whether or not the forward data was conditioned AND included in the averaged labelling data.
        /// </summary>
        [DataMember]
        public bool[] ForwardConditionedRatios { get; set; }

        /// <summary>
        /// Whether or not the backward data was conditioned AND included in the averaged labelling data.
        /// </summary>
        [DataMember]
        public bool[] BackwardConditionedRatios { get; set; }

        /// <summary>
        /// Whether or not the forward residue ratio was a "real" ratio as opposed to inferred 
        /// from other experimental data.
        /// </summary>
        [DataMember]
        public bool[] ForwardIsRealRatios { get; set; }

        /// <summary>
        /// Whether or not the backward residue ratio was a "real" ratio as opposed to inferred 
        /// from other experimental data.
        /// </summary>
        [DataMember]
        public bool[] BackwardIsRealRatios { get; set; }
        #endregion

        /// <summary>
        /// Equals the number of reagent entries; duplicate positions each count.
        /// </summary>
        public int NumLabels
        {
            get
            {
                return Reagents.Count;
            }
        }

        /// <summary>
        /// Average of the forward residue labelling and backward residue labelling.
        /// </summary>
        public double[] AverageResidueLabelling
        {
            get
            {
                // Unlike LabellingHelper, one missing side yields null rather than a one-sided
                // average.
                if (ForwardResidueLabelling == null || BackwardResidueLabelling == null)
                {
                    return null;
                }

                if(ForwardResidueLabelling.Length != BackwardResidueLabelling.Length)
                {
                    throw new Exception("Data inconsistency error. PSM labelling arrays (forward/backward) are of different sizes.");
                }

                double[] averageLabelling = new double[ForwardResidueLabelling.Length];
                for(int i = 0; i < ForwardResidueLabelling.Length; i++)
                {
                    // NaN on either side makes the result NaN, since no NaN filtering is done
                    // here. Example: 0.2 and 0.4 give 0.3.
                    averageLabelling[i] = (ForwardResidueLabelling[i] + BackwardResidueLabelling[i]) / 2;
                }

                return averageLabelling;
            }
        }
    }
}
