/*
 * Describes one acquisition run: its sample file, noise filter, protein state, run group,
 * retention-time filter bounds and processing flag. It is serialized as a DataContract with
 * reference tracking, and the data constructors also add the new run to its experiment's Runs
 * list.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// IsReference = true writes each Run once and refers back to it, so shared references survive
    /// a serialization round trip.
    /// </summary>
    [DataContract(IsReference = true)]

    public class Run : DerivableDataContractReferenceBase, IRun
    {
        public Run()
        { }

        /// <summary>
        /// Chains with a noise filter of 0.0 and then sets MarkedForProcessing to true; the
        /// seven-argument constructor leaves it false.
        /// </summary>
        public Run(string filename, string fullPath, ProteinState proteinState, RunGroup runGroup, Experiment experiment, IDataProvider dataProvider)
            : this(filename, fullPath, 0.0, proteinState, runGroup, experiment, dataProvider)
        {
            MarkedForProcessing = true;
        }

        public Run(string filename, string fullPath, double noiseFilter, ProteinState proteinState, RunGroup runGroup, Experiment experiment, IDataProvider dataProvider)
        {
            this.Sample = new Sample(filename, fullPath, dataProvider);
            this.NoiseFilter = noiseFilter;
            this.ProteinState = proteinState;
            this.RunGroup = runGroup;
            this.Experiment = experiment;
            // Registers the run with its experiment, so a null experiment throws here after the
            // other properties are already set.
            experiment.Runs.Add(this);
        }

        [DataMember(Order = 1)]
        public virtual Sample Sample { get; private set; }
        public ISample Source { get => Sample; }
        /// <summary>
        /// Not a data member, so this path is lost on serialization, as are Experiment and the
        /// conversion flags below.
        /// </summary>
        public string OpenFormatPath { get; set; }

        [DataMember(Order = 2)]
        public virtual double NoiseFilter { get; set; }

        [DataMember(Order = 3)]
        public virtual ProteinState ProteinState { get; set; }

        /// <summary>
        /// Saved under the element name "Concentration", so changing Name would stop existing saved
        /// data from mapping onto RunGroup.
        /// </summary>
        [DataMember(Order = 4, Name = "Concentration")]
        public virtual RunGroup RunGroup { get; set; }

        [DataMember(Order = 5)]
        public virtual double StartRTFilter { get; set; }


        [DataMember(Order = 5)]
        public virtual double EndRTFilter { get; set; }

        public virtual Experiment Experiment { get; internal set; }
        public virtual bool ConvertToMSSData { get; set; }
        public virtual bool ConvertToOpenFormat { get; set; }

        [DataMember(Order = 6)]
        public virtual bool MarkedForProcessing { get; set; }
    }
}
