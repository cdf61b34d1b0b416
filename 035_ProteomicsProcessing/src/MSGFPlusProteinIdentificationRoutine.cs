/*
 * Runs an MS-GF+ search on each mzML or mzXML run of an experiment and turns its matches into
 * domain matches, grouped by protein name across all runs. It then rescores every match together
 * with Percolator to update q-values, and saves a Result. Execute drives the whole process. One
 * temporary modifications file from CreateModFile serves every search and is deleted in finally.
 * The reverse-concatenated FASTA is loaded once, after the first search, to resolve protein names.
 * GetAminoAcidModificationIndexes maps reported modifications onto the experiment's rules.
 * RunPercolatorTSV writes q-values onto the MS-GF+ matches, and Execute then copies them to the
 * domain matches.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Processing.Steps;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MSGFPlus.Processing;
using MSGFPlus.Processing.Events;
using PeptideSpectrumMatch = MSGFPlus.Processing.PeptideSpectrumMatch;
using Protein = ObriRia.Core.Domain.Protein;
using SelvaTor.Processing;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

using Percolator.Processing;
using FeatureInput = Percolator.Processing.FeatureInput;
using SelvaTor.Core.Performance;
using Proteomics.Core;

namespace Proteomics.Processing
{
    /// <summary>
    /// The MEF export makes this a processing routine. NonShared gives each import its own
    /// instance, and with it its own configuration step.
    /// </summary>
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MSGFPlusProteinIdentificationRoutine : ProcessingRoutineBase
    {
        /// <summary>
        /// This step's Parameters build each MSGFPlusEngine, and its NumModsPerPeptide heads the
        /// modifications file.
        /// </summary>
        private readonly MSGFPlusPeptideIdentificationStep _msgfplusProcessingStep;

        [ImportingConstructor]
        public MSGFPlusProteinIdentificationRoutine(MSGFPlusPeptideIdentificationStep msgfplusProcessingStep)
        {
            _msgfplusProcessingStep = msgfplusProcessingStep;

            // The thread count is read once, at construction, so later changes to the global
            // setting do not reach an existing instance.
            _msgfplusProcessingStep.NumThreads = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable;

            RegisterStep(new ProcessingStepSelector("MS-GF+ Configuration", _msgfplusProcessingStep));
        }

        /// <summary>
        /// TypeId returns this same value, so the static and instance ids never differ.
        /// </summary>
        public static string StaticTypeId => "a70cba0f-32f2-48ca-9c1d-40cb9272996f";

        public override string Name => "MS-GF+ Protein Identification";

        public override string Description => "The MS-GF+ alrogithm for identifying proteins.";

        public override string TypeId => StaticTypeId;

        public override IList<Tag> Tags
        {
            // A new list is built on every get, so a caller changing it does not affect the
            // routine.
            get { return new List<Tag> { Constants.ProteinIdentificationTag }; }
        }

        public override bool IsActive
        {
            // The routine counts as active only while beta features are enabled in the global
            // performance settings.
            get { return GlobalPerformanceSettings.Default.BetaFeaturesEnabled; }
        }

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // Any other ExperimentBase subtype, or null, is rejected before output is cleared, so
            // nothing is processed or saved.
            if (experimentBase as Experiment == null)
            {
                EventAggregator.GetEvent<OutputEvent>()
                    .Publish(string.Format("------ ERROR: Cannot process the selected experiment type using '{0}' ({1}) ------ ",
                        Name, DateTime.Now));

                return;
            }

            EventAggregator.GetEvent<ClearOutputEvent>().Publish(null);

            EventAggregator.GetEvent<OutputEvent>()
                .Publish(string.Format("------ Processing Started ({0}) ------ ", DateTime.Now));

            ResetProgress(worker);

            var stopWatch = Stopwatch.StartNew();
            var experiment = (Experiment)experimentBase;
            // The result is named after the routine and the start time. It is saved and published
            // only if the method reaches its end without error or cancellation.
            var result = new Result(string.Format("{0} Result ({1})", Name, DateTime.Now), experiment);

            // This stays empty until the file exists, so if CreateModFile throws, the File.Exists
            // check in finally finds nothing to delete.
            var modFile = string.Empty;

            try
            {
                modFile = CreateModFile(experiment.AminoAcidModifications);

                ReportProgress(worker, "Running MS-GF+...");

                // Keyed by protein name across all runs, so a protein matched in several runs gets
                // one ProteinResult that holds every run's matches.
                var experimentProteinResults = new Dictionary<string, ProteinResult>();

                // Filled lazily after the first search, because it is read from the
                // reverse-concatenated FASTA rather than the experiment's own FASTA.
                Dictionary<string, Protein> proteins = null;

                var psms = new List<PeptideSpectrumMatch>();
                // Links each MS-GF+ match to the domain match made from it. Percolator writes
                // q-values onto the MS-GF+ objects, and this map lets them be copied over
                // afterwards.
                var identifications = new Dictionary<PeptideSpectrumMatch, Proteomics.Core.Domain.PeptideSpectrumMatch>();

                // The lowercased extension is tested with Contains, and runs in any other format
                // are skipped without a message.
                foreach (var run in experiment.Runs.Where(run => 
                Path.GetExtension(run.Sample.FileName).ToLower().Contains(".mzml") || 
                    Path.GetExtension(run.Sample.FileName).ToLower().Contains(".mzxml")))
                {
                    ResetProgress(worker);
                    // Progress for each run is a 0 to 100 scale, fed from the engine's
                    // PercentProgress.
                    SetProgressFinish(100);

                    // Each run gets a fresh engine with a 16384 MB Java stack. The handlers
                    // capture the current run so that progress is labelled with its file name.
                    var msgfpng = new MSGFPlusEngine(_msgfplusProcessingStep.Parameters) { JavaRuntimeStackSizeMB = 16384 };
                    msgfpng.ProgressUpdated += delegate (object sender, MSGFPlusProgressUpdatedEventArgs e)
                    {
                        OutputText("MS-GF+ Progress: " + e.Message);
                        ReportProgress(worker, run.Sample.FileName + ": " + e.Step, (long)e.PercentProgress);
                    };

                    msgfpng.ErrorReceived += delegate (object sender, DataReceivedEventArgs e)
                    {
                        OutputText("MS-GF+ ERROR: " + e.Data);
                    };

                    // Every run is searched against the same FASTA file and the same modifications
                    // file.
                    var psmsPerSample = msgfpng.Execute(new MSGFPlusInput { SpectrumFile = run.Sample.FullPath, DatabaseFile = experiment.FullFASTAFilePath,
                        ModificationsFile = modFile }).PeptideSpectrumMatches.ToList();

                    if (proteins == null)
                    {
                        // Path.ChangeExtension inserts ".revCat" before the extension, so
                        // "db.fasta" becomes "db.revCat.fasta". Keys are cut to the first word of
                        // each header and must equal psm.ProteinName for the lookup below.
                        proteins = GetProteinsFromFASTA(Path.ChangeExtension(experiment.FullFASTAFilePath, ".revCat" + Path.GetExtension(experiment.FullFASTAFilePath)), true);
                    }

                    psms.AddRange(psmsPerSample);

                    foreach (var psm in psmsPerSample)
                    {
                        // A name missing from the dictionary throws KeyNotFoundException. The
                        // outer catch reports it, and the routine ends with no saved result.
                        var protein = proteins[psm.ProteinName];

                        // The decoy flag is set on the shared Protein object, so it holds for
                        // every later match to that protein.
                        if (psm.ProteinName.StartsWith("XXX"))
                        {
                            protein.IsDecoy = true;
                        }

                        // This is an ordinal search for the first occurrence. For "PEPTIDE" in
                        // "MKPEPTIDEK" the index is 2, giving AminoAcidStart 3 and AminoAcidStop
                        // 2+7=9. A peptide that is not found gives -1, and so a start of 0.
                        var index = protein.Sequence.IndexOf(psm.PeptideSequence, StringComparison.Ordinal);

                        // '-' stands for no neighbouring residue and is stored as an empty flank.
                        var nTerminalFlank = psm.FlankNAminoAcid == '-' ? string.Empty : psm.FlankNAminoAcid.ToString();

                        var cTerminalFlank = psm.FlankCAminoAcid == '-' ? string.Empty : psm.FlankCAminoAcid.ToString();

                        var peptide = new Peptide
                        {
                            Protein = protein,
                            Charge = psm.PeptideCharge,
                            Sequence = psm.PeptideSequence,
                            MonoIsotopicMass = psm.ExperimentalPrecursorMZ,
                            AminoAcidStart = index + 1,
                            AminoAcidStop = index + psm.PeptideSequence.Length,
                            FlankNAminoAcid = nTerminalFlank,
                            FlankCAminoAcid = cTerminalFlank
                        };

                        var identification = new Proteomics.Core.Domain.PeptideSpectrumMatch(peptide,
                            psm.PeptideCharge, run, protein.IsDecoy)
                        {
                            FragmentHits = psm.NumMatchedMainIons,
                            E = psm.EValue,
                            Q = psm.QValue,
                            RT = psm.RT,
                            Scan = psm.ScanNumber,
                            PPM = psm.PrecrusorErrorPPM
                        };

                        // Only modifications that match one of the experiment's rules are added;
                        // any others are dropped.
                        if (psm.Modifications.Count > 0)
                        {
                            //Add modifications
                            foreach (var modTuple in GetAminoAcidModificationIndexes(psm, experiment.AminoAcidModifications))
                            {
                                peptide.ElementalModificationSites.Add(modTuple);
                            }
                        }

                        ProteinResult experimentProteinResult;
                        if (!experimentProteinResults.TryGetValue(protein.Name, out experimentProteinResult))
                        {
                            experimentProteinResult = new ProteinResult(protein,
                                new List<Proteomics.Core.Domain.PeptideSpectrumMatch>(),
                                new List<PeptideIdentification>());

                            experimentProteinResults.Add(protein.Name, experimentProteinResult);
                        }

                        // The same identification object is also stored in identifications and
                        // linked back to its ProteinResult.
                        experimentProteinResult.PeptideSpectrumMatches.Add(identification);
                        identifications[psm] = identification;
                        identification.ProteinResult = experimentProteinResult;
                    }
                }

                // Holds the same list objects as experimentProteinResults, so the q-value updates
                // below show through both.
                IDictionary<Protein, IEnumerable<Proteomics.Core.Domain.PeptideSpectrumMatch>> runProteinResults = new Dictionary<Protein, IEnumerable<Proteomics.Core.Domain.PeptideSpectrumMatch>>();

                foreach (var experimentProteinResult in experimentProteinResults.Values)
                {
                    runProteinResults.Add(experimentProteinResult.Protein, experimentProteinResult.PeptideSpectrumMatches);
                }

                // In this method, cancellation is checked only after every run has been searched.
                // If it is set, Percolator and the saving step are skipped.
                if (!(worker.CancellationPending))
                {
                    ResetProgress(worker);
                    SetProgressFinish(0);
                    ReportProgress(worker, "Running Percolator. This will take a few minutes...");

                    try
                    {
                        // Percolator is given every run's matches together, with decoys tagged
                        // "XXX" and an FDR of 0.01. The saved results keep the MS-GF+ grouping
                        // above, with the q-values Percolator gave the matches.
                        RunPercolatorTSV(psms, "no_enzyme", 0.01, 100, "XXX");
                        // This copy must come after the Percolator call. A match Percolator
                        // returned no row for keeps the MS-GF+ q-value it already had.
                        foreach (var kvp in identifications)
                            kvp.Value.Q = kvp.Key.QValue;
                    }
                    catch (Exception e)
                    {
                        // Any Percolator failure, including an empty match list, is reported, and
                        // the MS-GF+ q-values stay in place.
                        OutputText("Percolator Unsuccessful");
                        ReportError(e, stopWatch.Elapsed);
                        OutputText("Continuing without Percolator...");
                    }

                    var returnResults = runProteinResults;

                    ResetProgress(worker);
                    SetProgressFinish(0);
                    ReportProgress(worker, "Saving to disk...");

                    foreach (var protein in returnResults.Keys)
                    {
                        // Each protein gets one ProteinResult with an empty peptide identification
                        // list.
                        var proteinResult = new ProteinResult(protein, runProteinResults[protein], new List<PeptideIdentification>());
                        result.RunResults.Add(proteinResult);
                    }
                }
                
                // The cancel path returns before saving, so no result is added to the experiment
                // or published.
                if (worker.CancellationPending)
                {

                    OutputText("CANCEL");

                    OutputText(string.Format("------ Processing Cancelled ({0}) - Duration = {1} ------",
                        DateTime.Now, stopWatch.Elapsed));

                    EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Cancelled");

                    return;
                }
                else
                {
                    OutputText(string.Format("------ Processing Completed ({0}) - Duration = {1} ------",
                        DateTime.Now, stopWatch.Elapsed));
                }
            }
            catch (Exception ex)
            {
                // An error ends the routine without saving, but finally still removes the
                // modifications file.
                ReportError(ex, stopWatch.Elapsed);
                return;
            }
            finally
            {
                try
                {
                    // Failures to delete are swallowed so they cannot replace the outcome reported
                    // above.
                    if (File.Exists(modFile))
                        File.Delete(modFile);
                }
                catch
                {
                }
            }

            // Reached only on success. The routine is recorded in SavedRoutines and attached to
            // the result before the result is saved, added to the experiment and published.
            result.ProcessingRoutine = new PersistedProcessingRoutine(this);

            SavedRoutines.Write(result.ProcessingRoutine);

            result.Save();

            experiment.Results.Add(result);

            EventAggregator.GetEvent<ResultAddedEvent>().Publish(result);

            EventAggregator.GetEvent<ViewResultsEvent>().Publish(result);

            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        /// <summary>
        /// Builds Percolator TSV input from every match and runs Percolator with Fido protein
        /// inference, using the given FDR for both training and testing. It then writes each
        /// returned q-value onto the matching MS-GF+ objects.
        /// </summary>
        private static IDictionary<Protein, IEnumerable<PeptideSpectrumMatch>> RunPercolatorTSV(IEnumerable<PeptideSpectrumMatch> psms, string enzyme = "no_enzyme", double fdr = 0.01, int maxMatchesPerSpectrum = 100, string randomTextTag = "random")
        {
            IList<PeptideSpectrumMatch> psmsList = psms as IList<PeptideSpectrumMatch> ?? psms.ToList();

            // The charge range sets the one-hot columns: charges 2 to 4 give Charge2, Charge3 and
            // Charge4. Min throws InvalidOperationException when the list is empty.
            var minCharge = psmsList.Min(psm => psm.PeptideCharge);
            var maxCharge = psmsList.Max(psm => psm.PeptideCharge);

            var percolatorInput = new PercolatorTSVInput();
            percolatorInput.FeatureDescriptions = new List<FeatureDescriptionTSVInput>();
            // The descriptions must match the Features added for each match below, in both order
            // and count. The second constructor argument is passed only where it is written.
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("RawScore"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("DeNovoScore", -1.0));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("ScoreRatio"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("Energy", -2.0));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnEValue", 6.00));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnSpecEValue"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("IsotopeError", -2.5));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnExplainedIonCurrentRatio"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnNTermIonCurrentRatio"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnCTermIonCurrentRatio"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("lnMS2IonCurrent"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("Mass"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("PepLen"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("dM"));

            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("absdM", -1.0));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("MeanErrorTop7"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("sqMeanErrorTop7"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("StdevErrorTop7"));
            
            for (int charge = minCharge; charge <= maxCharge; charge++)
            {
                percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput(string.Format("Charge{0}", charge)));
            }
            
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("enzN"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("enzC"));
            percolatorInput.FeatureDescriptions.Add(new FeatureDescriptionTSVInput("enzInt"));

            Dictionary<string, IEnumerable<string>> psmSequenceScanNrsToProteinIds = new Dictionary<string, IEnumerable<string>>();
            // The key is the flanked sequence plus the scan, such as "K.PEPTIDE.R_1234". Every
            // match with that key lists all the distinct protein names seen for it, in first-seen
            // order.
            foreach (var group in psmsList.GroupBy(GetFullSequenceScanNrId, psm => psm.ProteinName,
                (key, g) => new { FullSequenceScanNr = key, Proteins = g.ToList().Distinct() }))
            {
                psmSequenceScanNrsToProteinIds.Add(group.FullSequenceScanNr, group.Proteins);
            }

            percolatorInput.PeptideSpectrumMatches = new List<PeptideSpectrumMatchTSVInput>();
            foreach (var psm in psmsList)
            {
                var psmFullScanNrSeq = GetFullSequenceScanNrId(psm);
                var proteinIds = psmSequenceScanNrsToProteinIds[psmFullScanNrSeq];

                // SpecId is "dec_" or "trg_" followed by SpecID with spaces turned into
                // underscores. The same string is rebuilt below to pair output rows with matches.
                PeptideSpectrumMatchTSVInput percolatorPsm = new PeptideSpectrumMatchTSVInput()
                {
                    PeptideSequence = psm.FlankNAminoAcid + "." + psm.PeptideSequence + "." + psm.FlankCAminoAcid,
                    ProteinIds = proteinIds.ToList(),
                    Label = psm.IsDecoy ? -1 : 1,
                    SpecId = (psm.IsDecoy ? "dec" : "trg") + "_" + psm.SpecID.Replace(" ", "_"),
                    ScanNumber = psm.ScanNumber,
                    ExpMass = psm.ExperimentalPrecursorMZ,
                    CalcMass = psm.CalculatedPrecursorMZ
                };

                percolatorPsm.Features = new List<FeatureInput>();
                percolatorPsm.Features.Add(new FeatureInput(psm.MSGFScore));
                percolatorPsm.Features.Add(new FeatureInput(psm.DeNovoScore));
                // The ratio and difference of the MSGF and de novo scores. A DeNovoScore of zero
                // makes the ratio infinite or NaN.
                percolatorPsm.Features.Add(new FeatureInput(psm.MSGFScore / psm.DeNovoScore));
                percolatorPsm.Features.Add(new FeatureInput(psm.MSGFScore - psm.DeNovoScore));
                // The e-values are entered as negated logs, so a smaller e-value gives a larger
                // feature.
                percolatorPsm.Features.Add(new FeatureInput(-Math.Log(psm.EValue)));
                percolatorPsm.Features.Add(new FeatureInput(-Math.Log(psm.SpecEValue)));
                percolatorPsm.Features.Add(new FeatureInput(psm.IsotopeError));
                percolatorPsm.Features.Add(new FeatureInput(Math.Log(psm.ExplainedIonCurrentRatio)));
                percolatorPsm.Features.Add(new FeatureInput(Math.Log(psm.NTermIonCurrentRatio)));
                percolatorPsm.Features.Add(new FeatureInput(Math.Log(psm.CTermIonCurrentRatio)));
                percolatorPsm.Features.Add(new FeatureInput(Math.Log(psm.MS2IonCurrent)));
                percolatorPsm.Features.Add(new FeatureInput(psm.ExperimentalPrecursorMZ));
                percolatorPsm.Features.Add(new FeatureInput(psm.PeptideSequence.Length));
                percolatorPsm.Features.Add(new FeatureInput(psm.CalculatedPrecursorMZ - psm.ExperimentalPrecursorMZ));

                percolatorPsm.Features.Add(new FeatureInput(Math.Abs(psm.CalculatedPrecursorMZ - psm.ExperimentalPrecursorMZ)));
                percolatorPsm.Features.Add(new FeatureInput(psm.MeanErrorTop7));
                percolatorPsm.Features.Add(new FeatureInput(Math.Pow(psm.MeanErrorTop7, 2)));
                percolatorPsm.Features.Add(new FeatureInput(psm.StdevErrorTop7));

                for (int charge = minCharge; charge <= maxCharge; charge++)
                {
                    // One-hot charge encoding: with a range of 2 to 4, a charge-3 match gets 0, 1,
                    // 0.
                    percolatorPsm.Features.Add(new FeatureInput(psm.PeptideCharge == charge ? 1 : 0));
                }
                
                // enzN, enzC and enzInt are the constants 1, 1 and 0 for every match.
                percolatorPsm.Features.Add(new FeatureInput(1));
                percolatorPsm.Features.Add(new FeatureInput(1));
                percolatorPsm.Features.Add(new FeatureInput(0));
                
                percolatorInput.PeptideSpectrumMatches.Add(percolatorPsm);
            }

            // Fido runs with a grid search depth of 2, and decoys are recognised by randomTextTag,
            // which Execute passes as "XXX".
            var percolatorEngine = new PercolatorEngine()
            {
                FidoGridSearchDeph = 2,
                PerformProteinInferenceUsingFido = true,
                TestFalseDiscoveryRate = fdr,
                TrainingFalseDiscoveryRate = fdr,
                DecoyTextTag = randomTextTag
            };

            var output = percolatorEngine.Execute(percolatorInput);

            // Each rescored row (spectrum id and flanked sequence) gives its q-value to the matches
            // it came from.
            var rows = psmsList.ToLookup(psm => (psm.IsDecoy ? "dec" : "trg") + "_" + psm.SpecID.Replace(" ", "_") + "|" + psm.PeptideSequence);
            // The lookup key repeats the SpecId built above, joined by "|" to the unflanked
            // sequence. Several matches can share a key and all of them receive the q-value. An
            // output row with no key changes nothing.
            foreach (var rescored in output.PeptideSpectrumMatches)
            {
                foreach (var psm in rows[rescored.Id + "|" + rescored.Sequence])
                    psm.QValue = rescored.QValue;
            }

            var results = new Dictionary<Protein, IEnumerable<PeptideSpectrumMatch>>();

            return results;
        }

        private static string GetFullSequenceScanNrId(PeptideSpectrumMatch psm)
        {
            return psm.FlankNAminoAcid + "." + psm.PeptideSequence + "." + psm.FlankCAminoAcid + "_" + psm.ScanNumber;
        }

        /// <summary>
        /// For each modification MS-GF+ reports, given as a position in the peptide and a mass,
        /// this picks the first expected rule whose sites include that residue and whose
        /// composition mass lies within ±0.1. For a rule of 80.00, a reported 79.95 matches and
        /// 80.15 does not. Modifications that match no rule are dropped, and the rule mass is
        /// recomputed for every pair.
        /// </summary>
        private IEnumerable<Tuple<int, AminoAcidModificationRule>> GetAminoAcidModificationIndexes(PeptideSpectrumMatch msgfpsm, ICollection<AminoAcidModificationRule> expectedMods)
        {
            foreach (var modTuple in msgfpsm.Modifications)
            {
                AminoAcidModificationRule rule = null;
                var aminoAcid = msgfpsm.PeptideSequence[modTuple.Item1];

                foreach (var expectedMod in expectedMods)
                {
                    var expectedModMass = PeptideUtility.GetMonoIsotopicMassFromMolecularFormula(expectedMod.Composition);

                    // Terminal site lists are checked by residue alone, without regard to where
                    // the residue sits in the peptide.
                    if (expectedMod.Sites.Contains(aminoAcid) || expectedMod.NTerminalSites.Contains(aminoAcid) ||
                        expectedMod.CTerminalSites.Contains(aminoAcid))
                    {
                        if (modTuple.Item2 >= expectedModMass - 0.1 && modTuple.Item2 <= expectedModMass + 0.1)
                        {
                            rule = expectedMod;
                            break;
                        }
                    }
                }

                // The peptide's modification sites count from 1.
                if (rule != null)
                    yield return new Tuple<int, AminoAcidModificationRule>(modTuple.Item1 + 1, rule);
            }
        }

        /// <summary>
        /// Reads the whole file. With shortProteinName set, keys are the first space-separated word
        /// of each name. Duplicate keys make Dictionary.Add throw ArgumentException, which is
        /// reported here and rethrown to Execute.
        /// </summary>
        private Dictionary<string, Protein> GetProteinsFromFASTA(string file, bool shortProteinName)
        {
            var proteins = ProteinUtility.GetProteinsFromFASTA(System.IO.File.ReadAllText(file));

            var results = new Dictionary<string, Protein>();
            try
            {
                foreach (var protein in proteins)
                {
                    var name = protein.Name;

                    if (shortProteinName)
                    {
                        name = protein.Name.Split(new[] { ' ' })[0];
                    }

                    results.Add(name, protein);
                }
            }
            catch (ArgumentException)
            {
                OutputText("FASTA database contains ambiguous entries.");
                throw;
            }

            return results;
        }

        private string CreateModFile(IEnumerable<AminoAcidModificationRule> mods)
        {
            // A new GUID in the name keeps each call's file separate from any other in the temp
            // folder.
            var tmpPath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".txt";

            var sb = new StringBuilder();

            // Layout: a NumMods line, a blank line, then one line per rule giving composition,
            // sites, "fix" for Fixed or "opt" for any other type, the literal "any", and the
            // title, such as "C2H3N1O1,C,fix,any,Carbamidomethyl".
            sb.AppendLine(string.Format("NumMods={0}", _msgfplusProcessingStep.NumModsPerPeptide));
            sb.AppendLine(string.Empty);

            foreach (var mod in mods)
            {
                sb.AppendLine(mod.Composition + "," + mod.Sites + "," + (mod.Type == AminoAcidModificationRuleType.Fixed ? "fix" : "opt") + ",any," + mod.Title);
            }

            File.WriteAllText(tmpPath, sb.ToString());

            return tmpPath;
        }
    }
}
