using System.Runtime.Serialization;
using SelvaTor.Core;
using ObriRia.Core.Domain;
using HXApp.Core.Domain;
using ObriRia.Core;
using SelvaTor.Core.Domain;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// Class representing a single LC-MS run
    /// </summary>
    [DataContract(IsReference=true)]
    public class Run : Sample
    {
        #region Constructor

        /// <summary>
        /// Uses a noise filter of 0.
        /// </summary>
        public Run(string filename, string fullPath, ProteinState proteinState, Labeling labeling, Experiment experiment, IDataProvider dataProvider) : this(filename, fullPath, 0, proteinState, labeling, experiment, dataProvider)
        {
        }

        /// <summary>
        /// The experiment must not be null, since the constructor adds this run to its Runs list.
        /// </summary>
        public Run(string filename, string fullPath, double noiseFilter, ProteinState proteinState, Labeling labeling, Experiment experiment, IDataProvider dataProvider) : base(filename, fullPath, dataProvider)
        {
            // init class
            ProteinState = proteinState;
            NoiseFilter = noiseFilter;
            Labeling = labeling;
            Experiment = experiment;

            // add this run to the experiment
            experiment.Runs.Add(this);
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Property representing the protein state to which this run belongs
        /// </summary>
        [DataMember(Order = 1)]
        public ProteinState ProteinState
        {
            get;
            internal set;
        }

        /// <summary>
        /// Property representing the labeling of the sample
        /// </summary>
        [DataMember(Order = 2)]
        public Labeling Labeling
        {
            get;
            internal set;
        }

        /// <summary>
        /// Property representing whether this is a HD scrambling experiment
        /// </summary>
        [DataMember(Order = 3)]
        public bool HasHdScrambling
        {
            get;
            set;
        }

        /// <summary>
        /// Property representing the noise filter used for this data file
        /// </summary>
        [DataMember(Order = 4)]
        public double NoiseFilter
        {
            get;
            set;
        }

        /// <summary>
        /// The experiment this run is associated with
        /// </summary>
        public Experiment Experiment
        {
            get;
            internal set;
        }

        /// <summary>
        /// XICs of reference peptides aligned to the reference run, filled by the HX-DIA XIC
        /// alignment from parallel workers.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentDictionary<Peptide, IIonChromatogram> AlignedXICs => System.Threading.LazyInitializer.EnsureInitialized(ref _alignedXICs);

        private System.Collections.Concurrent.ConcurrentDictionary<Peptide, IIonChromatogram> _alignedXICs;

        /// <summary>
        /// Optional fragmentation bins file to be loaded for this run.
        /// </summary>
        public string FragmentationBinsFileToBeLoaded
        {
            get;
            set;
        }

        /// <summary>
        /// Whether to convert this file to MSS data.
        /// </summary>
        public bool ConvertToMssData
        {
            get;
            set;
        }
        #endregion
    }
}
