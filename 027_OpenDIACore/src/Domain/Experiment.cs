/*
 * Represents an experiment saved as XML through data contracts, with Data, Results and Temp
 * folders under its directory. Open reads an experiment file and then restores the state that is
 * not stored in it: the owning project, the results read from the Results folder, each run's link
 * back to the experiment and its full path, and the swath windows read from a CSV or TSV file.
 * Save writes the experiment file and then each result. The paths of the transitions, iRT and
 * swath files are built from the stored file names and the Data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Globalization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Serialization;

using CsvHelper;
using CsvHelper.Configuration;
using ISerializer = SelvaTor.Core.Serialization.ISerializer;

namespace OpenDIA.Core.Domain
{
    [DataContract(IsReference = true)]
    public class Experiment : ExperimentBase
    {
        /// <summary>
        /// Open tries these serializers in list order. Save always writes with the first one, so
        /// the first entry sets the file format.
        /// </summary>
        static readonly IList<ISerializer> _serializers = new List<ISerializer>(new []
        {
            new XmlSerializer(),
        });

        /// <summary>
        /// Only DataMember properties are stored. Results and SwathWindows are rebuilt after
        /// loading. The Order values fix the element sequence: IsPRM 0, Runs 1, transitions 2, iRT
        /// 3, swath windows 4.
        /// </summary>
        [DataMember(Name = "Runs", Order = 1)]
        public List<Run> Runs { get; set; } = new List<Run>();

        public List<Result> Results { get; private set; } = new List<Result>();

        public List<Range> SwathWindows { get; private set; } = new List<Range>();

        public Experiment()
        {
        }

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

        public string TempLocation
        {
            get
            {
                return Path.Combine(this.Directory, "Temp");
            }
        }

        [DataMember(Name = "IsPRM", Order = 0)]
        public bool IsPRM { get; set; }

        [DataMember(Name = "TransitionsFileName", Order = 2)]
        public string TransitionsFileName { get; set; }

        public string TransitionsFilePath
        {
            get { return Path.Combine(this.DataLocation, this.TransitionsFileName); }
        }

        [DataMember(Name = "iRTTransitionsFileName", Order = 3)]
        public string iRTTransitionsFileName { get; set; }

        public string iRTTransitionsFilePath
        {
            get
            {
                // With no file name set, this returns null instead of a path, so callers can tell
                // the file is absent.
                if (string.IsNullOrEmpty(this.iRTTransitionsFileName))
                {
                    return null;
                }
                return Path.Combine(this.DataLocation, this.iRTTransitionsFileName);
            }
        }

        [DataMember(Name = "SwathWindowsFileName", Order = 4)]
        public string SwathWindowsFileName { get; set; }

        public string SwathWindowsPath
        {
            get
            {
                // Returns null when no file name is set. LoadSwathWindows relies on this, because
                // File.Exists(null) is false and loading is then skipped.
                if (string.IsNullOrEmpty(this.SwathWindowsFileName))
                {
                    return null;
                }
                return Path.Combine(this.DataLocation, this.SwathWindowsFileName);
            }
        }

        public static Experiment Open(string path, ProjectBase project)
        {
            Experiment experiment = null;
            // Each serializer gets a new stream, so every attempt reads from the start of the
            // file. If a serializer throws or returns null, the next one is tried.
            foreach (var serializer in _serializers)
            {
                using (FileStream inputStream = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        experiment = serializer.Deserialize<Experiment>(inputStream);
                        if (experiment != null) { break; }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }

            if (experiment != null)
            {
                experiment.Project = project;
                // Results are not stored in the experiment file, so they are read back from the
                // results directory each time the experiment opens.
                experiment.Results = Result.OpenDirectory(experiment).ToList();
                foreach (Run r in experiment.Runs)
                {
                   r.Experiment = experiment;
                    // Run file names are stored relative to the experiment directory. For example,
                    // "a.wiff" becomes Directory/a.wiff.
                    r.FullPath = Path.Combine(experiment.Directory, r.FileName);
                }

                // Load SWATH windows if specified
                experiment.LoadSwathWindows();
            }
            else
            {
                // Reached only when every serializer threw or returned null. The message names the
                // path and the serializers that were tried.
                throw new SerializationException("Cannot deserialize '" + path + "' into type: " + typeof(Experiment) + ". Tried serializers in order: " + string.Join(", ", _serializers));
            }

            return experiment;
        }

        public override void Save()
        {
            using (FileStream outputStream = new FileStream(this.Location, FileMode.Create))
            {
                _serializers.First().Serialize(outputStream, this);

                // Each result is saved after the experiment is written, while the experiment
                // stream is still open.
                foreach (Result r in this.Results)
                {
                    r.Save();
                }
            }
        }

        public override void CreateDirectoryStructure()
        {
            base.CreateDirectoryStructure();

            System.IO.Directory.CreateDirectory(this.DataLocation);
            System.IO.Directory.CreateDirectory(this.ResultsLocation);
            System.IO.Directory.CreateDirectory(this.TempLocation);
        }

        internal void LoadSwathWindows()
        {
            if (!File.Exists(this.SwathWindowsPath)) return;
            
            try
            {
                string extension = Path.GetExtension(this.SwathWindowsPath).ToLowerInvariant();
                // The extension check ignores case, so ".TSV" also works. Files with any other
                // extension leave SwathWindows unchanged.
                if (extension != ".tsv" && extension != ".csv") return;
                
                // Invariant culture means decimals must use a dot. Setting MissingFieldFound to
                // null stops CsvHelper from throwing when a row lacks a column.
                var config = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = extension == ".tsv" ? "\t" : ",",
                    MissingFieldFound = null
                };
                
                using (var reader = new StreamReader(
                    new FileStream(this.SwathWindowsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                using (var csv = new CsvReader(reader, config))
                {
                    // The list is replaced only after the file has opened. An exception in a later
                    // row ends loading silently and keeps the rows already added.
                    this.SwathWindows = new List<Range>();
                    foreach (var record in csv.GetRecords<SwathWindow>())
                    {
                        // Each row's Start and End become one Range, in file order.
                        this.SwathWindows.Add(new Range(record.Start, record.End));
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
