/*
 * Holds a proteomics experiment's runs, FASTA name, modification rules, labelings and results, and
 * reads and writes it through a list of serializers. Open tries each serializer in turn on a fresh
 * stream of the file. It then points the project and every run back at the experiment and loads
 * each result file found in the Results folder. Save writes the experiment with the first
 * serializer and then saves each result to its own file. The list properties create an empty list
 * on first read, so an instance built by deserialization without that list still returns an empty
 * list, not null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using HXLabeling = HXApp.Core.Domain.Labeling;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// A proteomics experiment: its runs, the FASTA database searched, the modifications and
    /// labelings, and the results computed from them (saved beside it in Results).
    /// </summary>
    [DataContract(IsReference = true)]
    public class Experiment : ExperimentBase
    {
        /// <summary>
        /// Open tries these serializers in order, but Save uses only the first, so the first one's
        /// format is what gets written. The list holds a single XmlSerializer.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer> { new XmlSerializer() };

        private List<Run> _runs;
        private List<AminoAcidModificationRule> _aminoAcidModifications;
        private List<HXLabeling> _labelings;
        private List<Protein> _proteins;
        private List<Result> _results;

        public Experiment()
        {
        }

        public Experiment(string name, ProjectBase project, IExperimentType experimentType)
            : base(name, project, experimentType)
        {
        }

        public string DataLocation => Path.Combine(Directory, "Data");

        public string ResultsLocation => Path.Combine(Directory, "Results");

        [DataMember(Order = 1)]
        public List<Run> Runs
        {
            get { return _runs ?? (_runs = new List<Run>()); }
            private set { _runs = value; }
        }

        public override IEnumerable<Sample> Samples => Runs.Select(run => run.Sample);

        /// <summary>
        /// File name of the FASTA database inside DataLocation, or a full path.
        /// </summary>
        [DataMember(Order = 2)]
        public string FASTAFileName { get; set; }

        /// <summary>
        /// Null when no FASTA name is set. Path.Combine returns the second part unchanged when it
        /// is rooted, so a full path is used as is, while "db.fasta" becomes Data/db.fasta under
        /// the experiment's directory.
        /// </summary>
        public string FullFASTAFilePath => string.IsNullOrEmpty(FASTAFileName) ? null : Path.Combine(DataLocation, FASTAFileName);

        [DataMember(Order = 3)]
        public List<AminoAcidModificationRule> AminoAcidModifications
        {
            get { return _aminoAcidModifications ?? (_aminoAcidModifications = new List<AminoAcidModificationRule>()); }
            private set { _aminoAcidModifications = value; }
        }

        [DataMember(Order = 4)]
        public List<HXLabeling> Labelings
        {
            get { return _labelings ?? (_labelings = new List<HXLabeling>()); }
            private set { _labelings = value; }
        }

        /// <summary>
        /// Read from the FASTA database on first use.
        /// </summary>
        public List<Protein> Proteins
        {
            get
            {
                // Read once and kept. A later change to FASTAFileName or to the file is not seen,
                // and a missing file yields an empty list that stays cached.
                if (_proteins == null)
                {
                    var path = FullFASTAFilePath;
                    _proteins = path != null && File.Exists(path)
                        ? ProteinUtility.GetProteinsFromFASTA(File.ReadAllText(path)).ToList()
                        : new List<Protein>();
                }

                return _proteins;
            }
        }

        public List<Result> Results
        {
            get { return _results ?? (_results = new List<Result>()); }
            private set { _results = value; }
        }

        public static Experiment Open(string path, ProjectBase project)
        {
            Experiment experiment = null;
            foreach (var serializer in _serializers)
            {
                // A new stream is opened for each serializer so that each one reads from the start
                // of the file. The using block closes it before the next attempt.
                using (var stream = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        // The first serializer that returns a non-null experiment ends the loop.
                        // One that throws or returns null passes the file to the next.
                        experiment = serializer.Deserialize<Experiment>(stream);
                        if (experiment != null) break;
                    }
                    catch (Exception)
                    {
                        // the next serializer is tried
                    }
                }
            }

            // Reached only when every serializer has failed. The message lists them through their
            // ToString.
            if (experiment == null)
                throw new SerializationException("Cannot deserialize '" + path + "' into type: " + typeof(Experiment) + ". Tried serializers in order: " + string.Join(", ", _serializers));

            // Set after reading so that the experiment refers to the project it was opened from
            // and each run refers back to this experiment.
            experiment.Project = project;
            foreach (var run in experiment.Runs)
                run.Experiment = experiment;

            // Results are not part of the experiment file; each is read from its own file.
            if (System.IO.Directory.Exists(experiment.ResultsLocation))
            {
                // Every file with the result extension in the Results folder becomes a result.
                // Without that folder, no results are loaded.
                foreach (var file in System.IO.Directory.GetFiles(experiment.ResultsLocation, "*" + Result.ResultFileExtension))
                    experiment.Results.Add(Result.Open(experiment, file));
            }

            return experiment;
        }

        public override void Save()
        {
            // FileMode.Create overwrites any existing file at Location.
            using (var stream = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(stream, this);
            }

            // The experiment file does not contain the results, so each result writes its own file
            // here.
            foreach (var result in Results)
                result.Save();
        }

        public override void CreateDirectoryStructure()
        {
            base.CreateDirectoryStructure();

            // These are the folders that FullFASTAFilePath and the result loading in Open look in.
            System.IO.Directory.CreateDirectory(DataLocation);
            System.IO.Directory.CreateDirectory(ResultsLocation);
        }
    }
}
