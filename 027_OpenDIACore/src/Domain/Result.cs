/*
 * Stores one analysis result of an experiment in its own folder under the experiment's results
 * location, holding a data-contract file with the result's metadata beside an OpenSWATH results
 * table. Open reads that file back, trying the serializers in turn, then reattaches the experiment
 * and the folder. Save writes the file with the first serializer, and Delete removes the whole
 * folder. LoadTransitionResults needs the directory and experiment set: it parses the TSV/CSV
 * table into TransitionResults, then links each entry to a SWATH window and a run of the
 * experiment.
 */
namespace OpenDIA.Core.Domain
{
    #region Using Directories

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;

    using CsvHelper;
    using CsvHelper.Configuration;
    using CsvHelper.TypeConversion;
    using ISerializer = SelvaTor.Core.Serialization.ISerializer;

    using SelvaTor.Core;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Serialization;

    using OpenDIA.Core.Data;

    #endregion

    [DataContract(IsReference = true)]
    public class Result : DerivableDataContractReferenceBase
    {
        #region Constants

        /// <summary>
        /// File extension for previously saved results.
        /// </summary>
        public const string FileExtension = ".odiaresult";

        #endregion

        #region Static Fields

        /// <summary>
        /// Open tries these serializers in list order, and Save always uses the first, so with one
        /// entry both go through XmlSerializer.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer>
                                                                      {
                                                                          new XmlSerializer()
                                                                      };

        #endregion

        #region Fields

        /// <summary>
        /// Caches the chromatogram file once one is found, so the folder is scanned only until a
        /// match exists.
        /// </summary>
        private string _availableChromatogramFile;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Gives each new result a fresh Id and an empty list; deserialization bypasses this, which
        /// is why OnDeserialized re-creates the list.
        /// </summary>
        public Result()
        {
            Id = Guid.NewGuid();
            TransitionResults = new List<ScoredTransitionResult>();
        }

        public Result(Experiment experiment) : this()
        {
            Experiment = experiment;

            Date = DateTime.Now;
            // The name is "Result - " plus the local time to the second, so two results created
            // within the same second share a name and folder.
            Name = NewResultName(Date);
            Directory = Path.Combine(experiment.ResultsLocation, Name);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Experiment, Directory and IsLoaded are not data members; Open sets the first two after
        /// reading the file.
        /// </summary>
        public Experiment Experiment { get; private set; }

        public string Directory { get; private set; }

        public bool IsLoaded { get; set; }


        #endregion

        #region Properties

        [DataMember(Order = 0)]
        public Guid Id { get; private set; }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public DateTime Date { get; private set; }

        [DataMember(Order = 3)]
        public string OpenSWATHResultsFileName { get; set; }

        [DataMember(Order = 4)]
        public PersistedProcessingRoutine ProcessingRoutine { get; set; }

        [DataMember(Order = 5)]
        public TimeSpan TotalTime { get; set; }


        #endregion

        #region Public properties

        public string OpenSWATHResultsFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(OpenSWATHResultsFileName))
                {
                    return null;
                }
                // Null when no table is recorded; otherwise the table is expected inside the
                // result's own folder.
                return Path.Combine(Directory, OpenSWATHResultsFileName);
            }
        }

        public string OpenSWATHPdfReportFilePath
        {
            get
            {
                if (string.IsNullOrEmpty(OpenSWATHResultsFileName))
                {
                    return null;
                }
                // A table named "scores.tsv" gives "scores_ms2_report.pdf" in the same folder.
                return Path.Combine(Directory, Path.GetFileNameWithoutExtension(OpenSWATHResultsFileName) + "_ms2_report.pdf");
            }
        }

        public IEnumerable<string> AvailableChromFiles
        {
            get
            {
                // Directory.GetFiles throws DirectoryNotFoundException when the folder does not
                // exist.
                return System.IO.Directory.GetFiles(Directory, "*.chrom");
            }
        }

        public IEnumerable<string> AvailableSqMassFiles
        {
            get
            {
                return System.IO.Directory.GetFiles(Directory, "*.sqMass");
            }
        }

        public string AvailableChromatogramFile
        {
            get
            {
                if(string.IsNullOrEmpty(_availableChromatogramFile))
                {
                    // Union keeps the .sqMass files first, so one is preferred over a .chrom file;
                    // when neither exists the result stays null and the next read scans again.
                    _availableChromatogramFile = AvailableSqMassFiles.Union(AvailableChromFiles).FirstOrDefault();
                }
                return _availableChromatogramFile;
            }
        }

        public List<ScoredTransitionResult> TransitionResults { get; private set; }

        #endregion Public properties




        #region Public Methods and Operators

        public static string NewResultName(bool includeExtension = false)
        {
            return NewResultName(DateTime.Now, includeExtension);
        }

        public static string NewResultName(DateTime date, bool includeExtension = false)
        {
            string name = "Result - " + date.ToString("yyyy-MM-dd HH.mm.ss");
            if(includeExtension)
            {
                name += FileExtension;
            }
            return name;
        }

        public static IList<Result> OpenDirectory(Experiment experiment)
        {
            List<Result> results = new List<Result>();
            // Each subfolder of the results location is searched for files with FileExtension, and
            // every such file becomes one entry.
            foreach(string dir in System.IO.Directory.GetDirectories(experiment.ResultsLocation))
            {
                foreach(string resultPath in System.IO.Directory.GetFiles(dir, '*' + Result.FileExtension))
                {
                    results.Add(Result.Open(experiment, resultPath));
                }
            }
            return results;
        }

        public static Result Open(Experiment experiment, string path)
        {
            Result result = null;
            // A fresh stream is opened for each attempt so every serializer reads from the start;
            // a missing file throws from the FileStream constructor, outside the try, and reaches
            // the caller.
            foreach(ISerializer serializer in _serializers)
            {
                using(FileStream fileStream = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Result>(fileStream);
                        if(result != null)
                        {
                            break;
                        }
                    }
                    catch(Exception) { /* Just try a different serializer. */ }
                }
            }

            if(result != null)
            {
                // The folder comes from where the file was found, not from Name, so a renamed
                // result still points at the folder it was loaded from.
                result.Directory = Path.GetDirectoryName(path);
                result.Experiment = experiment;
            }
            
            return result;
        }

        public void Save()
        {
            // FileMode.Create overwrites an existing file; if Name changed since the last save, a
            // second file is written beside the old one and OpenDirectory would then load both.
            using(FileStream fileStream = new FileStream(Path.Combine(this.Directory, this.Name + FileExtension), FileMode.Create))
            {
                _serializers.First().Serialize(fileStream, this);
            }
        }
        public void Delete()
        {
            if(System.IO.Directory.Exists(this.Directory))
            {
                // Recursive delete removes the saved result together with its table and
                // chromatogram files.
                System.IO.Directory.Delete(this.Directory, true);
            }
        }

        public void LoadTransitionResults()
        {
            this.LoadTransitionResultsTSV();
            // Windows are loaded only when the experiment has none, with null and empty treated
            // alike.
            if((this.Experiment.SwathWindows?.Count ?? 0) == 0)
            {
                this.Experiment.LoadSwathWindows();
            }
            foreach(ScoredTransitionResult transitionResult in this.TransitionResults)
            {
                // The SWATH window is the experiment's window that holds the precursor m/z (of
                // overlapping ones, the one whose centre is nearest); null when none does.
                transitionResult.SwathWindow = (this.Experiment.SwathWindows ?? new List<Range>()).Where(window => window.ContainsValue(transitionResult.MZ))
                    .OrderBy(window => Math.Abs((window.Minimum + window.Maximum) / 2 - transitionResult.MZ)).FirstOrDefault();
                // Each entry gets the first run, in Runs order, whose file name without extension
                // equals that of the entry's FileName. An entry that matches no run gets null.
                transitionResult.Run = this.Experiment.Runs.FirstOrDefault(
                    run => string.Equals(Path.GetFileNameWithoutExtension(transitionResult.FileName), Path.GetFileNameWithoutExtension(run.FileName), StringComparison.OrdinalIgnoreCase));
            }
            // Set even when no table was read, since the TSV loader returns silently on a missing
            // name, wrong extension or read error.
            IsLoaded = true;
        }


        private void LoadTransitionResultsOSW()
        {
            // The file name change to .osw stays on the result and would be written by a later
            // Save.
            if(Path.GetExtension(OpenSWATHResultsFileName).ToLowerInvariant() == ".tsv")
            {
                OpenSWATHResultsFileName = Path.ChangeExtension(OpenSWATHResultsFileName, ".osw");
            }
            OSWReader reader = new OSWReader(OpenSWATHResultsFilePath);
            this.TransitionResults = reader.GetScoredTransitionResults(0.01).ToList();
        }


        private void LoadTransitionResultsTSV()
        {
            // Without a table name the current TransitionResults list is left as it is.
            if(string.IsNullOrEmpty(OpenSWATHResultsFilePath))
            {
                return;
            }
            try
            {
                string ext = Path.GetExtension(this.OpenSWATHResultsFilePath).ToLowerInvariant();
                // Any other extension also leaves the list unchanged.
                if(ext != ".tsv" && ext != ".csv")
                {
                    return;
                }
                // With MissingFieldFound set to null, short rows are read instead of throwing.
                // InvariantCulture makes number parsing the same on every machine locale. Members
                // of other classes (the run, the cached data) are not columns.
                var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
                {
                    Delimiter = ext == ".tsv" ? "\t" : ",",
                    MissingFieldFound = null,
                    IgnoreReferences = true
                };
                // FileShare.ReadWrite lets the table be read while another process still has it
                // open for writing.
                using(var fileStream = new FileStream(this.OpenSWATHResultsFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using(var reader = new StreamReader(fileStream))
                using(var csvReader = new CsvReader(reader, configuration))
                {
                    // ToList reads every row before the stream closes; the list is replaced only
                    // after all rows parse, so a failure caught below keeps the previous contents.
                    TransitionResults = csvReader.GetRecords<ScoredTransitionResult>().ToList();
                }
            }
            catch(Exception) { }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // The constructor does not run on deserialization.
            TransitionResults = new List<ScoredTransitionResult>();
            // Maps a stored .osw name back to .tsv so LoadTransitionResultsTSV accepts it; only
            // the name changes, so a .tsv file of that name must exist in the folder.
            if(Path.GetExtension(OpenSWATHResultsFileName).ToLowerInvariant() == ".osw")
            {
                OpenSWATHResultsFileName = Path.ChangeExtension(OpenSWATHResultsFileName, ".tsv");
            }
        }

        #endregion
    }
}
