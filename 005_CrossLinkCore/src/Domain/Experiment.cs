using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// A cross-linking experiment: its runs, protein states, run groups, the linker, the proteins
    /// searched and the amino-acid modifications. Results are kept in <see cref="ResultsLocation"/>.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Experiment : ObriRiaExperimentBase
    {
        private string _proteinInfo;

        public Experiment()
        {
        }

        public Experiment(string name, ProjectBase project, IExperimentType experimentType)
            : base(name, project, experimentType)
        {
        }

        public override IEnumerable<Molecule> MoleculeCollection { get; } = new List<Molecule>();

        [DataMember]
        public List<Run> Runs { get; private set; } = new List<Run>();

        [DataMember]
        public List<ProteinState> ProteinStates { get; private set; } = new List<ProteinState>();

        [DataMember]
        public List<RunGroup> RunGroups { get; private set; } = new List<RunGroup>();

        [DataMember]
        public CrossLinker CrossLinker { get; set; }

        [DataMember]
        public List<AminoAcidModificationRule> AminoAcidModifications { get; private set; } = new List<AminoAcidModificationRule>();

        [DataMember]
        public List<Protein> Proteins { get; set; } = new List<Protein>();

        /// <summary>
        /// The FASTA text of the searched proteins; setting it replaces <see cref="Proteins"/>.
        /// </summary>
        [DataMember]
        public string ProteinInfo
        {
            get { return _proteinInfo; }
            set
            {
                _proteinInfo = value;
                if (!string.IsNullOrEmpty(_proteinInfo))
                {
                    Proteins = ProteinUtility.GetProteinsFromFASTA(_proteinInfo).ToList();
                }
            }
        }

        public string DataLocation => Path.Combine(Directory, "Data");

        public string ResultsLocation => Path.Combine(Directory, "Results");

        public override IEnumerable<Sample> Samples => Runs.Select(r => r.Sample);

        /// <summary>
        /// The result files of the experiment; those open are written again by <see cref="Save"/>.
        /// </summary>
        public List<ResultPlaceholder> Results { get; private set; } = new List<ResultPlaceholder>();

        /// <summary>
        /// One pair for each protein state and run group.
        /// </summary>
        public IEnumerable<ProteinStateConcentrationPair> AllStateConcentrationPairs =>
            ProteinStates.SelectMany(s => RunGroups, (s, g) => new ProteinStateConcentrationPair(s, g));

        public override void CreateDirectoryStructure()
        {
            base.CreateDirectoryStructure();
            System.IO.Directory.CreateDirectory(DataLocation);
            System.IO.Directory.CreateDirectory(ResultsLocation);
        }

        public override void Save()
        {
            using (var fs = new FileStream(Location, FileMode.Create))
            {
                new XmlSerializer().Serialize(fs, this);
            }
            foreach (var result in Results)
            {
                result.Save();
            }
        }

        /// <summary>
        /// Reads an experiment file written by <see cref="Save"/>; its runs point back to it.
        /// </summary>
        public static Experiment Open(string path, ProjectBase project)
        {
            Experiment experiment;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                experiment = new XmlSerializer().Deserialize<Experiment>(fs);
            }
            experiment.Project = project;
            if (project == null)
            {
                experiment.Directory = Path.GetDirectoryName(Path.GetFullPath(path));
            }
            foreach (var run in experiment.Runs)
            {
                run.Experiment = experiment;
            }
            experiment.Results = System.IO.Directory.Exists(experiment.ResultsLocation)
                ? System.IO.Directory.GetFiles(experiment.ResultsLocation, "*" + Result.ResultFileExtension).Select(f => new ResultPlaceholder(experiment, f)).ToList()
                : new List<ResultPlaceholder>();
            return experiment;
        }
    }
}
