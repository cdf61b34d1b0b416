/*
 * Saves and loads an analysis result for an experiment: a list of peptide labelling results plus a
 * name, a location, a processing routine and an optional percent threshold. Results are written to
 * ".clresult" files with the first serializer in a fixed list. They are read back by trying each
 * serializer in order until one returns a non-null object. After loading, each run result is
 * reattached to the experiment run with the same file name and flagged for full re-extraction and
 * recalculation. The sequences of its PSMs are also set to its peptide's sequence.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using XmlSerializer = SelvaTor.Core.Serialization.XmlSerializer;

namespace CLApp.Core.Domain
{
    [DataContract(IsReference = true)]
    public class Result
    {
        /// <summary>
        /// Order matters: Save writes only with the first entry, while Open tries every entry from
        /// top to bottom.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer>
        {
            new XmlBinarySerializer(),
            new GzipXmlBinarySerializer(),
            new XmlSerializer(),
            new GzipXmlSerializer()
        };

        private const string ResultFileExtension = ".clresult";

        [DataMember] public IList<PeptideLabellingResult> LabellingResults { get; set; } = new List<PeptideLabellingResult>();

        public Result(string name, Experiment experiment)
        {
            // The version is taken from the entry assembly, or from this assembly when there is no
            // entry assembly. DateTime.Now is read again on the Location line, so the stamp and
            // the file name can differ by a second.
            StudioVersionAndTimeStamp = $"v{(Assembly.GetEntryAssembly() ?? typeof(Result).Assembly).GetName().Version} {DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss")}";
            Experiment = experiment;
            Name = name;
            // The time is formatted with dots, so the file name contains no colons. Two results
            // created in the same second get the same Location.
            Location = Path.Combine(Experiment.ResultsLocation, "Result - " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ResultFileExtension);
        }

        /// <summary>
        /// Experiment is not a data member, so Open assigns it after deserialization.
        /// </summary>
        public Experiment Experiment { [DebuggerStepThrough] get; internal set; }

        [DataMember]
        public string StudioVersionAndTimeStamp { [DebuggerStepThrough] get; private set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public PersistedProcessingRoutine ProcessingRoutine { get; set; }

        [DataMember]
        public double? PercentInterpolationThreshold { get; set; }

        public double InterpolationThreshold
        {
            [DebuggerStepThrough]
            get
            {
                // Worked example: a value of 25 gives 0.25, and a value of null gives 0.
                if (PercentInterpolationThreshold == null)
                {
                    return 0;
                }

                return (double)PercentInterpolationThreshold.Value / 100;
            }
        }

        #region File Operations

        public static List<Result> OpenDirectory(Experiment experiment)
        {
            var resultFiles = Directory.GetFiles(experiment.ResultsLocation, "*" + ResultFileExtension);
            // A file that no serializer can read is left out.
            var list = resultFiles.Select(resultFile => Open(experiment, resultFile)).Where(result => result != null).ToList();
            return list;
        }

        public static Result Open(Experiment experiment, string path)
        {
            var stopwatch = Stopwatch.StartNew();
            Result result = null;
            foreach (var serializer in _serializers)
            {
                // A new stream is opened for each serializer, so every attempt reads from the
                // start of the file rather than from where the previous failed read stopped.
                using (var fs = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Result>(fs);
                        if (result != null)
                        {
                            break;
                        }

                        // Wasn't supposed to throw exception but render the file 
                        // serializer couldn't read as null. Go to next serializer.
                    }
                    catch (Exception)
                    {
                        // Result couldn't be deserialized using serializer. 
                        // Go to the next serializer.
                        continue;
                    }
                }
            }

            // This is reached when every serializer threw or returned null; OpenDirectory drops
            // these.
            if (result == null)
            {
                return null;
            }

            // Location is replaced with the path that was actually read, so a later Save writes
            // back to that file.
            result.Location = path;
            result.Experiment = experiment;

            var dictionary = new Dictionary<string, Run>();
            foreach (var run in experiment.Runs)
            {
                // Add throws if two runs share a file name. The indexer below throws if a run
                // result names a file that is not in the experiment. Neither exception is caught
                // here.
                dictionary.Add(run.FileName, run);
            }

            foreach (var runResult in from item in result.LabellingResults
                                      from runResult in item.RunResults
                                      select runResult)
            {
                runResult.Run = dictionary[runResult.FileName];
                runResult.RequiresReCalculations = true;
                runResult.RequiresMS2Extraction = true;
                runResult.RequiresMSExtraction = true;
                runResult.RequiresXICExtraction = true;

                // Union drops PSM objects that appear both on the peptide and in a state, so each
                // one is visited only once.
                foreach (var psm in runResult.Peptide.PSMs
                                    .Union(runResult.States.Select(kvp => kvp.Value)
                                        .SelectMany(state => state.PSMs)))
                {
                    if (psm.Sequence != runResult.Peptide.Sequence)
                    {
                        psm.Sequence = runResult.Peptide.Sequence;
                    }
                }
            }

            return result;
        }

        public void Save()
        {
            // FileMode.Create truncates any existing file at Location before writing.
            using (var fs = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(fs, this);
            }
        }

        public void Delete()
        {
            File.Delete(Location);
        }
        #endregion
    }
}
