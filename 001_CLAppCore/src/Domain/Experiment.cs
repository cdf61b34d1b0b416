/*
 * Models an experiment that keeps its runs, protein states, reagents, modification rules and
 * proteins as data-contract members. Open loads these from a file, and Save writes them to the
 * file at Location. Data and results live in "Data" and "Results" folders under the experiment
 * directory, which CreateDirectoryStructure creates. Results are not data members: Save writes
 * each one separately after the experiment file, and Open reloads them from disk. Open then links
 * the loaded experiment to its project and points each run back at it. A deserialization callback
 * fills in per-state properties when the stored data lacks them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Utility;

using ObriRia.Core.Domain;

namespace CLApp.Core.Domain
{
    /// <summary>
	/// Represents an experiment with its runs, protein states, reagents and results.
	/// </summary>
    [DataContract(IsReference = true)]
    public class Experiment : ObriRiaExperimentBase
    {
        private List<Protein> _proteins;
        private string _proteinInfo;
        /// <summary>
        /// Open tries these serializers in list order, while Save writes only with the first one.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer> 
        { 
            new XmlSerializer(), 
        };
        /// <summary>
        /// Starts as an empty list and nothing here adds to it. It is not a data member, so it is
        /// never written by Save.
        /// </summary>
        public override IEnumerable<Molecule> MoleculeCollection { get; } = new List<Molecule>();

        [DataMember]
        public List<Run> Runs { get; private set; } = new List<Run>();

        [DataMember]
        public List<ProteinState> ProteinStates { get; private set; } = new List<ProteinState>();

        [DataMember]
        public Dictionary<string, ProteinStateProperties> ProteinStateProperties { get; private set; } = new Dictionary<string, ProteinStateProperties>();

        [DataMember]
        public List<Reagent> Reagents { get; private set; } = new List<Reagent>();

        [DataMember]
        public List<AminoAcidModificationRule> AminoAcidModifications { get; private set; } = new List<AminoAcidModificationRule>();

        [DataMember]
        public List<Protein> Proteins {get; private set;} = new List<Protein>();

        /// <summary>
        /// Not a data member, so results are not part of the experiment file; Save and Open handle
        /// them separately.
        /// </summary>
        public List<Result> Results {get; private set;} = new List<Result>();

        public Experiment(string name, ProjectBase project, IExperimentType experimentType)
            : base(name, project, experimentType)
        {
        }


        public string DataLocation
        {
            get
            {
                return Path.Combine(this.Directory, "Data");
            }
        }


        public string ResultsLocation
        {
            get
            {
                return Path.Combine(this.Directory, "Results");
            }
        }


        public override IEnumerable<Sample> Samples
        {
            get { return this.Runs; }
        }


        [DataMember]
        public string ProteinInfo
        {
            get { return _proteinInfo; }
            // Setting non-empty FASTA text replaces Proteins with the parsed proteins. Setting
            // null or empty text leaves the current Proteins list as it was.
            set
            {
                _proteinInfo = value;
                if (!String.IsNullOrEmpty(_proteinInfo))
                {
                    Proteins = ObriRia.Core.Utility.ProteinUtility.GetProteinsFromFASTA(_proteinInfo).ToList();
                }
            }
        }

        [DataMember]
        public string FASTAFilePath { get; set; }

        public string FullFASTAFilePath
        {
            get
            {
                // If FASTAFilePath is a rooted path, Path.Combine returns it unchanged instead of
                // placing it under the data folder.
                return Path.Combine(DataLocation, FASTAFilePath);
            }
        }

        public IList<ProteinStateReagentPair> AllStateReagentPairs
        {
            get
            {
                // Built fresh on each read as the cross product, grouped by state. For example, 2
                // states and 3 reagents give 6 pairs: the first state with each reagent, then the
                // second state with each reagent.
                var result = new List<ProteinStateReagentPair>();

                foreach (var state in ProteinStates)
                {
                    foreach (var reagent in Reagents)
                    {
                        result.Add(new ProteinStateReagentPair(state, reagent));
                    }
                }

                return result;
            }
        }

        public override void CreateDirectoryStructure()
        {
            // Creating a folder that already exists does nothing, so this can run again on an
            // existing experiment.
            base.CreateDirectoryStructure();

            System.IO.Directory.CreateDirectory(this.DataLocation);
            System.IO.Directory.CreateDirectory(this.ResultsLocation);
        }

		/// <summary>
		/// Save this object to disk.
		/// </summary>
        public override void Save()
        {
            // First, let's open the Experiment's output stream from the saved location.
            using (FileStream fs = new FileStream(this.Location, FileMode.Create))
            {
                // Second, let's serialize the experiment with this output stream.
                _serializers.First().Serialize(fs, this);
            } // Lastly, let's get this serilized experiment output stream to close.

            // Results are written only after the experiment file has closed. That file was opened
            // with FileMode.Create, so any earlier content is replaced in full.
            foreach (Result result in this.Results)
                result.Save();
        }

		/// <summary>
		/// Open an existing experiment from disk.
		/// </summary>
        public static Experiment Open(string path, ProjectBase parentProject)
        {
            // Staying null after the loop is what leads to the SerializationException below.
            Experiment result = null;

            foreach (var serializer in _serializers)
            {
                // Each serializer gets a new stream that starts at the beginning of the file, so a
                // failed partial read does not shift the next attempt.
                using (var fs = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Experiment>(fs);
                        if (result != null)
                            break;
                    }
                    catch (Exception)
                    {
                        // Any exception from a serializer is swallowed, and the next serializer is
                        // tried.
                        continue;
                    }
                }
            }

            if (result != null)
            {
                // Ties the loaded object to the caller's project and loads its results from disk.
                // It then sets every run's Experiment to this instance, so each run refers to the
                // loaded experiment.
                result.Project = parentProject;
                result.Results = Result.OpenDirectory(result);
                foreach (var run in result.Runs)
                    run.Experiment = result;
            }
            else
            {
                // Reached when no serializer returned an object. The message names the path and
                // lists the serializers tried.
                throw new SerializationException("Cannot deserialize '" + path + "' into type: " + typeof(Experiment).ToString() + ". Tried serializers in order: " + String.Join(", ", _serializers));
            }

            return result;
        }

        public IList<Run> GetRunsByProteinState (ProteinState proteinState)
        {
            // Keeps runs whose pair's state is == the given state, in run order. If none match,
            // the result is an empty list.
            return this.Runs.Where(data => data.StateReagentPair.ProteinState == proteinState).ToList();
        }

        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Acts only when the stored data had states but no properties dictionary. Each state
            // then gets properties with IsDigestionBeforeLabelling false, keyed by its name. Two
            // states sharing a name make Add throw.
            if(this.ProteinStates != null && this.ProteinStateProperties == null)
            {
                this.ProteinStateProperties = new Dictionary<string, ProteinStateProperties>();
                foreach (var proteinState in this.ProteinStates)
                {
                    this.ProteinStateProperties.Add(proteinState.Name, new ProteinStateProperties()
                    {
                        IsDigestionBeforeLabelling = false,
                    });
                }
            }
        }
    }

}
