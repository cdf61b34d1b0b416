using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A kind of experiment (one per application family): its name, its tags (routines carrying
    /// one of them suit it) and how an experiment of this kind is opened.
    /// </summary>
    public interface IExperimentType
    {
        string Name { get; }
        IList<Tag> Tags { get; }
        ExperimentBase Open(string path, ProjectBase project);
    }

    /// <summary>
    /// An experiment: its samples and results live in <see cref="Directory"/>, a folder of the
    /// project's folder named after the experiment.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class ExperimentBase : DerivableDataContractReferenceBase
    {
        public const string FileExtension = ".experiment";

        private string _directory;

        protected ExperimentBase()
        {
        }

        protected ExperimentBase(string name, ProjectBase project, IExperimentType experimentType)
        {
            Name = name;
            Project = project;
            ExperimentType = experimentType;
        }

        [DataMember(Order = 0)]
        public string Name { get; set; }

        [DataMember(Order = 0)]
        public string ExperimentTypeName { get; set; }

        public ProjectBase Project { get; set; }

        public IExperimentType ExperimentType
        {
            get { return _experimentType; }
            set
            {
                _experimentType = value;
                if (value != null)
                    ExperimentTypeName = value.Name;
            }
        }

        private IExperimentType _experimentType;

        /// <summary>
        /// The experiment's folder: in the project's folder when there is a project, else as set.
        /// </summary>
        public string Directory
        {
            get { return Project != null ? Path.Combine(Project.Directory, Name) : _directory ?? Name; }
            set { _directory = value; }
        }

        /// <summary>
        /// The experiment file.
        /// </summary>
        public string Location => Path.Combine(Directory, Name + FileExtension);

        public virtual IEnumerable<Sample> Samples => Enumerable.Empty<Sample>();

        /// <summary>
        /// True for experiments that open their own processing dialog.
        /// </summary>
        public virtual bool UsesCustomProcessingDialog => false;

        /// <summary>
        /// Writes the experiment file.
        /// </summary>
        public abstract void Save();

        public virtual void CreateDirectoryStructure()
        {
            System.IO.Directory.CreateDirectory(Directory);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A project: a file that lists its experiments (each by file and experiment type) and the
    /// folder beside it that holds them.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProjectBase : DerivableDataContractReferenceBase
    {
        public const string FileExtension = ".stproj";

        public ProjectBase()
        {
        }

        public ProjectBase(string location)
        {
            Location = location;
            Name = Path.GetFileNameWithoutExtension(location);
        }

        [DataMember(Order = 0)]
        public string Name { get; set; }

        /// <summary>
        /// The project file.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The folder of the experiments: the project file's folder.
        /// </summary>
        public string Directory => Path.GetDirectoryName(Path.GetFullPath(Location));

        private IList<ExperimentBase> _experiments;

        /// <summary>
        /// The open experiments (not stored in the project file, which lists their files).
        /// </summary>
        public IList<ExperimentBase> Experiments => _experiments ?? (_experiments = new List<ExperimentBase>());

        [DataMember(Order = 1)]
        private List<ExperimentEntry> ExperimentEntries { get; set; } = new List<ExperimentEntry>();

        /// <summary>
        /// Saves every experiment and then the project file.
        /// </summary>
        public void Save()
        {
            foreach (var experiment in Experiments)
            {
                experiment.CreateDirectoryStructure();
                experiment.Save();
            }

            ExperimentEntries = Experiments.Select(e => new ExperimentEntry
            {
                RelativePath = MakeRelative(e.Location),
                ExperimentTypeName = e.ExperimentTypeName
            }).ToList();
            using (var stream = new FileStream(Location, FileMode.Create))
                new XmlSerializer().Serialize(stream, this);
        }

        /// <summary>
        /// Reads a project file and opens its experiments with the matching experiment types; an
        /// experiment whose type is not among them is left out.
        /// </summary>
        public static ProjectBase Open(string location, IEnumerable<IExperimentType> experimentTypes)
        {
            ProjectBase project;
            using (var stream = new FileStream(location, FileMode.Open, FileAccess.Read))
                project = new XmlSerializer().Deserialize<ProjectBase>(stream);
            project.Location = location;
            var types = (experimentTypes ?? Enumerable.Empty<IExperimentType>()).ToList();
            foreach (var entry in project.ExperimentEntries ?? new List<ExperimentEntry>())
            {
                var type = types.FirstOrDefault(t => t.Name == entry.ExperimentTypeName);
                if (type == null) continue;
                var experiment = type.Open(Path.Combine(project.Directory, entry.RelativePath), project);
                experiment.Project = project;
                experiment.ExperimentType = type;
                project.Experiments.Add(experiment);
            }

            return project;
        }

        private string MakeRelative(string path)
        {
            var full = Path.GetFullPath(path);
            var root = Directory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return full.StartsWith(root, StringComparison.Ordinal) ? full.Substring(root.Length) : full;
        }

        [DataContract]
        private class ExperimentEntry
        {
            [DataMember(Order = 0)] public string RelativePath { get; set; }
            [DataMember(Order = 1)] public string ExperimentTypeName { get; set; }
        }
    }
}
