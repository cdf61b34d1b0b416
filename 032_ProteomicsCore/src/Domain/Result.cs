/*
 * Bundles the output of one processing routine run and stores it as a file in the experiment's
 * results folder. The first constructor builds the file path from the name. Save writes through
 * the first serializer. Open tries each serializer in turn, then sets Location and Experiment,
 * which are not serialized. It also points the runs of matches, identifications and features back
 * at the experiment's run objects, matched by sample file name, so the experiment's Runs must be
 * in place before Open is called. The copy constructor gives a result with new lists that hold the
 * same items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// The outcome of one processing routine run on an experiment: protein results with their
    /// matches and identifications, MS1 features and the RT normalisation.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Result
    {
        /// <summary>
        /// Appended by the first constructor; Open accepts any path.
        /// </summary>
        public const string ResultFileExtension = ".pidresult";

        /// <summary>
        /// Holds one serializer: Save writes with the first entry, and Open tries the entries in
        /// order until one returns a result.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer> { new XmlSerializer() };

        private List<ProteinResult> _runResults;
        private List<PeptideIdentification> _peptideIdentifications;
        private List<FeatureResult> _ms1Features;
        private List<double> _standardPeptideRTs;
        private List<double> _standardPeptideIndexedRTs;

        public Result(string name, Experiment experiment)
        {
            // When there is no entry assembly, GetEntryAssembly returns null, and the version is
            // then taken from this library's assembly instead.
            StudioVersionAndTimeStamp = "v" + (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Result).Assembly).GetName().Version + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
            Name = name;
            Experiment = experiment;
            // Each invalid file-name character splits the name and the pieces are rejoined with
            // "_": on Windows "a<>b" becomes "a__b.pidresult".
            Location = Path.Combine(experiment.ResultsLocation, string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ResultFileExtension);
        }

        /// <summary>
        /// A copy sharing the protein results, identifications and features of result, in lists of
        /// its own.
        /// </summary>
        public Result(Result result)
        {
            StudioVersionAndTimeStamp = result.StudioVersionAndTimeStamp;
            Name = result.Name;
            Location = result.Location;
            Experiment = result.Experiment;
            ProcessingRoutine = result.ProcessingRoutine;
            RTModel = result.RTModel;
            // The items are added to this copy's own lists, so adding to or removing from one
            // result's list leaves the other unchanged, while the items themselves are shared.
            RunResults.AddRange(result.RunResults);
            PeptideIdentifications.AddRange(result.PeptideIdentifications);
            MS1Features.AddRange(result.MS1Features);
            // A null list stays null; otherwise a new list with the same records is made.
            GivenRTReferenceTransitions = result.GivenRTReferenceTransitions?.ToList();
            StandardPeptideRTs.AddRange(result.StandardPeptideRTs);
            StandardPeptideIndexedRTs.AddRange(result.StandardPeptideIndexedRTs);
        }

        /// <summary>
        /// Not a data member, so a loaded result has no experiment until Open sets it.
        /// </summary>
        public Experiment Experiment { get; private set; }

        /// <summary>
        /// Not serialized; Open sets it to the path the file was read from, so a later Save writes
        /// back to that file.
        /// </summary>
        public string Location { get; set; }

        [DataMember(Order = 0)]
        public string StudioVersionAndTimeStamp { get; private set; }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public PersistedProcessingRoutine ProcessingRoutine { get; set; }

        [DataMember(Order = 3)]
        public List<ProteinResult> RunResults
        {
            get { return _runResults ?? (_runResults = new List<ProteinResult>()); }
            private set { _runResults = value; }
        }

        [DataMember(Order = 4)]
        public List<PeptideIdentification> PeptideIdentifications
        {
            get { return _peptideIdentifications ?? (_peptideIdentifications = new List<PeptideIdentification>()); }
            private set { _peptideIdentifications = value; }
        }

        [DataMember(Order = 5)]
        public List<FeatureResult> MS1Features
        {
            get { return _ms1Features ?? (_ms1Features = new List<FeatureResult>()); }
            private set { _ms1Features = value; }
        }

        /// <summary>
        /// Linear RT to indexed RT model.
        /// </summary>
        [DataMember(Order = 6)]
        public (double slope, double intercept, double rSquared) RTModel { get; set; }

        /// <summary>
        /// Reference transitions read from the RT standard file given to the routine; not saved.
        /// </summary>
        public List<TransitionGroupRecord> GivenRTReferenceTransitions { get; set; }

        [DataMember(Order = 7)]
        public List<double> StandardPeptideRTs
        {
            get { return _standardPeptideRTs ?? (_standardPeptideRTs = new List<double>()); }
            private set { _standardPeptideRTs = value; }
        }

        [DataMember(Order = 8)]
        public List<double> StandardPeptideIndexedRTs
        {
            get { return _standardPeptideIndexedRTs ?? (_standardPeptideIndexedRTs = new List<double>()); }
            private set { _standardPeptideIndexedRTs = value; }
        }

        public void Save()
        {
            // CreateDirectory makes any missing folders and does nothing when the folder already
            // exists.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Location));
            // FileMode.Create overwrites an existing file, so a save replaces the earlier content.
            using (var stream = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(stream, this);
            }
        }

        public static Result Open(Experiment experiment, string path)
        {
            Result result = null;
            foreach (var serializer in _serializers)
            {
                // A fresh stream for each serializer makes each attempt read from the start of the
                // file, whatever a failed attempt consumed.
                using (var stream = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Result>(stream);
                        // A null result counts as a failure, so the next serializer is tried.
                        if (result != null) break;
                    }
                    catch (Exception)
                    {
                        // the next serializer is tried
                    }
                }
            }

            // Reached when every serializer threw or returned null; the message names the path.
            if (result == null)
                throw new SerializationException("Cannot deserialize '" + path + "' into type: " + typeof(Result));

            result.Location = path;
            result.Experiment = experiment;

            // Runs are stored with the result; they are pointed back at the experiment's own runs.
            var runs = experiment.Runs.GroupBy(run => run.Sample.FileName).ToDictionary(g => g.Key, g => g.First());
            // A match whose run file name is not among the experiment's runs keeps the run object
            // that was deserialized with it.
            foreach (var psm in result.RunResults.SelectMany(pr => pr.PeptideSpectrumMatches))
                if (psm.Run != null && runs.TryGetValue(psm.Run.Sample.FileName, out var run)) psm.Run = run;
            // Covers identifications held directly by the result and those inside each protein
            // result; an identification reached both ways is simply assigned the same run twice.
            foreach (var pid in result.PeptideIdentifications.Concat(result.RunResults.SelectMany(pr => pr.PeptideIdentifications)))
                if (pid.Run != null && runs.TryGetValue(pid.Run.Sample.FileName, out var run)) pid.Run = run;
            // Features are repointed in the same way as matches and identifications.
            foreach (var feature in result.MS1Features)
                if (feature.Run != null && runs.TryGetValue(feature.Run.Sample.FileName, out var run)) feature.Run = run;

            return result;
        }

        /// <summary>
        /// Lists that show results display them by name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
