/*
 * Holds the outcome of processing one experiment and stores it in a result file, which it reads
 * back, repairs and indexes. Open tries each serializer in turn on the file until one returns an
 * object. It then re-attaches the experiment, links fragment results to their parent run results
 * and rebuilds the per-peptide lookup maps. Last it fills values that older files leave at zero.
 * Save writes with the first serializer, so a file saved here is read by the first attempt in
 * Open. The lookup maps are not persisted and are rebuilt on demand, either by a getter that finds
 * its map null or by an explicit BuildFastQueryDataStructures call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using HXApp.Core.Processing;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// With IsReference set, an object reached from several places, such as a peptide shared by
    /// many run results, is written once and comes back as one shared instance.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Result
    {
        /// <summary>
        /// Appended by NewLocationFromName; the debug export also swaps it for its own suffixes to
        /// name its side files.
        /// </summary>
        public const string ResultFileExtension = ".hxresult";

        /// <summary>
        /// Order matters: Open tries these in list order, and Save always uses the first,
        /// GzipXmlBinarySerializer. The list is static and shared by every Result.
        /// </summary>
        private static readonly IList<ISerializer> _serializers
            = new List<ISerializer> {new GzipXmlBinarySerializer(), new XmlBinarySerializer(), new XmlSerializer(), new GzipXmlSerializer()};

        /// <summary>
        /// Nullable and true by default; Save strips XIC data only when this is exactly false, so
        /// null keeps the data.
        /// </summary>
        [DataMember(Order = 8)]
        public bool? SavesXICData { get; set; } = true;

        [DataMember(Order = 9)]
        public bool? SavesMSData { get; set; } = true;

        /// <summary>
        /// Starts each list empty so a new Result never holds a null collection before it is
        /// filled.
        /// </summary>
        public Result()
        {
            // Builds "v" followed by the entry assembly's version, then a local time stamp in the
            // form yyyy-MM-dd HH.mm.ss. When the process has no entry assembly, it uses the
            // version of the assembly that holds Result.
            StudioVersionAndTimeStamp = "v" + (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Result).Assembly).GetName().Version + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss");
            RunResults = new List<RunResult>();
            DeuterationResults = new List<DeuterationResult>();
            ComparisonResults = new List<TwoStateDeuterationComparisonResult>();
            ResidueResults = new List<ResidueResult>();
            FragmentRunResults = new List<RunResult>();
        }

        /// <summary>
        /// The experiment must be set before Location is computed, because the file path comes from
        /// the experiment's ResultsLocation.
        /// </summary>
        public Result(string name, Experiment experiment) : this()
        {
            this.Experiment = experiment;

            Name = name;
            Location = NewLocationFromName(this.Experiment, this.Name);
        }

        /// <summary>
        /// Experiment which this result contains results for.
        /// </summary>
        public Experiment Experiment { get; internal set; }

        /// <summary>
        /// Set only by the constructor or by deserialization, so a loaded file keeps the version
        /// and time stamp it was created with.
        /// </summary>
        [DataMember(Order = 0)]
        public string StudioVersionAndTimeStamp { get; private set; }

        /// <summary>
        /// Open overwrites the stored value with the path actually read, so a later Save writes
        /// back to that file even if it was moved.
        /// </summary>
        [DataMember(Order = 1)]
        public string Location { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public List<RunResult> RunResults { get; set; }

        [DataMember(Order = 4)]
        public List<DeuterationResult> DeuterationResults { get; set; }

        [DataMember(Order = 5)]
        public PersistedProcessingRoutine ProcessingRoutine { get; set; }

        [DataMember(Order = 6)]
        public List<TwoStateDeuterationComparisonResult> ComparisonResults { get; set; }

        /// <summary>
        /// This is the result MassTolerance, the property should probably go away, most likely what you want is the
        /// Experiment.ProcessingRoutine.
        /// </summary>
        [DataMember(Order = 7)]
        public MassTolerance MassTolerance { get; set; }

        [DataMember(Order = 10)]
        public List<ResidueResult> ResidueResults { get; set; }

        [DataMember(Order = 11)]
        public List<RunResult> FragmentRunResults { get; set; }

        [DataMember(Order = 12)]
        public MassTolerance FragmentMassTolerance { get; set; }

        /// <summary>
        /// Only stored and reloaded here; nothing in this class reads it.
        /// </summary>
        [DataMember(Order = 13)]
        public bool SupportsRescuedDeuteration { get; set; }

        /// <summary>
        /// Keyed by Peptide.Id, with every RunResult for that peptide. A getter that finds its map
        /// null rebuilds all four maps at once.
        /// </summary>
        public IDictionary<int, IList<RunResult>> PeptideRunResultMap
        {
            get
            {
                if (_peptideRunResultMap == null)
                {
                    // If we merge results then _peptideRunResultMap is always set to null by
                    // the call to the constructor of the object via the merge.
                    BuildFastQueryDataStructures();
                }

                return _peptideRunResultMap;
            }

            private set { _peptideRunResultMap = value; }
        }

        /// <summary>
        /// Keyed by the Id of each fragment result's FragmentIon.Precursor, not by the Precursor
        /// property that Open assigns.
        /// </summary>
        public IDictionary<int, IList<RunResult>> FragmentRunResultMap
        {
            get
            {
                if (_fragmentRunResultMap == null)
                {
                    // If we merge results then _peptideRunResultMap is always set to null by
                    // the call to the constructor of the object via the merge.
                    BuildFastQueryDataStructures();
                }

                return _fragmentRunResultMap;
            }

            private set { _fragmentRunResultMap = value; }
        }

        public IDictionary<int, IList<DeuterationResult>> DeuterationResultsMap
        {
            get
            {
                if (_deuterationResultMap == null)
                {
                    // If we merge results then _peptideRunResultMap is always set to null by
                    // the call to the constructor of the object via the merge.
                    BuildFastQueryDataStructures();
                }

                return _deuterationResultMap;
            }

            private set { _deuterationResultMap = value; }
        }

        public IDictionary<int, IList<TwoStateDeuterationComparisonResult>> ComparisonResultsMap
        {
            get
            {
                if (_comparisonResultMap == null)
                {
                    // If we merge results then _peptideRunResultMap is always set to null by
                    // the call to the constructor of the object via the merge.
                    BuildFastQueryDataStructures();
                }

                return _comparisonResultMap;
            }

            private set { _comparisonResultMap = value; }
        }

        /// <summary>
        /// These backing fields are not data members, so they start null after loading and are
        /// filled by BuildFastQueryDataStructures. They are snapshots: later changes to the lists
        /// show only after another rebuild.
        /// </summary>
        private IDictionary<int, IList<RunResult>> _peptideRunResultMap;

        private IDictionary<int, IList<RunResult>> _fragmentRunResultMap;

        private IDictionary<int, IList<DeuterationResult>> _deuterationResultMap;

        private IDictionary<int, IList<TwoStateDeuterationComparisonResult>> _comparisonResultMap;

        /// <summary>
        /// Throws if no serializer yields a Result. On success it returns an object linked to the
        /// experiment, with orphan fragment results dropped and the maps built.
        /// </summary>
        public static Result Open(Experiment experiment, string path)
        {
            Stopwatch resultOpen = Stopwatch.StartNew();
            Result result = null;
            // Stops at the first serializer that returns a non-null object. An exception or a null
            // result moves on to the next one.
            foreach (ISerializer serializer in _serializers)
            {
                // A fresh stream for each attempt means every serializer reads from the start of
                // the file. The stream is opened outside the try, so a missing or locked file
                // throws out of Open at once.
                using (FileStream fileStream = new FileStream(path, FileMode.Open))
                {
                    try
                    {
                        result = serializer.Deserialize<Result>(fileStream);

                        if (result != null)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        // We will just move onto the next serializer.
                    }
                }
            }

            if (result != null)
            {
                // Experiment is not a data member, so it must be re-attached here. Later steps,
                // such as the IsMS2 check, read it.
                result.Location = path;
                result.Experiment = experiment;
                // Maps run-result IDs to run results so fragment results can find their parent.
                // Add throws if two run results share an ID.
                var runDict = new Dictionary<string, RunResult>();
                foreach (RunResult runResult in result.RunResults)
                {
                    // Sample becomes the experiment run with the same FileName, or null when no
                    // run matches.
                    if (runResult.Run != null)
                    {
                        // Fix up the pointer correctly for the Run so GetParent in MetaMorpheus IDENTIFIER engine works.
                        runResult.Sample = experiment.Runs.FirstOrDefault(item => item.FileName == runResult.Run.FileName);
                    }

                    runDict.Add(runResult.ID, runResult);

                    // Fills peptide positions only when both bounds are zero or negative and a
                    // protein is known. They become the first occurrence of the peptide sequence
                    // in the protein sequence.
                    if (runResult.Peptide.AminoAcidStart <= 0 && runResult.Peptide.AminoAcidStop <= 0 && runResult.Peptide.Protein != null)
                    {
                        var position = PeptideUtility.GetProductStartStopFirstOccurence(runResult.Peptide.Protein.Sequence, runResult.Peptide.Sequence);
                        runResult.Peptide.AminoAcidStart = position.Item1;
                        runResult.Peptide.AminoAcidStop = position.Item2;
                    }
                }

                // Orphans are collected and removed after the loop, since removing from a list
                // while enumerating it with foreach throws.
                List<RunResult> toRemove = new List<RunResult>();

                foreach (RunResult runResult in result.FragmentRunResults)
                {
                    // A fragment result whose ParentRunResultID matches no run result is dropped
                    // from FragmentRunResults.
                    if (!runDict.TryGetValue(runResult.ParentRunResultID, out RunResult parentRunResult))
                    {
                        toRemove.Add(runResult);
                    }
                    else
                    {
                        runResult.Precursor = parentRunResult;

                        // An empty fragment sequence is derived from the parent peptide sequence
                        // and the ion's type and number.
                        if (string.IsNullOrEmpty(runResult.FragmentIon.Sequence))
                        {
                            runResult.FragmentIon.Sequence = PeptideUtility.GetFragmentSequence(
                                parentRunResult.Peptide.Sequence,
                                runResult.FragmentIon.Type,
                                runResult.FragmentIon.Number);
                        }
                    }
                }

                foreach (RunResult runResult in toRemove)
                {
                    result.FragmentRunResults.Remove(runResult);
                }

                // Built after orphans are pruned, so FragmentRunResultMap holds only linked
                // fragments. It must come before the loops below, which index
                // DeuterationResultsMap.
                result.BuildFastQueryDataStructures();

                // Only comparisons with a zero corrected delta and a non-zero raw delta are
                // recomputed. The indexer throws if such a comparison's peptide has no deuteration
                // results.
                foreach (TwoStateDeuterationComparisonResult resultComparison in result.ComparisonResults.Where(item => item.DeltaCorrectedPercentDeuteration == 0 && item.DeltaDeuteration != 0))
                {
                    // Check to see if we are on "old style" experiment comparison. If so then we need to recompute the means
                    // for each protein state because old result files do not have the legacy flag set.
                    var runResults1 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState1.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration).ToList();
                    var runResults2 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState2.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidResults).Select(item => item.CorrectedPercentFittedDeuteration).ToList();

                    // Example: state 1 valid values 40 and 50 average to 45, and state 2 has only
                    // 30, so the delta is 15, N1 is 2 and N2 is 1. If either side has no valid
                    // values, the delta is NaN.
                    resultComparison.DeltaCorrectedPercentDeuteration = (runResults1.Any() && runResults2.Any()) ? runResults1.Average() - runResults2.Average() : double.NaN;
                    resultComparison.N1 = runResults1.Count;
                    resultComparison.N2 = runResults2.Count;
                }

                // The rescued and final values below are repaired only for MS2 experiments; MS1
                // results keep whatever was loaded.
                if (result.Experiment.IsMS2)
                {
                    foreach (TwoStateDeuterationComparisonResult resultComparison in result.ComparisonResults.Where(item => item.DeltaCorrectedPercentRescuedDeuteration == 0 && item.DeltaDeuteration != 0))
                    {
                        // Check to see if we are on "old style" experiment comparison. If so then we need to recompute the means
                        // for each protein state because old result files do not have the legacy flag set.
                        var runResults1 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState1.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration).ToList();
                        var runResults2 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState2.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidRescuedResults).Select(item => item.RescuedFittedDeuteration).ToList();

                        var runResultsC1 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState1.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration).ToList();
                        var runResultsC2 = result.DeuterationResultsMap[resultComparison.Peptide.Id].Where(item => item.ProteinState.Name == resultComparison.ProteinState2.Name && item.Labeling.Name == resultComparison.Labeling.Name).SelectMany(item => item.ValidRescuedResults).Select(item => item.CorrectedPercentRescuedFittedDeuteration).ToList();

                        // The same averaging as above, applied to the rescued values, once for raw
                        // and once for corrected percent deuteration.
                        resultComparison.DeltaRescuedDeuteration = (runResults1.Any() && runResults2.Any()) ? runResults1.Average() - runResults2.Average() : double.NaN;
                        resultComparison.DeltaCorrectedPercentRescuedDeuteration = (runResultsC1.Any() && runResultsC2.Any()) ? runResultsC1.Average() - runResultsC2.Average() : double.NaN;
                    }

                    // Handle when OutlierRemoval is Disabled:
                    // In this case RunResult.FinalFittedDeuteration is not set correctly (zeros).
                    if (result.RunResults.All(rr => rr.FinalFittedDeuteration == 0))
                    {
                        // Runs only when every run result has a zero final value. All is also true
                        // for an empty list, but then this loop does nothing.
                        foreach (var runResult in result.RunResults)
                        {
                            runResult.FinalFittedDeuteration = runResult.FittedDeuteration;
                        }
                    }

                    // When every comparison lacks a final corrected delta, the non-final
                    // statistics are copied into the final fields.
                    if (result.ComparisonResults.All(cr => cr.DeltaCorrectedPercentFinalDeuteration == 0))
                    {
                        foreach (var comparisonResult in result.ComparisonResults)
                        {
                            comparisonResult.N1Final = comparisonResult.N1;
                            comparisonResult.N2Final = comparisonResult.N2;
                            comparisonResult.TTestValueFinal = comparisonResult.TTestValue;
                            comparisonResult.PValueFinal = comparisonResult.PValue;
                            comparisonResult.DegreesOfFreedomFinal = comparisonResult.DegreesOfFreedom;
                            comparisonResult.DeltaCorrectedPercentFinalDeuteration = comparisonResult.DeltaCorrectedPercentDeuteration;
                        }
                    }

                    // IsMS2Valid is derived only when no run result is flagged valid: a run result
                    // becomes valid exactly when its rescued fitted deuteration is a number.
                    if (result.RunResults.All(rr => !rr.IsMS2Valid))
                    {
                        foreach (var runResult in result.RunResults)
                        {
                            runResult.IsMS2Valid = !double.IsNaN(runResult.RescuedFittedDeuteration);
                        }
                    }
                }
            }
            else
            {
                // The message lists the serializer types in the order they were tried.
                throw new Exception("Result cannot be deserialized. Attempted in order: [" + string.Join(", ", _serializers.Select(s => s.GetType())) + "].");
            }

            return result;
        }

        /// <summary>
        /// Joins the experiment's ResultsLocation with the name, passed through
        /// SanitizeStringAlphanumericWithDashes, plus ResultFileExtension.
        /// </summary>
        public static string NewLocationFromName(Experiment exp, string name)
        {
            return Path.Combine(GetFullPath(exp), name.SanitizeStringAlphanumericWithDashes() + ResultFileExtension);
        }

        /// <summary>
        /// Clears Spectrum and XIC on the live run results, not only in the file, so the in-memory
        /// result loses that data too.
        /// </summary>
        public void Save()
        {
            if (SavesMSData == false)
            {
                foreach (RunResult runResult in RunResults)
                {
                    runResult.Spectrum = null;
                }
            }

            if (SavesXICData == false)
            {
                foreach (RunResult runResult in RunResults)
                {
                    runResult.XIC = null;
                }
            }

            // FileMode.Create creates the file or truncates an existing one at Location.
            using (FileStream fileStream = new FileStream(Location, FileMode.Create))
            {
                _serializers.First().Serialize(fileStream, this);
            }
        }

        /// <summary>
        /// Empties the in-memory run results, then removes the file. File.Delete does nothing when
        /// the file is already absent.
        /// </summary>
        public void Delete()
        {
            RunResults?.Clear();
            File.Delete(Location);
        }

        /// <summary>
        /// Results of an experiment all live in its ResultsLocation directory.
        /// </summary>
        private static string GetFullPath(Experiment experiment)
        {
            return experiment.ResultsLocation;
        }

        /// <summary>
        /// Builds _fast_ (runs in constant time) query data structures.
        /// This is necessary because things run _much_ faster with them,
        /// however serialization of such datastructures is inefficient space-wise.
        /// </summary>
        public void BuildFastQueryDataStructures()
        {
            #region Creates a quick dictionary(hashtable) structure to go from Peptide -> List<RunResult>

            // The map is assigned through the property before the loop, so the getter calls inside
            // see a non-null map and do not start another rebuild.
            PeptideRunResultMap = new Dictionary<int, IList<RunResult>>();
            foreach (RunResult runResult in this.RunResults)
            {
                if (!PeptideRunResultMap.TryGetValue(runResult.Peptide.Id, out IList<RunResult> runresultsList))
                {
                    runresultsList = new List<RunResult>();
                    PeptideRunResultMap.Add(runResult.Peptide.Id, runresultsList);
                }

                runresultsList.Add(runResult);
            }

            #endregion

            #region Creates a quick dictionary(hashtable) structure to go from Precursor -> List<RunResult>

            // Every fragment result must have a FragmentIon with a Precursor here, or building the
            // map throws.
            FragmentRunResultMap = new Dictionary<int, IList<RunResult>>();
            foreach (RunResult runResult in this.FragmentRunResults)
            {
                if (!FragmentRunResultMap.TryGetValue(runResult.FragmentIon.Precursor.Id, out IList<RunResult> runresultsList))
                {
                    runresultsList = new List<RunResult>();
                    FragmentRunResultMap.Add(runResult.FragmentIon.Precursor.Id, runresultsList);
                }

                runresultsList.Add(runResult);
            }

            #endregion

            #region Creates a quick dictionary(hashtable) structure to go from Peptide -> List<TwoStateDeuterationComparisonResults>

            // Comparisons are grouped by peptide; OnDeserialized discards the list if any entry
            // lacks a peptide, which would break this loop.
            ComparisonResultsMap = new Dictionary<int, IList<TwoStateDeuterationComparisonResult>>();
            foreach (TwoStateDeuterationComparisonResult comparisonResult in this.ComparisonResults)
            {
                if (!ComparisonResultsMap.TryGetValue(comparisonResult.Peptide.Id, out IList<TwoStateDeuterationComparisonResult> resultList))
                {
                    resultList = new List<TwoStateDeuterationComparisonResult>();
                    ComparisonResultsMap.Add(comparisonResult.Peptide.Id, resultList);
                }

                resultList.Add(comparisonResult);
            }

            #endregion

            #region Creates a quick dictionary(hashtable) structure to go from Peptide -> List<DeuterationResults>

            // Open reads this map by peptide Id when it recomputes old comparison means.
            DeuterationResultsMap = new Dictionary<int, IList<DeuterationResult>>();
            foreach (DeuterationResult deuterationResult in this.DeuterationResults)
            {
                if (!DeuterationResultsMap.TryGetValue(deuterationResult.Peptide.Id, out IList<DeuterationResult> resultList))
                {
                    resultList = new List<DeuterationResult>();
                    DeuterationResultsMap.Add(deuterationResult.Peptide.Id, resultList);
                }

                resultList.Add(deuterationResult);
            }

            #endregion
        }

        /// <summary>
        /// Runs right after a serializer fills the object and before Open's fix-ups, so the lists
        /// Open walks are not null.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // A single comparison without a peptide drops the whole comparison list rather than
            // just that entry.
            if (ComparisonResults.Any(item => item.Peptide == null))
            {
                ComparisonResults = new List<TwoStateDeuterationComparisonResult>();
            }

            // Members absent from a file can come back null, so these lists are replaced with
            // empty ones.
            if (ResidueResults == null)
            {
                ResidueResults = new List<ResidueResult>();
            }

            if (FragmentRunResults == null)
            {
                FragmentRunResults = new List<RunResult>();
            }
        }

        /// <summary>
        /// Compiled in only when DEBUG is defined; calls to it vanish in other builds. It writes
        /// three tab-separated protein summaries next to the result file.
        /// </summary>
        [Conditional("DEBUG")]
        private static void DebugBenchmarkResult(Result result)
        {
            int counter = 0;
            int total = 0;
            List<double> fineDeuteratedError = new List<double>();

            Dictionary<string, (int count, double intensity)> allProteinIssues = new Dictionary<string, (int count, double intensity)>();
            Dictionary<string, (int count, double intensity)> validIssues = new Dictionary<string, (int count, double intensity)>();

            // Only peptides that have both run results and deuteration results are counted.
            foreach (Peptide peptide in result.Experiment.Peptides.PeptideCollection)
            {
                if (result.PeptideRunResultMap.TryGetValue(peptide.Id, out var list) &&
                    result.DeuterationResultsMap.TryGetValue(peptide.Id, out var deutList))
                {
                    // A peptide is valid only when neither its run results nor its deuteration
                    // results carry a Critical or Major assessment flag.
                    bool isValid = !list.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Critical || flag.Impact == AssessmentFlagImpact.Major);
                    bool isValidR = !deutList.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Critical || flag.Impact == AssessmentFlagImpact.Major);

                    if (!allProteinIssues.TryGetValue(peptide.Protein.Name, out var ai))
                    {
                        ai = (0, 0);
                        allProteinIssues.Add(peptide.Protein.Name, ai);
                    }

                    // Per protein name, counts mapped peptides and adds the summed intensity of
                    // each observed isotopic profile that has some positive intensity.
                    allProteinIssues[peptide.Protein.Name] = (ai.count + 1, ai.intensity + list.Where(rr => rr.ObservedIsotopicProfile != null && rr.ObservedIsotopicProfile.Any(p => p.Intensity > 0)).Sum(rr => rr.ObservedIsotopicProfile.Sum(p => p.Intensity)));

                    if (isValid && isValidR)
                    {
                        if (!validIssues.TryGetValue(peptide.Protein.Name, out var vi))
                        {
                            vi = (0, 0);
                            validIssues.Add(peptide.Protein.Name, vi);
                        }

                        // Valid peptides add the total profile intensity of all their run results.
                        validIssues[peptide.Protein.Name] = (vi.count + 1, vi.intensity + list.Sum(rr => rr.ObservedIsotopicProfile.Sum(p => p.Intensity)));

                        total++;
                        fineDeuteratedError.Add(deutList.Average(d => d.CorrectedPercentFinalFittedDeuterationStandardDeviation));
                    }

                    // Counts peptides whose monoisotopic mass falls in a fragmentation bin of the
                    // experiment's first run.
                    if (result.Experiment.Runs.First().FragmentationBins.Any(bin => bin.ContainsValue(peptide.MonoIsotopicMass)))
                    {
                        counter++;
                    }
                }
            }

            var problemProteins = new StringBuilder();
            problemProteins.AppendLine("protein\tcount\tintensity");
            // Sorting by the tuple compares count first and intensity only on ties, so a protein
            // with 5 peptides ranks above one with 4, whatever its intensity.
            foreach (var kvp in allProteinIssues.OrderByDescending(kvp => kvp.Value))
            {
                problemProteins.AppendLine($"{kvp.Key}\t{kvp.Value.count}\t{kvp.Value.intensity}");
            }

            // The file name comes from Location by replacing the result extension with
            // ".allproteins.tsv".
            File.WriteAllText(result.Location.Replace(ResultFileExtension, ".allproteins.tsv"), problemProteins.ToString());

            var problemProteinsValid = new StringBuilder();
            problemProteinsValid.AppendLine("protein\tcount\tintensity");
            foreach (var kvp in validIssues.OrderByDescending(kvp => kvp.Value))
            {
                problemProteinsValid.AppendLine($"{kvp.Key}\t{kvp.Value.count}\t{kvp.Value.intensity}");
            }

            File.WriteAllText(result.Location.Replace(ResultFileExtension, ".validproteins.tsv"), problemProteinsValid.ToString());

            var joined = new Dictionary<string, (int allProteinIssuesCount, double allProteinIssuesIntensity, int validIssuesCount, double validIssuesIntensity)>();

            // Proteins with no valid peptides get a valid count and intensity of zero in the
            // joined table.
            foreach (var kvp in allProteinIssues)
            {
                if (!validIssues.TryGetValue(kvp.Key, out var ai))
                {
                    ai = (0, 0);
                }

                joined.Add(kvp.Key, (kvp.Value.count, kvp.Value.intensity, ai.count, ai.intensity));
            }

            var joinedSB = new StringBuilder();
            joinedSB.AppendLine("protein\tmapping_count\tmapping_intensity\tvalid_count\tvalid_intensity");
            // Rows sort by mapping count, then mapping intensity, then the valid columns, highest
            // first.
            foreach (var kvp in joined.OrderByDescending(kvp => kvp.Value))
            {
                joinedSB.AppendLine($"{kvp.Key}\t{kvp.Value.allProteinIssuesCount}\t{kvp.Value.allProteinIssuesIntensity}\t{kvp.Value.validIssuesCount}\t{kvp.Value.validIssuesIntensity}");
            }

            File.WriteAllText(result.Location.Replace(ResultFileExtension, ".joinedproteins.tsv"), joinedSB.ToString());
        }
    }
}
