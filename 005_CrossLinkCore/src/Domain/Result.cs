/*
 * Holds the outcome of one crosslink search over an experiment: scores, mass tolerances, per-run
 * results and grouped unique entries, stored as one file in the experiment's results folder. Open
 * tries each serializer in a fixed order until one yields a Result. It then re-attaches the loaded
 * run results to the experiment's live Run objects by sample file name, and points each one back
 * at the loaded Result. Save always writes with the first serializer, while Open can still read
 * every listed format. The shallow-copy constructor shares most collections with its source, so
 * changing one of them changes both results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using CrossLink.Processing;
using CrossLink.Processing.Steps.Scoring;
using PPI = CrossLink.Processing.Steps.Scoring.PPI;
using Sample = SelvaTor.Core.Domain.Sample;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain
{
    [DataContract(IsReference = true)]
    public class Result
    {
        public static Result Open(Experiment experiment, string path)
        {
            Result result = null;
            // Tries the serializers in list order and stops at the first that returns a non-null
            // Result.
            foreach (var serializer in _serializers)
            {
                // Each attempt opens a fresh stream, so every serializer starts reading at byte
                // zero rather than after bytes a failed attempt consumed.
                using (var file = new FileStream(path, FileMode.Open))
                {
                    // A serializer that cannot read the format throws; the exception is swallowed
                    // so the next serializer gets its turn.
                    try
                    {
                        result = serializer.Deserialize<Result>(file);
                        if (result != null)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            if (result == null)
            {
                // Thrown only after every serializer has failed or returned null; the message
                // names each serializer type in the order tried.
                throw new Exception("Result cannot be deserialized. Attempted in order: [" + String.Join(", ", _serializers.Select(s => s.GetType())) + "].");
            }
            // Location is set to the path actually opened, so FileName, ExportLocation and Save
            // follow the file wherever it now lives. Experiment has no DataMember attribute, so it
            // must be set again here.
            result.Location = path;
            result.Experiment = experiment;
            foreach (var runResult in result.RunResults)
            {
                if (runResult.Run != null)
                {
                    // Replaces the deserialized Run with the experiment's Run that has the same
                    // sample file name; if none matches, Run becomes null. A Run that was already
                    // null stays null.
                    runResult.Run = experiment.Runs.Where(item => item.Sample.FileName == runResult.Run.Sample.FileName).FirstOrDefault();
                }
                // Sets each run result's back-reference to the Result just loaded.
                runResult.Result = result;
            }
            // For a single-run experiment, a file that holds only pooled scores gets a per-file
            // entry keyed by that run's sample file name. This happens only when the per-file
            // dictionary is empty and the pooled list is not. The entry shares the same list
            // instance as the pooled scores.
            if (experiment.Runs.Count == 1)
            {
                if (result.DecoyScoresByFile.Count == 0 && result.DecoyScores.Count > 0)
                    result.DecoyScoresByFile.Add(experiment.Runs[0].Sample.FileName, result.DecoyScores);
                if (result.RealScoresByFile.Count == 0 && result.RealScores.Count > 0)
                    result.RealScoresByFile.Add(experiment.Runs[0].Sample.FileName, result.RealScores);
            }
            return result;
        }

        public const string ResultFileExtension = ".xlresult";

        /// <summary>
        /// Order matters: Open tries these from top to bottom, and Save always uses the first.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer>()
        {
            new GzipXmlBinarySerializer(),
            new BsonSerializer(),
            new XmlBinarySerializer(),
            new XmlSerializer(),
            new GzipXmlSerializer()
        };

        public Result()
        {
            // The stamp is "v", then the assembly version, a space and the local time as
            // yyyy-MM-dd HH.mm.ss. This class's own assembly is used when GetEntryAssembly returns
            // null.
            StudioVersionAndTimeStamp = "v" + (Assembly.GetEntryAssembly() ?? typeof(Result).Assembly).GetName().Version.ToString() + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
            // Collections start empty so a new result can be filled in directly;
            // ValidationCandidates is not created here and stays null.
            RunResults = new List<RunResult>();
            UniqueProteins = new List<UniqueProtein>();
            UniquePeptidePairs = new List<RunResultGroup>();
            UniqueResiduePeptidePairs = new List<CrossLinkSite>();
            UniqueLinkedResiduePairs = new List<UniqueResiduePair>();
            ProteinProteinInteractions = new List<PPI>();
            HeteroProteinInteractions = new List<PPI>();
            HomoProteinInteractions = new List<PPI>();
        }

        /// <summary>
        /// Gets a fresh stamp and a Location built from the new name. RunResults becomes a new list
        /// holding the same RunResult objects, and every other collection and value is shared with
        /// the source by reference.
        /// </summary>
        public Result(Result shallowCopied, string name)
        {
            StudioVersionAndTimeStamp = "v" + (Assembly.GetEntryAssembly() ?? typeof(Result).Assembly).GetName().Version.ToString() + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
            Name = name;
            RunResults = shallowCopied.RunResults.ToList();
            Experiment = shallowCopied.Experiment;
            Location = NewLocationFromName(Experiment, Name);
            ProcessingRoutine = shallowCopied.ProcessingRoutine;
            ParentMZTolerance = shallowCopied.ParentMZTolerance;
            ParentMZToleranceMode = shallowCopied.ParentMZToleranceMode;
            FragmentMZTolerance = shallowCopied.FragmentMZTolerance;
            FragmentMZToleranceMode = shallowCopied.FragmentMZToleranceMode;
            ScoreCutoff = shallowCopied.ScoreCutoff;
            RealScoresByFile = shallowCopied.RealScoresByFile;
            DecoyScoresByFile = shallowCopied.DecoyScoresByFile;
            RealScores = shallowCopied.RealScores;
            DecoyScores = shallowCopied.DecoyScores;
            RTModel = shallowCopied.RTModel;
            UniqueProteins = shallowCopied.UniqueProteins;
            UniquePeptidePairs = shallowCopied.UniquePeptidePairs;
            UniqueResiduePeptidePairs = shallowCopied.UniqueResiduePeptidePairs;
            UniqueLinkedResiduePairs = shallowCopied.UniqueLinkedResiduePairs;
            ProteinProteinInteractions = shallowCopied.ProteinProteinInteractions;
            HeteroProteinInteractions = shallowCopied.HeteroProteinInteractions;
            HomoProteinInteractions = shallowCopied.HomoProteinInteractions;
            Summary = shallowCopied.Summary;
        }

        /// <summary>
        /// Location is derived from the name inside the experiment's results folder, so Save writes
        /// there.
        /// </summary>
        public Result(string name, Experiment experiment)
            : this()
        {
            Experiment = experiment;
            Name = name;
            Location = NewLocationFromName(Experiment, Name);
        }

        public Experiment Experiment { get; internal set; }

        public string FileName
        {
            get
            {
                return Path.GetFileName(Location);
            }
        }
        public string FileNameWithoutExtension
        {
            get
            {
                return Path.GetFileNameWithoutExtension(Location);
            }
        }
        /// <summary>
        /// Names a sibling folder of the result file: a Location of C:\R\run1.xlresult gives
        /// C:\R\Exports - run1.
        /// </summary>
        public string ExportLocation
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Location), "Exports - " + FileNameWithoutExtension);
            }
        }

        /// <summary>
        /// The Order values fix the sequence of members in the serialized form. Only constructors
        /// and the deserializer can set this stamp.
        /// </summary>
        [DataMember(Order = 0)]
        public string StudioVersionAndTimeStamp { get; private set; }

        [DataMember(Order = 1)]
        public string Location { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public List<RunResult> RunResults { get; internal set; }

        /// <summary>
        /// Under DataContract rules, members without an Order, like this one and
        /// UniqueLinkedResiduePairs, are written before all ordered members.
        /// </summary>
        [DataMember]
        public List<RunResult> ValidationCandidates { get; set; }

        [DataMember(Order = 4)]
        public PersistedProcessingRoutine ProcessingRoutine { get; set; }


        /// <summary>
        /// Per-file real scores keyed by sample file name, as Open uses. The getter creates an
        /// empty dictionary on first read, so callers never get null even after deserialization
        /// skips the field.
        /// </summary>
        private Dictionary<string, List<(CrossLinkType type, double score)>> _realScoresByFile;
        [DataMember(Order = 5)]
        public Dictionary<string, List<(CrossLinkType type, double score)>> RealScoresByFile
        {
            get
            {
                if (_realScoresByFile == null)
                {
                    _realScoresByFile = new Dictionary<string, List<(CrossLinkType type, double score)>>();
                }
                return _realScoresByFile;
            }
            set
            {
                _realScoresByFile = value;
            }
        }

        /// <summary>
        /// Decoy counterpart of RealScoresByFile, with the same lazy creation and file-name keys.
        /// </summary>
        private Dictionary<string, List<(CrossLinkType type, double score)>> _decoyScoresByFile;
        [DataMember(Order = 6)]
        public Dictionary<string, List<(CrossLinkType type, double score)>> DecoyScoresByFile
        {
            get
            {
                if (_decoyScoresByFile == null)
                {
                    _decoyScoresByFile = new Dictionary<string, List<(CrossLinkType type, double score)>>();
                }
                return _decoyScoresByFile;
            }
            set
            {
                _decoyScoresByFile = value;
            }
        }

        [DataMember(Order = 7)]
        public double ParentMZTolerance { get; set; }

        [DataMember(Order = 8)]
        public MassToleranceOption ParentMZToleranceMode { get; set; }

        [DataMember(Order = 9)]
        public double FragmentMZTolerance { get; set; }

        [DataMember(Order = 10)]
        public MassToleranceOption FragmentMZToleranceMode { get; set; }


        /// <summary>
        /// The getter creates an empty dictionary when the backing field is null, so lookups need
        /// no null check.
        /// </summary>
        private Dictionary<string, double> _scoreCutoff;
        [DataMember(Order = 11)]
        public Dictionary<string, double> ScoreCutoff
        {
            get
            {
                if (_scoreCutoff == null)
                {
                    _scoreCutoff = new Dictionary<string, double>();
                }
                return _scoreCutoff;
            }
            set
            {
                _scoreCutoff = value;
            }
        }

        /// <summary>
        /// Pooled real scores across all files; Open copies them into RealScoresByFile for
        /// single-run experiments.
        /// </summary>
        private List<(CrossLinkType type, double score)> _realScores;
        [DataMember(Order = 12)]
        public List<(CrossLinkType type, double score)> RealScores
        {
            get
            {
                if (_realScores == null)
                {
                    _realScores = new List<(CrossLinkType type, double score)>();
                }
                return _realScores;
            }
            set
            {
                _realScores = value;
            }
        }

        private List<(CrossLinkType type, double score)> _decoyScores;
        [DataMember(Order = 13)]
        public List<(CrossLinkType type, double score)> DecoyScores
        {
            get
            {
                if (_decoyScores == null)
                {
                    _decoyScores = new List<(CrossLinkType type, double score)>();
                }
                return _decoyScores;
            }
            set
            {
                _decoyScores = value;
            }
        }

        [DataMember(Order = 14)]
        public (double rt, double delta, double deltaStdev) RTModel { get; set; }

        [DataMember(Order = 15)]
        public List<RunResultGroup> UniquePeptidePairs { get; set; }

        /// <summary>
        /// The serialized element name is UniqueResiduePairs, not the property name, so files using
        /// that element still map to this property.
        /// </summary>
        [DataMember(Order = 16, Name = "UniqueResiduePairs")]
        public List<CrossLinkSite> UniqueResiduePeptidePairs { get; set; }

        [DataMember]
        public List<UniqueResiduePair> UniqueLinkedResiduePairs { get; set; }

        [DataMember(Order = 17)]
        public List<UniqueProtein> UniqueProteins { get; set; }

        [DataMember(Order = 18)]
        public List<PPI> ProteinProteinInteractions { get; set; }

        [DataMember(Order = 19)]
        public List<PPI> HeteroProteinInteractions { get; set; }

        [DataMember(Order = 20)]
        public List<PPI> HomoProteinInteractions { get; set; }

        /// <summary>
        /// Not a DataMember, so it is not saved; after Open it is null until set, though the copy
        /// constructor carries it over.
        /// </summary>
        public ResultSummary Summary { get; set; }

        public void Save()
        {
            // FileMode.Create overwrites any existing file at Location.
            using (var file = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(file, this);
            }
        }

        public void Delete()
        {
            // Clears the in-memory run results before removing the file; File.Delete does not
            // throw when the file itself is absent.
            if (RunResults != null)
            {
                RunResults.Clear();
            }
            File.Delete(Location);
        }


        private static string GetFullPath(Experiment experiment)
        {
            return experiment.ResultsLocation;
        }

        /// <summary>
        /// The m/z defaults to 1000 when none is given, which only matters for PPM mode.
        /// </summary>
        public double GetParentMZToleranceForMass(double mz = 1000)
        {
            return GetMZTolerance(mz, ParentMZTolerance, ParentMZToleranceMode);
        }

        public double GetFragmentMZToleranceForMass(double mz = 1000)
        {
            return GetMZTolerance(mz, FragmentMZTolerance, FragmentMZToleranceMode);
        }

        public static string NewLocationFromName(Experiment exp, string name)
        {
            // The name goes through StringUtility.SanitizeStringAlphanumericWithDashes with "_",
            // then gets the .xlresult extension under the experiment's results folder.
            return Path.Combine(GetFullPath(exp), StringUtility.SanitizeStringAlphanumericWithDashes(name, "_") + ResultFileExtension);
        }

        private double GetMZTolerance(double mz, double massTolerance, MassToleranceOption option)
        {
            // In PPM mode the tolerance scales with m/z: 10 ppm at 1000 gives 1000 * 10 / 1e6 =
            // 0.01.
            if (option == MassToleranceOption.PPM)
            {
                return mz * massTolerance / 1e6;
            }
            else if (option == MassToleranceOption.Th)
            {
                // In Th mode the tolerance is an absolute width and ignores m/z.
                return massTolerance;
            }
            // Any other option gives a zero-width tolerance.
            return 0;
        }
    }
}
