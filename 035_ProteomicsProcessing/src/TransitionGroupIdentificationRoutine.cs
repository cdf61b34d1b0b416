/*
 * Builds DIA transition libraries from MS2 data. For each run it searches PSMs against the
 * experiment's proteins plus generated decoys, turns the PSMs into transition group
 * identifications, and computes their spectral complexity. It then marks RT reference peptides and
 * applies peptide-level and protein-level q-value filtering. The `proteins` dictionary built
 * before the run loop is shared state: every run's surviving identifications and PSMs are merged
 * into it, and protein scores are pooled over it once all runs are done. Retention times are
 * normalized last, over everything gathered in the result.
 */
using Accord.Math;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using Proteomics.Core;
using Proteomics.Core.Domain;
using Proteomics.Core.Utility;
using Proteomics.Processing.Steps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Proteomics.Processing.Utility;
using System.IO;
using ObriRia.Core.Domain;
using ObriRia.Processing.Utility;
using ObriRia.Core.Utility;

namespace Proteomics.Processing
{
    /// <summary>
    /// The MEF export with NonShared creation gives every importer its own routine instance, so
    /// selector state is not shared between imports.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class TransitionGroupIdentificationRoutine : HXPeptideIdentificationRoutine
    {
        /// <summary>
        /// Holds the imported transition group identification algorithms, with the first one
        /// imported as the default selection.
        /// </summary>
        private readonly IProcessingStepSelector _tgIdentificationAlgorithms;
        /// <summary>
        /// Wraps a single TransitionGroupIdentificationParameters instance, so the routine's own
        /// settings are exposed like any other selectable step.
        /// </summary>
        private readonly IProcessingStepSelector _routineParameters;

        public override string Name
        {
            get { return "Transition Library Search Routine"; }
        }

        public override string Description
        {
            get { return "Performs an MS2 centric search - for generating DIA libraries."; }
        }

        public override string TypeId
        {
            get { return "TransitionGroupIdentificationRoutine"; }
        }

        public override bool IsActive
        {
            get { return true; }
        }

        public override IList<Tag> Tags
        {
            get { return new List<Tag> { Constants.TransitionGroupIdentificationTag }; }
        }

        [ImportingConstructor]
        public TransitionGroupIdentificationRoutine(
            AccurateMassSelector parentAccurateMassSelector,
            AccurateMassSelector fragmentAccurateMassSelector,
            RetentionTimeSettings retentionTimeSettings,
            PeptideConflictResolutionSettings peptideConflictResolutionSettings,
            PeptideIdentificationParameters generalParameters,
            MS1FeatureDetector featureDetector,
            HXSpectralComplexityCalculator spectralComplexityCalculator,

            [ImportMany] IEnumerable<ITransitionGroupIdentificationStep> transitionGroupIdentificationAlgorithms,
            [ImportMany] IEnumerable<IPeptideIdentificationStep> peptideIdentificationAlgorithms,
            [ImportMany] IEnumerable<IXicExtractor> xicExtractors,
            [ImportMany] IEnumerable<ISmoothing> xicSmoothers,
            [ImportMany] IEnumerable<IChromatographicPeakDetection> xicPeakPickers,
            [ImportMany] IEnumerable<ISpectrumSelection> msExtractors,
            [ImportMany] IEnumerable<ISmoothing> msSmoothers,
            [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers,
            [ImportMany] IEnumerable<ISmoothing> msmsSmoothers,
            [ImportMany] IEnumerable<ISpectralPeakDetection> msmsPeakPickers)
            : base(parentAccurateMassSelector,
            fragmentAccurateMassSelector,
            retentionTimeSettings,
            peptideConflictResolutionSettings,
            generalParameters,
            featureDetector,
            spectralComplexityCalculator,

            peptideIdentificationAlgorithms,
            xicExtractors,
            xicSmoothers,
            xicPeakPickers,
            msExtractors,
            msSmoothers,
            msPeakPickers,
            msmsSmoothers,
            msmsPeakPickers)
        {

            // The list is built once so that the selector and First() see the same instances;
            // First() throws if no ITransitionGroupIdentificationStep was imported.
            var tgIdentificationAlgorithms = transitionGroupIdentificationAlgorithms.ToList();
            _tgIdentificationAlgorithms = new ProcessingStepSelector(
                "Transition Group Identification",
                tgIdentificationAlgorithms, tgIdentificationAlgorithms.First());

            _routineParameters = new ProcessingStepSelector("Routine Parameters",
                new TransitionGroupIdentificationParameters());

            RegisterStep(0, _routineParameters);
            RegisterStep(2, _tgIdentificationAlgorithms);

        }

        /// <summary>
        /// Uses an `as` cast, so this is null if the selected step is not a
        /// TransitionGroupIdentificationParameters; DoProcessingWork dereferences it without a
        /// check.
        /// </summary>
        public TransitionGroupIdentificationParameters RoutineParameters
        {
            get { return _routineParameters.SelectedProcessingStep as TransitionGroupIdentificationParameters; }
        }

        public ITransitionGroupIdentificationStep TransitionGroupIdentificationStep
        {
            get { return _tgIdentificationAlgorithms.SelectedProcessingStep as ITransitionGroupIdentificationStep; }
        }

        protected override void DoProcessingWork(BackgroundWorker worker, Experiment experiment, Result result)
        {
            // Maps "modifiedSequence+charge" keys, such as "PEPTIDEK+2", to the indexed RT read
            // from the reference transition list.
            var rtPeptides = new Dictionary<string, double>();

            // A missing or nonexistent file is only reported, and the map stays empty, so no
            // identification is flagged as an RT reference in this pass.
            if (string.IsNullOrEmpty(RoutineParameters.RTStandardTSV)
                || !File.Exists(RoutineParameters.RTStandardTSV))
                OutputText("Reference peptide transition list missing or invalid");
            else
            {
                TransitionGroup.CleanHeaderForImport(RoutineParameters.RTStandardTSV, '\t');
                var reader = TransitionGroup.ReadFromTSV(RoutineParameters.RTStandardTSV);
                foreach (var tg in reader)
                {
                    var key = $"{tg.ModifiedPeptideSequence}+{tg.PrecursorCharge}";
                    // A peptide and charge listed more than once keeps the indexed RT of its first
                    // row.
                    if (!rtPeptides.ContainsKey(key))
                        rtPeptides.Add(key, tg.IndexedRT);
                }
            }

            // Decoy names carry the "DECOY | " prefix. The map re-keys them with "XXX_" so PSM
            // proteins named that way can be resolved: "DECOY | P1" becomes the key "XXX_P1".
            var decoyProteins = experiment.Proteins.CreateDecoys("DECOY | ").ToList();
            var decoyProteinMap = decoyProteins.ToDictionary(
                k => k.Name.Replace("DECOY | ", "XXX_"), v => v);

            // One ProteinResult per target and decoy protein name, accumulated across all runs;
            // ToDictionary throws if two proteins share a name.
            var proteins = experiment.Proteins.Concat(decoyProteins)
                .ToDictionary(k => k.Name, v => new ProteinResult(v,
                                        new List<PeptideSpectrumMatch>(),
                                        new List<PeptideIdentification>()));

            foreach (var run in experiment.Runs)
            {
                ReportProgress(worker, "Loading " + run.Sample.FileName);
                OpenDataProvider(run.Sample);

                ReportProgress(worker, "Searching " + run.Sample.FileName);
                // Searches against every target and decoy protein held in the shared dictionary.
                var feasibleSearch = PSMSearchAlgorithm.Execute(worker, run,
                    ParentAccurateMassSelector, FragmentAccurateMassSelector,
                    MsMsSmoother, MsMsPeakDetector,
                     proteins.Values.Select(pr => pr.Protein).ToList());

                // Points each PSM at the canonical protein instance so later grouping by name and
                // lookups in `proteins` resolve; a name found in neither map throws
                // KeyNotFoundException.
                foreach (var psm in feasibleSearch)
                {
                    // All target and decoy proteins are input in the PSM search, so this correctly corrects all proteins over time
                    if (proteins.ContainsKey(psm.Peptide.Protein.Name))
                        psm.Peptide.Protein = proteins[psm.Peptide.Protein.Name].Protein;
                    else
                        psm.Peptide.Protein = decoyProteinMap[psm.Peptide.Protein.Name];
                }

                OutputText($"PSMS: {feasibleSearch.Count}");

                if (worker.CancellationPending)
                    return;

                // Clears progress from the search before the identification step reports its own.
                ResetProgress(worker);

                // now peform MS1 identification and complexity calculations
                var identifications = TransitionGroupIdentificationStep.Execute(worker, run,
                    RetentionTimeSettings,
                    XicSmoother, XicPeakPicker,
                    new MSDataTools
                    {
                        Extractor = MsExtractor,
                        Smoother = MsSmoother,
                        PeakPicker = MsPeakDetector,
                        MassSelector = ParentAccurateMassSelector
                    },
                    new MSDataTools
                    {
                        Extractor = null, // no extractor - we have supplied the spectra from the results of the PSM search
                        MassSelector = FragmentAccurateMassSelector,
                        PeakPicker = MsMsPeakDetector,
                        Smoother = MsMsSmoother
                    },
                    feasibleSearch
                    ).ToList();

                // now calculate accurate complexities
                CalculateAllTransitionComplexities(worker,
                    identifications.SelectMany(pid => pid.Transitions).ToList());

                // attempt to read the RT standards and uniquely identify them
                foreach (var group in identifications.GroupBy(p => $"{p.Peptide.ModifiedSequence}+{p.Charge}").Where(g => rtPeptides.ContainsKey(g.Key)))
                    foreach (var peptide in group)
                    {
                        // Every identification of a matching sequence and charge is flagged, and
                        // each receives the same indexed RT from the reference file.
                        peptide.IsRTReference = true;
                        peptide.IndexedRT = rtPeptides[$"{peptide.Peptide.ModifiedSequence}+{peptide.Charge}"];
                        peptide.IsIndexedRTSet = true;
                    }

                OutputText($"PIDS: {identifications.Count}");
                // Cancellation is checked between phases, so a run stops only at these points.
                if (worker.CancellationPending)
                    return;

                // now calculate the Q-values for the PSM results, filtering out obvious failures
                foreach (var score in identifications.GetQValues(pid => pid.Peptide.IsDecoy, pid => pid.BestPeptideSpectrumMatch.LogScore).ToList())
                    foreach (var psm in score.Item2.PeptideSpectrumMatches)
                        psm.Q = score.Item1;

                // Q-values come from ranking identifications by their best PSM log score against
                // decoys, and every PSM of an identification receives that identification's Q.
                // Only identifications whose best PSM Q is strictly below the FDR survive.
                identifications = identifications.Where(pid => pid.BestPeptideSpectrumMatch.Q < PeptideIdentificationParameters.FalseDiscoveryRate).ToList();

                if (worker.CancellationPending)
                    return;

                // Groups this run's surviving identifications per protein; the ProteinResult wraps
                // the shared protein instance, whose key exists because of the earlier PSM protein
                // remapping.
                var groupedResults = identifications.GroupBy(pid => pid.Peptide.Protein.Name)
                    .ToDictionary(g => g.Key, g => new ProteinResult(proteins[g.Key].Protein,
                    g.SelectMany(pid => pid.PeptideSpectrumMatches), g.Select(pid => pid)));

                // adjust the result values as we are actually grouping PSM's
                foreach (var prs in groupedResults.Values)
                {
                    // Combines the best log scores as a Euclidean norm and stores E = exp(-norm):
                    // scores 3 and 4 give a norm of 5 and E = exp(-5), about 0.0067.
                    var e = Norm.Euclidean(prs.PeptideIdentifications.Select(pid => pid.BestPeptideSpectrumMatch.LogScore).ToArray());
                    prs.E = Math.Exp(-1.0 * e);
                }

                // pool e-values
                foreach (var protein in groupedResults.Values.ToList().GetQValues(x => x.IsDecoy, x => -Math.Log(x.E)))
                {
                    // The q-values were ranked on -log(E), which recovers the norm, so a protein's
                    // q reflects its combined score with decoys identified by IsDecoy.
                    var q = protein.Item1;
                    protein.Item2.Q = q;
                }

                // filter target e-value
                if (RoutineParameters.ControlProteinIdentificationFDR)
                    groupedResults = groupedResults.Where(kvp => kvp.Value.Q < PeptideIdentificationParameters.FalseDiscoveryRate).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                
                // Reports the protein count after the optional protein-level FDR filter.
                OutputText($"PRS: {groupedResults.Count}");

                foreach (var group in groupedResults.Values)
                {
                    // Merges this run's results into the cross-run entry, and repoints each PSM's
                    // ProteinResult to that persistent entry rather than the per-run grouping.
                    var existing = proteins[group.Protein.Name];
                    group.PeptideSpectrumMatches.ForEach(psm => psm.ProteinResult = existing);
                    existing.PeptideSpectrumMatches.AddRange(group.PeptideSpectrumMatches);
                    existing.PeptideIdentifications.AddRange(group.PeptideIdentifications);
                }

                if (worker.CancellationPending)
                    return;

                // per protein checks on ambiguous peptide results
                IdentifyAmbiguousResults(groupedResults);
                // Ambiguity is judged only within this run's grouped results.
                if (worker.CancellationPending)
                    return;

                // clean up sample data;
                run.Sample.CloseDataProvider();
            }

            // After all runs, scores are recomputed over the accumulated identifications, so
            // per-run protein Q values are replaced by pooled ones.
            var resultedProteins = proteins.Values.ToList();

            foreach (var group in resultedProteins)
            {
                // Same scoring as per run: E = exp(-Euclidean norm of best PSM log scores).
                var e = Norm.Euclidean(group.PeptideIdentifications.Select(pid => pid.BestPeptideSpectrumMatch.LogScore).ToArray());
                group.E = Math.Exp(-1.0 * e);
            }

            // pool e-values
            foreach (var protein in resultedProteins.GetQValues(x => x.IsDecoy, x => -Math.Log(x.E)))
            {
                var q = protein.Item1;
                protein.Item2.Q = q;
            }

            // filter target e-value
            if (RoutineParameters.ControlProteinIdentificationFDR)
                resultedProteins = resultedProteins.Where(pr => pr.Q < PeptideIdentificationParameters.FalseDiscoveryRate).ToList();
            // Without FDR control every target and decoy ProteinResult is added, including those
            // that gained no identifications.
            result.RunResults.AddRange(resultedProteins);
            // Collects identifications from every run result held in the result object, not only
            // from the proteins added here.
            result.PeptideIdentifications.AddRange(result.RunResults.SelectMany(pr => pr.PeptideIdentifications));

            // If the normalizer finds no key points, each identification's raw RT becomes its
            // indexed RT and no reference flags remain.
            try
            {
                NormalizeRTs(result);
            }
            catch (NoKeyPointsException)
            {
                foreach (var ident in result.PeptideIdentifications)
                {
                    ident.IndexedRT = ident.RT;
                    ident.IsIndexedRTSet = true;
                    ident.IsRTReference = false;
                }
            }
        }

        /// <summary>
        /// Builds an RT normalizer over the result's identifications, using the reference file when
        /// a path is set and none otherwise, then runs it and stores the fitted model on the
        /// result.
        /// </summary>
        public void NormalizeRTs(Result result)
        {
            RTNormalizer<PeptideIdentification, PeptideIdentificationLightFactory> rtNorm;
            if (!string.IsNullOrEmpty(RoutineParameters.RTStandardTSV))
            {
                rtNorm = new RTNormalizer<PeptideIdentification, PeptideIdentificationLightFactory>(result.PeptideIdentifications, RoutineParameters.RTStandardTSV);
                // Reference transition groups read from the file are recorded as given references;
                // a null collection yields an empty list.
                result.GivenRTReferenceTransitions = rtNorm.RTReferenceTransitionGroupsFromFile? // supplied through an external file
                    .Select(tg => new TransitionGroupRecord(tg, true)).ToList() ?? new List<TransitionGroupRecord>();
                // Standard RT lists are cleared whenever a reference file path is set.
                result.StandardPeptideIndexedRTs.Clear();
                result.StandardPeptideRTs.Clear();
            }
            else
                rtNorm = new RTNormalizer<PeptideIdentification, PeptideIdentificationLightFactory>(result.PeptideIdentifications, null);
            // The model is read from the normalizer only after Execute has run.
            rtNorm.Execute(true);
            result.RTModel = rtNorm.RTModel;
        }

        /// <summary>
        /// Flags identifications that share a spectrum. Spectra are keyed by sample file name and
        /// scan, and every identification whose PSMs hit a spectrum claimed by more than one
        /// identification is marked ambiguous.
        /// </summary>
        public void IdentifyAmbiguousResults(IDictionary<string, ProteinResult> proteinResults)
        {
            var psmToPids = new Dictionary<Tuple<string, int>, HashSet<PeptideIdentification>>();
            foreach (var pr in proteinResults.Values)
            {
                foreach (var pid in pr.PeptideIdentifications)
                {
                    foreach (var psm in pid.PeptideSpectrumMatches)
                    {
                        // Example: scan 1200 of file A matched by both PEPTIDEK/2 and PEPTLDEK/2
                        // gives that key two identifications, and both are flagged.
                        var key = new Tuple<string, int>(psm.Run.Sample.FileName, psm.Scan);
                        if (!psmToPids.TryGetValue(key, out var pids))
                        {
                            pids = new HashSet<PeptideIdentification>();
                            psmToPids.Add(key, pids);
                        }
                        if (!pids.Contains(pid))
                            pids.Add(pid);
                    }
                }
            }

            // Sets with one identification are left untouched, so IsAmbiguous is only ever set to
            // true here, never cleared.
            foreach (var pidCollection in psmToPids.Values.Where(v => v.Count > 1))
                foreach (var pid in pidCollection)
                    pid.IsAmbiguous = true;
        }
        /// <summary>
        /// Computes spectral complexity for every transition in parallel, with the degree of
        /// parallelism capped at the globally usable logical core count.
        /// </summary>
        protected void CalculateAllTransitionComplexities(BackgroundWorker worker, IList<TransitionGroupMatch> features)
        {
            var ms2Index = 0;
            Parallel.ForEach(features, new ParallelOptions
            {
                MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default
                    .NumberOfLogicalCoresUsable
            }, (feature, state) =>
            {
                if (worker.CancellationPending)
                    state.Break();

                // Progress is integer percent of processed items: the 25th of 200 items reports
                // 100 * 25 / 200 = 12.
                worker.ReportProgress(100 * (++ms2Index) / features.Count,
                    $"Calculating spectral complexity ({ms2Index}/{features.Count})");

                CalculateTransitionComplexity(feature);
            });
        }

        /// <summary>
        /// Works on the transition's feature view. It derives an m/z window from the exchangeable
        /// hydrogen count and the trimmed isotopic profile, picks MS2 peaks in that window at the
        /// best PSM's RT, and stores the sweeping function and complexity on the feature.
        /// </summary>
        public void CalculateTransitionComplexity(TransitionGroupMatch tgm, bool updateFeature = true,
            bool saveData = false)
        {
            var feature = (IFeature)tgm;
            var nE = SpectralComplexityCalculator.GetNumExchangeableHydrogens(feature);
            var profile = SpectralComplexityCalculator.GetTrimmedIsotopicProfile(feature);

            // The window extends nE deuterium shifts below the monoisotopic m/z and nE plus
            // profile-length shifts above it: with nE 10, 4 profile entries and charge 2, it runs
            // from mono − 5·D to mono + 7·D.
            double startMz = feature.MonoIsotopicMass - ((nE * HXSpectralComplexityCalculator.MassOfDeuterium) / feature.Charge),
                endMz = feature.MonoIsotopicMass + (((nE + profile.Count) * HXSpectralComplexityCalculator.MassOfDeuterium) / feature.Charge);

            // MS2 data is extracted with an unbounded precursor tolerance, so the spectrum is
            // chosen by RT alone.
            var dataExtractor = new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance = double.MaxValue };

            var spectrum = feature.Run.Sample.GetSpectrum(tgm.PeptideIdentification.BestPeptideSpectrumMatch.RT, dataExtractor);

            // Peaks are kept only inside the inclusive window bounds.
            var peaks = MsMsPeakDetector.Execute(spectrum).Where(pk => pk.MZ >= startMz && pk.MZ <= endMz).ToList();

            try
            {
                // The order matters: the best peak shape feeds the sweeping function, which in
                // turn yields the complexity.
                var best = SpectralComplexityCalculator.GetBestPeakShape(peaks);
                feature.DeuteriumExpansionSweepingFunction = SpectralComplexityCalculator.CalculateSweepingFunction(feature, spectrum, best);
                feature.SpectralComplexity = SpectralComplexityCalculator.CalculateComplexityFromSweepingFunction(feature.DeuteriumExpansionSweepingFunction);
            }
            catch (Exception ex)
            {
                // Any failure is only reported, so the feature keeps whatever sweeping function
                // and complexity it had before.
                OutputText($"ERROR: Cannot calculate spectral complexity for feature. Exception: {ex}");
            }
        }
    }
}
