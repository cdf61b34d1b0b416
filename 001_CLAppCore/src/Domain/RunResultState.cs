/*
 * Holds one state's result for a peptide in a run: the theoretical monoisotopic mass and isotopic
 * profile of the peptide carrying the run reagent's label, plus the XIC area, selection ranges,
 * PSMs and per-PSM excluded fragment lists. The constructor builds the labelled peptide and
 * computes mass and profile once. Data members are persisted by the data contract serializer,
 * while spectra, peaks and fragment caches live only in memory. The deserialization hook resets
 * those caches to empty, so code that fills them has to run after loading finishes. An interface
 * of forward and backward per-residue labelling, ratio and flag arrays is declared alongside.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// IsReference makes the serializer write shared objects once and restore them as single
    /// instances, not as separate copies.
    /// </summary>
    [DataContract(IsReference = true)]
    public class RunResultState : DerivableDataContractReferenceBase
    {
        public RunResultState(RunResult runResult, int numLabels)
        {
            Peptide = runResult.Peptide;
            // The reagent composition is repeated once per label and put in front of the peptide's
            // own modifications: with numLabels 2 and composition "A", the prefix is "AA". With
            // numLabels 0 the prefix is empty, and a negative count makes Enumerable.Repeat throw.
            var plex = string.Concat(Enumerable.Repeat(runResult.Run.StateReagentPair.Reagent.Composition,
                numLabels));
            var modelPeptide = new Peptide
            {
                Sequence = runResult.Peptide.Sequence,
                Charge = runResult.Peptide.Charge,
                ElementalModification = $"{plex}{Peptide.ElementalModifications}",
            };
            // Mass and profile come from the labelled copy, not from runResult.Peptide, so both
            // include the reagent atoms.
            MonoisotopicMass = modelPeptide.GetMonoIsotopicMass();
            TheoreticalIsotopicProfile = modelPeptide.GetIsotopicProfile();
            NumLabels = numLabels;
        }

        [DataMember]
        public int NumLabels { get; private set; }

        [DataMember]
        public CLPeptide Peptide { get; private set; }

        [DataMember]
        public Peptide ModelPeptide { get; private set; }

        /// <summary>
        /// Falls back to ModelPeptide only when Peptide is null.
        /// </summary>
        public string Sequence => Peptide == null ? ModelPeptide.Sequence : Peptide.Sequence;

        public int Charge => Peptide == null ? ModelPeptide.Charge : Peptide.Charge;

        /// <summary>
        /// A missing Peptide gives an empty string instead of null.
        /// </summary>
        public string ElementalModifications => Peptide?.ElementalModifications ?? "";

        /// <summary>
        /// With no Peptide, each call returns a new empty list, so anything added to it is not
        /// kept.
        /// </summary>
        public IList<System.Tuple<int, AminoAcidModificationRule>> NonReagentModifications => Peptide?.NonReagentModifications ?? new List<System.Tuple<int, AminoAcidModificationRule>>();

        [DataMember]
        public double MonoisotopicMass { get; private set; }

        [DataMember]
        public IsotopicProfile TheoreticalIsotopicProfile { get; private set; }

        [DataMember]
        public double XicArea { get; set;  }

        [DataMember]
        public List<Range> XicSelections { get; private set; } = new List<Range>();  // a list of xic selection ranges

        [DataMember]
        public IList<CLPSM> PSMs { get; private set;} = new List<CLPSM>();

        [DataMember]
        public Dictionary<CLPSM, List<string>> ExcludedPSMFragments { get; private set; } = new Dictionary<CLPSM, List<string>>();

        // These fields are computed in memory after deserializaion (not serialized)
        public IXYData ParentXic { get; set; }
        public IMassSpectrum ParentSpectrum { get; set; }        
        public IList<FragmentIdentification> IntegratedFragments { get; set; } = new List<FragmentIdentification>();
        public IDictionary<CLPSM, IMassSpectrum> PSMSpectra { get; set; } = new Dictionary<CLPSM, IMassSpectrum>();
        public IDictionary<CLPSM, IList<MSPeak>> PSMSpectraPeaks { get; set; } = new Dictionary<CLPSM, IList<MSPeak>>();  // Cached PSMSpectra peaks
        public IDictionary<CLPSM, IList<FragmentIdentification>> PSMFragments { get; set; } = new Dictionary<CLPSM, IList<FragmentIdentification>>();  // Cached PSMFragments.
        public IMassSpectrum IntegratedFragmentSpectrum { get; set; }
        public IList<ChromatographicPeak> ParentXicPeaks { get; set; } = new List<ChromatographicPeak>();  // these are xic peaks in the xic selection range
        public IList<MSPeak> ParentSpectrumPeaks { get; set; } = new List<MSPeak>();  // precursor spectrum peaks
        public IList<MSPeak> FragmentSpectrumPeaks { get; set; } = new List<MSPeak>();  // integrated fragment spectrum peaks

        /// <summary>
        /// The data contract serializer skips constructors and field initializers. Without this
        /// hook, every non-serialized collection would be null after loading. ExcludedPSMFragments
        /// is checked separately because data without that member would otherwise leave it null.
        /// ParentXic, ParentSpectrum and IntegratedFragmentSpectrum stay null until they are set.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (ExcludedPSMFragments == null)
            {
                ExcludedPSMFragments = new Dictionary<CLPSM, List<string>>();
            }
            IntegratedFragments = new List<FragmentIdentification>();
            PSMSpectra = new Dictionary<CLPSM, IMassSpectrum>();
            PSMSpectraPeaks = new Dictionary<CLPSM, IList<MSPeak>>();
            PSMFragments = new Dictionary<CLPSM, IList<FragmentIdentification>>();
            ParentXicPeaks = new List<ChromatographicPeak>();
            ParentSpectrumPeaks = new List<MSPeak>();
            FragmentSpectrumPeaks = new List<MSPeak>();
        }
    }

    public interface ILabellingResult
    {
        double[] ForwardResidueLabelling { get; set; }
        double[] BackwardResidueLabelling { get; set; }
        double[] ForwardJumperResidueRatios { get; set; }
        double[] BackwardJumperResidueRatios { get; set; }
        bool[] ForwardConditionedRatios { get; set; }
        bool[] BackwardConditionedRatios { get; set; }
        bool[] ForwardIsRealRatios { get; set; }
        bool[] BackwardIsRealRatios { get; set; }
    }
}
