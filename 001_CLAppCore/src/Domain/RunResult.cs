using CLApp.Core.Processing;
using CLApp.Core.Utility;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// Defines a peptide run result
    /// </summary>
    [DataContract(IsReference = true)]
    public class RunResult : DerivableDataContractReferenceBase, ILabellingResult
    {
        /// <summary>
        /// The number of states of a run result
        /// </summary>
        public const int NumStates = 3;

        /// <summary>
        /// Creates a new run result given the run and the peptide id.
        /// </summary>
        /// <param name="run">the run</param>
        /// <param name="peptide">the peptide</param>
        public RunResult(Run run, CLPeptide peptide)
        {
            // Throws if run is null, because FileName is read from it straight away.
            Run = run;
            FileName = run.FileName;
            Peptide = peptide;

            // Must instantiate the run result states
            for (var i = 0; i < NumStates; i++)
            {
                // States always gets keys 0 to NumStates-1. Code reads States[0] and States[1]
                // directly and relies on these keys being present.
                States.Add(i, new RunResultState(this, i));
            }
        }

        /// <summary>
        /// Gets the run containing the sample
        /// </summary>
        public Run Run { get; internal set; }

        /// <summary>
        /// Gets the list of scans that hinder calculations
        /// </summary>
        [DataMember]
        public List<int> ScanNumConficts { get; private set; } = new List<int>();

        /// <summary>
        /// Gets the files name
        /// </summary>
        [DataMember]
        public string FileName { get; private set; }

        /// <summary>
        /// Gets the peptide
        /// </summary>
        [DataMember]
        public CLPeptide Peptide { get; private set; }

        /// <summary>
        /// Gets the protein state identifications
        /// </summary>
        [DataMember]
        public Dictionary<int, RunResultState> States { get; private set; } = new Dictionary<int, RunResultState>();

        /// <summary>
        /// Gets the residue labeling array parsed from the forward fragments.
        /// </summary>
        [DataMember]
        public double[] ForwardResidueLabelling { get; set; }

        /// <summary>
        /// Gets the residue labeling array parsed from the backwards fragments.
        /// </summary>
        [DataMember]
        public double[] BackwardResidueLabelling { get; set; }

        /// <summary>
        /// Gets the array of forward ion jumper ratio values 
        /// </summary>
        [DataMember]
        public double[] ForwardJumperResidueRatios { get; set; }

        /// <summary>
        /// Gets the array of backward ion jumper ratio values 
        /// </summary>
        [DataMember]
        public double[] BackwardJumperResidueRatios { get; set; }

        /// <summary>
        /// Gets the list of forward conditioned ratios
        /// </summary>
        [DataMember]
        public bool[] ForwardConditionedRatios { get; set; }

        /// <summary>
        /// Gets the list of backward conditioned ratios
        /// </summary>
        [DataMember]
        public bool[] BackwardConditionedRatios { get; set; }

        /// <summary>
        /// Gets the list indicating if the ratio is real 
        /// </summary>
        [DataMember]
        public bool[] ForwardIsRealRatios { get; set; }

        /// <summary>
        /// Gets the list indiciating if the ratio is real
        /// </summary>
        [DataMember]
        public bool[] BackwardIsRealRatios { get; set; }

        /// <summary>
        /// Gets the flag indicating if this peptide is used in calculations
        /// </summary>
        [DataMember]
        public bool? IsUsedInCalculation { get; set; }

        /// <summary>
        /// Gets or sets the conditioned fragment SN threshold
        /// </summary>
        [DataMember]
        public double? ConditionedFragmentSignalToNoiseTheshold { get; set; }

        /// <summary>
        /// Gets or sets the assessment flags
        /// </summary>
        [DataMember]
        public List<AssessmentFlag> AssessmentFlags { get; set; } = new List<AssessmentFlag>();

        /// <summary>
        /// Gets or sets the flag indicating if this run result data requires extraction
        /// </summary>
        public bool RequiresXICExtraction { get; set; } = true;

        /// <summary>
        /// Gets or sets the flag indicating if this run result data requires extraction
        /// </summary>
        public bool RequiresMSExtraction { get; set; } = true;

        /// <summary>
        /// Gets or sets the flag indicating if this run result data requires extraction
        /// </summary>
        public bool RequiresMS2Extraction { get; set; } = true;

        /// <summary>
        /// Gets or sets the flag indicating if calculations needs to be recalculated
        /// </summary>
        public bool RequiresReCalculations { get; set; } = true;

        /// <summary>
        /// Gets the average residue labelling 
        /// </summary>
        public double[] AverageResidueLabelling
        {
            // Computed on every access and not cached, so callers in loops pay the cost each time.
            get { return LabellingHelper.GetAverageLabelling(this, false); }
        }

        /// <summary>
        /// Gets the average residue labelling using real ratio only
        /// </summary>
        public double[] AverageResidueLabellingRealRatioOnly
        {
            get { return LabellingHelper.GetAverageLabelling(this, true); }
        }

        /// <summary>
        /// Gets the labelling of this peptide
        /// </summary>
        public double PeptideLabelling
        {
            get { return LabellingHelper.GetPeptideLabelling(this); }
        }

        /// <summary>
        /// Gets a flag indicating if that exists of new data to extract; otherwise, false.
        /// </summary>
        public bool RequiresDataExtraction
        {
            // Any one pending extraction kind is enough to need extraction; the flags are not
            // serialized, so a loaded result starts with all of them true.
            get { return RequiresXICExtraction || RequiresMSExtraction || RequiresMS2Extraction; }
        }

        /// <summary>
        /// On deserializing
        /// </summary>
        [OnDeserialized]
        void OnDeserialized(StreamingContext context)
        {
            // Older results lack the flag;
            // if true, assume that the calculation aspect data was not removed
            if (!IsUsedInCalculation.HasValue 
                && States[0].XicArea > 0 
                && States[1].PSMs.Any())
            {
                // States[0] and States[1] are read without a key check, so a stored result must
                // contain both states. When the condition fails the flag stays null rather than
                // false.
                IsUsedInCalculation = true;
            }

            if (AssessmentFlags == null)
            {
                // The data contract serializer does not run field initializers, so a list missing
                // from older data would otherwise be null.
                AssessmentFlags = new List<AssessmentFlag>();
            }
        }
    }
}
