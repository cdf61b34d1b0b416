/*
 * Builds PRM target lists from the peptides selected for export and writes them as files next to
 * Data.FileName. Execute first bins the selected identifications into one map. While some protein
 * stays below a minimum sequence coverage and MaxExperiments allows, it builds further maps from
 * the under-covered proteins only and tops their bins up from the first map. Each map becomes one
 * numbered experiment with four files: precursors, key-point precursors, transitions and RT
 * key-point transitions. Key-point lists are filled up to BinDepth with the best-scoring RT
 * references from the whole result.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Proteomics.Core;
using Proteomics.Core.Domain;
using Proteomics.Core.Utility;
using ObriRia.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using ObriRia.Core.Domain.Alignment;
using ObriRia.Core.Utility;
using Proteomics.Processing.Steps;


namespace Proteomics.Modules.Results.PostProcessing.PRMExport
{
    /// <summary>
    /// Post processing routine to create a PRM export of the selected proteins from the parameters entered.
    /// </summary>
    [Export]
    [Export(typeof(IPostProcessingRoutine<ExportData>))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ExportRoutine : PostProcessingRoutineBase<ExportData>
    {
        /// <summary>
        /// Selector wrapping the injected ExportParameters; Parameters reads its selected step back
        /// with an as-cast, so it is null if a step of another type is selected.
        /// </summary>
        private readonly IProcessingStepSelector _parameters;

        /// <summary>
        /// Export parameters file constructor
        /// </summary>
        /// <param name="parameters"></param>
        [ImportingConstructor]
        public ExportRoutine([Import] ExportParameters parameters)
        {
            _parameters = new ProcessingStepSelector("Export Parameters", parameters);
            // Registering the selector adds the parameters to this routine's steps under the name
            // "Export Parameters".
            RegisterStep(_parameters);
        }

        /// <summary>
        /// Gets the Export parameters.
        /// </summary>
        public ExportParameters Parameters => _parameters.SelectedProcessingStep as ExportParameters;


        /// <summary>
        /// Gets or sets the result.
        /// </summary>
        protected Result Result { get; set; }


        /// <summary>
        /// Gets the name of the post processing routine.
        /// </summary>
        public override string Name => "PRM Export Routine";

        /// <summary>
        /// Gets the description of the post processing routine.
        /// </summary>
        public override string Description => "Creates the PRM export data from selected precursors and " +
                                              "transitions from the list of selected proteins.";

        /// <summary>
        /// Gets the string which uniquely identifies this <see cref="IPostProcessingRoutine"/>.
        /// </summary>
        public override string TypeId => "PRM_export_routine";

        /// <summary>
        /// Gets the tags which indicate what section of the application can use this <see cref="IPostProcessingRoutine"/>.
        /// </summary>
        public override IList<Tag> Tags => new List<Tag> { Constants.ExportTag };

        /// <summary>
        /// Gets whether or not the routine is active.
        /// </summary>
        public override bool IsActive => true;


        /// <summary>
        /// Writes the available PRM data.
        /// </summary>
        /// <param name="worker">The background worker.</param>
        /// <param name="experimentBase">The experiment.</param>
        /// <param name="data">The PRM export data.</param>
        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase, ExportData data)
        {
            Data = data;
            // Result is read later for its processing steps and for all its peptide
            // identifications.
            Result = Data.Result;
            // Without a set MinCoverage, the threshold is the lowest coverage any protein reaches
            // with all its result peptides, selected or not, one per sequence.
            var minCoverage = CalculateDefaultMinCoverage(Data.PeptideResults.Select(p => p.Identification.Peptide)
                .DistinctBy(p => p.Sequence));
            // Only rows marked SelectedForExport feed the first map, and the protein list comes
            // from the same rows, each protein once.
            var identifications = Data.PeptideResults.Where(pw => pw.SelectedForExport).Select(pw => pw.Identification).ToList();
            var references = identifications.Where(p => p.IsRTReference).ToList();
            var proteins = Data.PeptideResults.Where(p => p.SelectedForExport).Select(p => p.Identification.Peptide.Protein).Distinct().ToList();
            var collections = new List<Dictionary<double, List<(PeptideLight, PeptideIdentification)>>>
            {
                // The first map stays at index 0 and is the source every later map is topped up
                // from.
                PRMExportUtility.GatherPRMExportData(identifications, references, Parameters.BinWidth, Parameters.BinDepth)
            };
            var irtPeptidesMap = collections[0];
            // Coverage per protein is measured on the first map's content, and proteins below
            // minCoverage drive the loop.
            var sequenceCoverageMap = PRMExportUtility.CalculateSequenceCoverages(irtPeptidesMap, proteins);

            // Each pass adds one map, so there are at most MaxExperiments maps even if coverage
            // never rises. With MaxExperiments 3 and two proteins short after the first map, a
            // second map serves both, and a third is built only for whichever is still short.
            while (collections.Count < Parameters.MaxExperiments &&
                   sequenceCoverageMap.Any(kvp => kvp.Value < minCoverage))
            {
                var proteinsToCover = sequenceCoverageMap.Where(kvp => kvp.Value < minCoverage)
                    .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                // Only identifications of still-short proteins, with their own RT references, go
                // into the new map.
                var identFromProtein = identifications.Where(p => proteinsToCover.ContainsKey(p.Peptide.Protein))
                    .ToList();
                var refsFromProtein = identFromProtein.Where(p => p.IsRTReference).ToList();
                irtPeptidesMap = PRMExportUtility.GatherPRMExportData(identFromProtein, refsFromProtein,
                    Parameters.BinWidth, Parameters.BinDepth);

                foreach (var kvp in collections[0])
                {
                    if (!irtPeptidesMap.ContainsKey(kvp.Key))
                    {
                        // Bins missing from the new map take the first map's list object itself,
                        // so both maps share that list.
                        irtPeptidesMap.Add(kvp.Key, kvp.Value);
                    }
                    else if (irtPeptidesMap[kvp.Key].Count < Parameters.BinDepth)
                    {
                        // A short bin is filled with the first map's best-scoring entries whose
                        // modified sequence or charge differs from every entry present. With
                        // BinDepth 4 and one entry present, take is 3.
                        var take = Parameters.BinDepth - irtPeptidesMap[kvp.Key].Count;
                        var topPeptides = kvp.Value
                            .Where(t => irtPeptidesMap[kvp.Key]
                                .All(tt =>
                                    tt.Item1.ModdedSequence != t.Item1.ModdedSequence ||
                                    tt.Item1.Charge != t.Item1.Charge)).OrderByDescending(t => t.Item2.Score).ToList();
                        irtPeptidesMap[kvp.Key].AddRange(topPeptides.Count > take
                            ? topPeptides.Take(take)
                            : topPeptides);
                    }
                }

                collections.Add(irtPeptidesMap);
                // Coverage is rechecked only for the proteins that were short, so a protein once
                // covered is not targeted again.
                sequenceCoverageMap =
                    PRMExportUtility.CalculateSequenceCoverages(irtPeptidesMap, proteinsToCover.Keys.ToList());
            }

            var fileExtension = Path.GetExtension(Data.FileName);
            // For "run.csv" the first experiment writes run_1_precursors.csv,
            // run_1_KeyPointPrecursors.tsv, run_1_Transitions.tsv and
            // run_1_RTKeyPointTransitions.tsv in the same folder.
            var fileNameWithNoExtension = Path.GetFileNameWithoutExtension(Data.FileName);

            for (var xpCount = 0; xpCount < collections.Count; xpCount++)
            {
                var map = collections[xpCount];
                // Flattening the bins and sorting by indexed RT writes precursors in iRT order
                // whatever bin they came from.
                var peptides = map.Values.SelectMany(v => v).OrderBy(t => t.Item1.IndexedRT).ToList();

                //Get the CE model and other parameters for setting the Precursor values from
                var parameterInfo =
                    Result.ProcessingRoutine.ProcessingSteps
                        .First(p => p.Key == "Transition Group Identification").Value;
                var tgi = new TransitionGroupIdentificationStep();
                parameterInfo.RefreshInstance(tgi);

                #region Update Precursors and TransitionGroups

                // Each peptide adds one comma-separated row in the header's column order, and RT
                // reference rows are also kept for the key-point list.
                var precursorHeaders = new List<string> { "iRT,StartRT,RT,EndRT,m/z,z,Sequence,ModifiedSequence" };
                var keyPointPrecursors = new List<string>();

                foreach (var (pep, id) in peptides)
                {
                    var precursor = $"{pep.IndexedRT},{pep.MinRT},{pep.RT},{pep.MaxRT}," +
                                    $"{id.MonoIsotopicMass},{pep.Charge},{id.Peptide.Sequence},{pep.ModdedSequence}";
                    precursorHeaders.Add(precursor);
                    if (id.IsRTReference)
                    {
                        keyPointPrecursors.Add(precursor);
                    }
                }

                // Rows are joined with "\n", and the name keeps the extension of Data.FileName.
                File.WriteAllText(
                    Path.Combine(Path.GetDirectoryName(Data.FileName),
                        $"{fileNameWithNoExtension}_{xpCount + 1}_precursors{fileExtension}"),
                    string.Join("\n", precursorHeaders));

                // Transition records of every peptide in this map, one per PrimaryKey.
                var transitionGroups = peptides.SelectMany(t => t.Item2.Transitions)
                    .Select(tgm => new TransitionGroupRecord(tgm)).DistinctBy(tgm => tgm.PrimaryKey).ToList();

                // Key-point transitions start with those of the RT references already in this map;
                // duplicates are removed before writing.
                var tgMatches = peptides.Where(p => p.Item2.IsRTReference)
                    .SelectMany(p => p.Item2.Transitions).Select(tgm => new TransitionGroupRecord(tgm)).ToList();

                // Every RT reference identification in the result, selected or not, is binned here
                // with the same width and depth.
                references = Result.PeptideIdentifications.Where(p => p.IsRTReference).ToList();

                foreach (var kvp in PRMExportUtility.GatherPRMExportData(references, references, Parameters.BinWidth, Parameters.BinDepth))
                {
                    var numPeps = Parameters.BinDepth;

                    // Each bin aims for BinDepth entries in total: a bin already holding BinDepth
                    // map entries is skipped, otherwise only the shortfall is added.
                    if (map.ContainsKey(kvp.Key))
                    {
                        if (map[kvp.Key].Count >= Parameters.BinDepth)
                        {
                            continue;
                        }

                        numPeps -= map[kvp.Key].Count;
                    }

                    // Candidates skip any modified sequence and charge pair already in the same
                    // map bin. With BinDepth 3, one map entry and four candidates of which one
                    // repeats, three remain and two are taken.
                    var topPeptides = kvp.Value
                        .Where(t => !map.ContainsKey(kvp.Key) || map[kvp.Key]
                            .All(x => x.Item1.ModdedSequence != t.Item1.ModdedSequence ||
                                      x.Item1.Charge != t.Item1.Charge))
                        .OrderByDescending(t => t.Item2.Score).ToList();
                    // Capping at the candidates available keeps the index in range.
                    numPeps = System.Math.Min(numPeps, topPeptides.Count);
                    
                    for (var i = 0; i < numPeps; i++)
                    {
                        var (pep, peptide) = topPeptides[i];
                        // Same column order as the precursor rows above.
                        var keyPointPrecursor = string.Join(",", $"{pep.IndexedRT}", $"{pep.MinRT}", $"{pep.RT}", $"{pep.MaxRT}",
                            $"{peptide.MonoIsotopicMass}", $"{pep.Charge}", peptide.Peptide.Sequence, pep.ModdedSequence);
                        keyPointPrecursors.Add(keyPointPrecursor);
                        tgMatches.AddRange(peptide.Transitions.Select(tgm => new TransitionGroupRecord(tgm)));
                    }
                }

                // Sorting compares the first field as text, so "10.5" comes before "9.2".
                keyPointPrecursors = keyPointPrecursors.OrderBy(l => l.Split(',')[0]).ToList();
                // The header goes in after sorting so it stays the first row.
                keyPointPrecursors.Insert(0, "iRT,StartRT,RT,EndRT,m/z,z,Sequence,ModifiedSequence");
                // This name always ends in .tsv, whatever extension Data.FileName has.
                File.WriteAllText(
                    Path.Combine(Path.GetDirectoryName(Data.FileName),
                        $"{fileNameWithNoExtension}_{xpCount + 1}_KeyPointPrecursors.tsv"),
                    string.Join("\n", keyPointPrecursors));

                TransitionGroup.WriteToTSV(transitionGroups,
                    Path.Combine(Path.GetDirectoryName(Data.FileName),
                        $"{fileNameWithNoExtension}_{xpCount + 1}_Transitions.tsv"));

                // Reference transitions from the map and from the supplement can repeat, so only
                // the first record per PrimaryKey is written.
                tgMatches = tgMatches.DistinctBy(tgm => tgm.PrimaryKey).ToList();
                TransitionGroup.WriteToTSV(tgMatches,
                    Path.Combine(Path.GetDirectoryName(Data.FileName),
                        $"{fileNameWithNoExtension}_{xpCount + 1}_RTKeyPointTransitions.tsv"));

                #endregion
            }
        }

        /// <summary>
        /// Returns Parameters.MinCoverage when it is above zero; otherwise, for each protein,
        /// ProteinUtility computes coverage from that protein's peptides in the input, and the
        /// lowest value is returned.
        /// </summary>
        protected virtual double CalculateDefaultMinCoverage(IEnumerable<Peptide> peps)
        {
            if (Parameters.MinCoverage > 0) return Parameters.MinCoverage;
            // When peps is empty, the seed double.MaxValue is returned unchanged.
            var minCoverage = double.MaxValue;
            foreach (var group in peps.GroupBy(p => p.Protein))
            {
                minCoverage = System.Math.Min(minCoverage, ProteinUtility.CalculateProteinSequenceCoverage(@group.Key, @group.ToList()));
            }

            return minCoverage;
        }

        /// <summary>
        /// Writes the list of Transitions, and the KeyPointPrecursors
        /// </summary>
        /// <param name="transitions"></param>
        /// <param name="keyPoints"></param>
        /// <param name="xpCount"></param>
        /// <param name="fn"></param>
        protected void WriteTransitionsAndKeyPointPrecursors(List<TransitionGroupRecord> transitions,
            List<TransitionGroupRecord> keyPoints, int xpCount, string fn)
        {
            #region Transitions & KeyPoints

            // Writes the same two files as the end of Execute's loop for one experiment, with fn
            // as base name; it relies on Data, which Execute sets. Transitions are written as
            // given.
            TransitionGroup.WriteToTSV(transitions,
                Path.Combine(Path.GetDirectoryName(Data.FileName), $"{fn}_{xpCount + 1}_Transitions.tsv"));

            // Only the key-point records are reduced to one per PrimaryKey.
            keyPoints = keyPoints.DistinctBy(tgm => tgm.PrimaryKey).ToList();
            TransitionGroup.WriteToTSV(keyPoints,
                Path.Combine(Path.GetDirectoryName(Data.FileName), $"{fn}_{xpCount + 1}_RTKeyPointTransitions.tsv"));

            #endregion
        }
    }
}
