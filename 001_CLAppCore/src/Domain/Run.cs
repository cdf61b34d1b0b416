using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// A single run of a protein state identification
    /// </summary>
    [DataContract(IsReference = true)]
    public class Run : Sample
    {
        #region Private members

        /// <summary>
        /// The file extensions of the open formats
        /// a run may be available in.
        /// </summary>
        private static readonly string[] _openFormats = {".mzML", ".mzXML", ".mgf"};

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public Run(string filename, string fullPath, ProteinStateReagentPair stateReagentPair, Experiment experiment, IDataProvider dataProvider)
            : this(filename, fullPath, 0, stateReagentPair, experiment, dataProvider)
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public Run(string filename, string fullPath, double noiseFilter, ProteinStateReagentPair stateReagentPair, Experiment experiment, IDataProvider dataProvider)
            : base (filename, fullPath, dataProvider)
        {
            // Noise filter defaults to 0 through the shorter constructor.
            StateReagentPair = stateReagentPair;
            NoiseFilter = noiseFilter;
            Experiment = experiment;
            // The run adds itself to the experiment, so each construction appends another entry. A
            // null experiment throws here, after the base constructor has already run.
            experiment.Runs.Add(this);
        }

        /// <summary>
        /// Gets or sets the state reagent pair
        /// </summary>
        [DataMember]
        public ProteinStateReagentPair StateReagentPair { get; set; }

        /// <summary>
        /// Gets or sets the conversion status to mss data
        /// </summary>
        [DataMember]
        public bool ConvertToMssData { get; set; }

        /// <summary>
        /// Gets or sets the noise filter value
        /// </summary>
        [DataMember]
        public double NoiseFilter { get; set; }

        /// <summary>
        /// Gets the experiment
        /// </summary>
        public Experiment Experiment { get; internal set; }

        /// <summary>
        /// Gets the available open formats
        /// </summary>
        public IEnumerable<string> AvailableOpenFormats
        {
            get
            {
                // Lists open-format files that sit next to the run's file with the same base name.
                // The check runs on every enumeration and touches the file system each time. The
                // result is lazy, so files can appear or vanish between enumerations.
                return
                    _openFormats.Select(
                        ext => Path.ChangeExtension(FullPath, ext)).Where(
                            File.Exists);
            }
        }
    }
}
