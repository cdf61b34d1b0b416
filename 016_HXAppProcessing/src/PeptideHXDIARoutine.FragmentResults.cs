/*
 * Turns cached DIA fragment peaks into per-fragment run results for each precursor run result, and
 * then decides which deuteration value each replicate reports. Fragment results are first built,
 * screened and passed to the surrogate calculation, then appended to the flat
 * result.FragmentRunResults list, which is mirrored per peptide in FragmentRunResultMap. Changes
 * to that list and map happen under _resultListLock. Shared-fragment rules can reject fragments
 * that are not seen or valid in every replicate of a labeling, and ReenableSharedFragments can
 * undo those rejections by matching their reason strings. SetFinalDeuteration then chooses between
 * the MS1 fitted and the rescued values for each peptide.
 */
using HXApp.Core.Domain;
using HXApp.Core;
using HXApp.Core.Processing;
using HXApp.Processing.Steps;
using Meta.Numerics.Statistics.Distributions;
using Proteomics.Processing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using MSX = ObriRia.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing;
using MathNet.Numerics.LinearAlgebra;
using Accord.Statistics.Distributions;
using Xceed.Wpf.Toolkit.Primitives;
using SelvaTor.Processing.Steps;
using Accord.Statistics.Links;
using SelvaTor.Core.Processing;
using SelvaTor.Processing;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Domain;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        /// <summary>
        /// Runs the final-deuteration choice for every peptide that has a precursor run result;
        /// peptides without deuteration results are skipped inside the per-peptide call.
        /// </summary>
        private void SetFinalDeuteration(BackgroundWorker worker, Result result)
        {
            ReportProgress(worker, "Setting final deuteration...");

            foreach (var peptideId in result.PeptideRunResultMap.Keys)
            {
                SetFinalDeuterationForPeptide(result, peptideId);
            }
        }

        /// <summary>
        /// Picks one source, MS1 fitted or rescued, for the whole peptide, writes
        /// FinalFittedDeuteration on every replicate, and then refreshes the t-test and replicate
        /// error flags from the new values.
        /// </summary>
        private void SetFinalDeuterationForPeptide(Result result, Int32 peptideId)
        {
            result.DeuterationResultsMap.TryGetValue(peptideId, out var deuterationResults);

            if (deuterationResults == null)
                return;

            // NaN averages are dropped, so a list may be empty even when deuterationResults is
            // not.
            var ms1Percent = deuterationResults.Where(item => !Double.IsNaN(item.CorrectedPercentFittedDeuterationAverage)).Select(item => item.CorrectedPercentFittedDeuterationAverage).ToList();
            var ms2Percent = deuterationResults.Where(item => !Double.IsNaN(item.CorrectedPercentRescuedFittedDeuterationAverage)).Select(item => item.CorrectedPercentRescuedFittedDeuterationAverage).ToList();

            // Default: rescued whenever any rescued average exists; this stands when either list
            // is empty or the two averages differ by at least MaxDifferenceFromMS1Deuteration.
            var rescueBest = ms2Percent.Any();

            if (ms2Percent.Any() && ms1Percent.Any() && Math.Abs(ms1Percent.Average() - ms2Percent.Average()) < DIASettings.MaxDifferenceFromMS1Deuteration)
            {
                var ms1Error = deuterationResults.Where(item => !Double.IsNaN(item.CorrectedPercentFittedDeuterationStandardDeviation)).Select(item => item.CorrectedPercentFittedDeuterationStandardDeviation).ToList();
                var ms2Error = deuterationResults.Where(item => !Double.IsNaN(item.CorrectedPercentRescuedFittedDeuterationStandardDeviation)).Select(item => item.CorrectedPercentRescuedFittedDeuterationStandardDeviation).ToList();

                // Only when the two sources agree does precision decide: the side with more
                // non-NaN standard deviations wins, and on a tie the lower mean SD wins.
                if (ms1Error.Count > ms2Error.Count)
                {
                    rescueBest = false;
                }
                else if (ms1Error.Count < ms2Error.Count)
                {
                    rescueBest = true;
                }
                else if (ms2Error.Count == 0)
                {
                    rescueBest = false;
                }
                else if (ms1Error.Average() < ms2Error.Average())
                {
                    rescueBest = false;
                }
                else
                {
                    rescueBest = true;
                }
            }

            // rescueBest is the peptide-wide choice; a replicate with the very-poor-fit flag uses
            // the rescued value on its own, without changing the choice for other replicates.
            foreach (var replicateResult in deuterationResults.SelectMany(item => item.ReplicateResults))
            {
                // FirstOrDefault returns null when the replicate lacks the flag, which the checks
                // below rely on.
                var veryPoorFitFlag = replicateResult.AssessmentFlags.FirstOrDefault(f => f.Id == AssessmentFlag.SingleBinomialVeryPoorFit.Id);

                var replicateRescueBest = rescueBest;

                if (veryPoorFitFlag != null && !rescueBest)
                {
                    replicateRescueBest = true;
                }

                // Each replicate gets the value from the chosen source, even if that value is NaN.
                replicateResult.FinalFittedDeuteration = replicateRescueBest ? replicateResult.RescuedFittedDeuteration : replicateResult.FittedDeuteration;

                // Once a flagged replicate uses the rescued value, its flag is lowered from very
                // poor fit to poor fit; the Any check prevents adding a duplicate poor-fit flag.
                if (veryPoorFitFlag != null && replicateRescueBest)
                {
                    replicateResult.AssessmentFlags.Remove(veryPoorFitFlag);

                    if (!replicateResult.AssessmentFlags.Any(f => f.Id == AssessmentFlag.SingleBinomialPoorFit.Id))
                    {
                        replicateResult.AssessmentFlags.Add(AssessmentFlag.SingleBinomialPoorFit);
                    }
                }
            }

            foreach (var deuterationResult in deuterationResults)
            {
                // These run after every replicate's final value is set, so the t-test and error
                // flags see the final numbers.
                TTestCalculator.UpdateSinglePeptide(result.Experiment, result, deuterationResult.Peptide, deuterationResult.ProteinState, deuterationResult.Labeling);

                UpdateReplicateErrorFlag(deuterationResult);
            }
        }

        /// <summary>
        /// Drops from the flat list every fragment result whose parent is this precursor run
        /// result, so a reprocessed run result does not leave duplicates behind.
        /// </summary>
        private void ClearExistingFragmentsFromResult(Result result, RunResult peptideRunResult)
        {
            lock (_resultListLock)
            {
                result.FragmentRunResults.RemoveAll(rr => rr.ParentRunResultID == peptideRunResult.ID );
            }
        }

        /// <summary>
        /// Brings the per-peptide map in line with the flat list for one precursor run result by
        /// removing its old fragment results and re-adding the current ones.
        /// </summary>
        private void AdjustFastQueryStructures(Result result, RunResult peptideRunResult)
        {
            lock (_resultListLock)
            {
                // If the peptide has no map entry yet, nothing is added here, so the map holds no
                // fragments for that peptide.
                if (!result.FragmentRunResultMap.TryGetValue(peptideRunResult.Peptide.Id, out var fragmentRunResultsForPeptide))
                    return;

                // ToList takes a copy so the map's list can be changed while the matches are
                // removed.
                foreach (var toRemove in fragmentRunResultsForPeptide.Where(rr => rr.ParentRunResultID == peptideRunResult.ID).ToList())
                {
                    fragmentRunResultsForPeptide.Remove(toRemove);
                }

                foreach (var newResult in result.FragmentRunResults.Where(rr => rr.ParentRunResultID == peptideRunResult.ID).ToList())
                {
                    result.FragmentRunResultMap[peptideRunResult.Peptide.Id].Add(newResult);
                }
            }
        }

        /// <summary>
        /// Builds one RunResult per candidate fragment of a precursor run result, screens it, runs
        /// the surrogate calculation over the kept fragments, and appends them to the shared list.
        /// </summary>
        private void EvaluateAndAddFragmentsToResult(Result result,
                                                     RunResult peptideRunResult)
        {
            var peptide = peptideRunResult.Peptide;
            var run = peptideRunResult.Run;
            var experiment = run.Experiment;

            // Fragments come either from GenerateFragments or from the peptide's stored
            // FragmentIonList, depending on ShouldGenerateFragments for the experiment.
            IEnumerable<FragmentIon> availableFragments =
                ShouldGenerateFragments(experiment)
                ? GenerateFragments(run, peptide)
                : peptide.FragmentIonList.Cast<FragmentIon>();

            var replicateResults = new List<RunResult>();

            foreach (var fragment in availableFragments)
            {
                // Each fragment result uses the precursor's retention-time window, so peaks are
                // taken from the same elution range.
                var replicateResult = new RunResult(fragment, peptideRunResult, run)
                {
                    StartRt = peptideRunResult.StartRt,
                    StopRt = peptideRunResult.StopRt,
                    IsTerminalAmideExchangable = true
                };

                // Fills in the theoretical profile on the fragment object itself, so later uses of
                // the same fragment find it already set.
                if (fragment.TheoreticalIsotopicProfile == null || !fragment.TheoreticalIsotopicProfile.Any())
                {
                    fragment.TheoreticalIsotopicProfile = fragment.GetIsotopicProfile();
                }

                try
                {
                    replicateResult.ObservedIsotopicProfile =
                        GetObservedProfileForFragment(replicateResult, peptideRunResult.CachedFragmentPeaks);
                    // We can't calculate a corrected deuteration unless there were at least two valid observed peaks
                    if (replicateResult.ObservedIsotopicProfile is null ||
                        replicateResult.ObservedIsotopicProfile
                            .Count(peak => peak.Intensity > 0) < 2)
                    {
                        // A skipped fragment is never added to replicateResults, so it leaves no
                        // result at all, not even a rejected one.
                        continue;
                    }

                    // The strongest observed peak must reach AbsoluteFragmentIntensityCutoff;
                    // weaker fragments are dropped like the ones above.
                    if (replicateResult.ObservedIsotopicProfile.HighestPeak.Intensity <
                        DIASettings.AbsoluteFragmentIntensityCutoff)
                    {
                        continue;
                    }

                    ApplyDeuteriumCalculationsForFragment(replicateResult);

                    // Fragments whose corrected percent deuteration is above
                    // DeuterationPercentCorrectedCutoff are dropped before validation.
                    if (replicateResult.CorrectedPercentFittedDeuteration > DIASettings.DeuterationPercentCorrectedCutoff)
                    {
                        continue;
                    }

                    // Only fragments that pass every screen reach ValidateFragment, which decides
                    // IsUsedInCalculation from the peaks in the fragment's range.
                    replicateResult.IsUsedInCalculation =
                        ValidateFragment(replicateResult, GetPeaksInRange(replicateResult, peptideRunResult.CachedFragmentPeaks));
                }
                catch (Exception ex)
                {
                    // A failed fragment keeps its message in Error and is still added below, so
                    // the failure stays visible in the results.
                    replicateResult.Error = ex.Message;
                    OutputText("ERROR:" + replicateResult.FragmentIon.GetIdentifierLabel(true, true) + Environment.NewLine +
                               ex.Message + Environment.NewLine + ex);
                }

                replicateResults.Add(replicateResult);
            }

            // Because precursor ions are often of much higher abundance than the fragments, their deuteration is often much more accurate
            // compared to fragments, so if enough peaks were found for the precursor AND there was a good fit it is used as well
            if (DIASettings.IncludePrecursorDeuterationByDefault ||
                peptideRunResult.FittedProfilePValue > 0.95 &&
                peptideRunResult.ObservedIsotopicProfile.Count > 3)
            {
                // The precursor is included when the setting asks for it, or when p exceeds 0.95
                // and more than 3 observed peaks exist (&& binds first); this only ever sets the
                // flag, never clears it.
                peptideRunResult.UsePrecursorInRescuedDeuteration = true;
            }

            // The surrogate calculation sees only the fragments that made it into
            // replicateResults, plus the precursor when the flag is set.
            ApplySurrogateDeuteriumCalculation(peptideRunResult, replicateResults);

            // The shared list is appended under _resultListLock, the same lock used by the clear
            // and map-update methods.
            lock (_resultListLock)
            {
                result.FragmentRunResults.AddRange(replicateResults);
            }
        }

        /// <summary>
        /// Builds the candidate fragment list: singly charged ions first, then a copy of each at
        /// every charge from 2 up to the peptide's charge.
        /// </summary>
        private IList<FragmentIon> GenerateFragments(Run run, Peptide peptide)
        {
            var fragmentIons = new List<FragmentIon>();

            // b, y fragments (charge state of 1)
            var fragmentIons1 = peptide.GenerateFragmentIons(run.MS2FragmentationMethods,
                                                             DIASettings.IncludeH2ONeutralLoss,
                                                             DIASettings.IncludeNH3NeutralLoss).Where(f => DIASettings.IncludeParentMS2 || !f.IsParentIon).ToList();

            // The charge-1 list is kept separately, so higher charges are always copied from
            // charge-1 ions and never from each other.
            fragmentIons.AddRange(fragmentIons1);

            var fragmentCharges = peptide.Charge;

            // Example: peptide charge 3 and 10 singly charged ions give 10 + 10×2 = 30 fragments;
            // a charge of 1 or less gives only the 10.
            for (var i = 2; i <= fragmentCharges; i++)
            {
                foreach (var fragmentIon in fragmentIons1)
                {
                    // The copy gets its formula and monoisotopic mass recomputed, because both
                    // depend on the charge.
                    var fragmentIon2 = new FragmentIon(fragmentIon) {Charge = i};

                    fragmentIon2.ElementalComposition = PeptideUtility.GetMolecularFormulaFromFragmentIonCharged(fragmentIon2).MolecularFormulaString;
                    fragmentIon2.MonoIsotopicMass = fragmentIon2.GetMonoIsotopicMass();

                    fragmentIons.Add(fragmentIon2);
                }
            }

            return fragmentIons;
        }

        /// <summary>
        /// Applies the shared-fragment settings to one peptide, where a group is the same fragment
        /// label within one labeling across all runs, and then reruns the surrogate calculation for
        /// every run.
        /// </summary>
        private void EnforceSharedFragmentsOnly(Result result, Int32 peptideId)
        {
            IList<RunResult> peptideRunResults;

            result.PeptideRunResultMap.TryGetValue(peptideId, out peptideRunResults);

            result.FragmentRunResultMap.TryGetValue(peptideId, out var fragmentRunResults);

            if (peptideRunResults == null || fragmentRunResults == null)
                return;

            // The grouping key is labeling name plus fragment label; protein state is not part of
            // it.
            var fragmentsByState = fragmentRunResults.GroupBy(rr => (rr.Run.Labeling.Name, rr.FragmentIon.GetIdentifierLabel(true, true)))
                                                     .ToList();

            var anyChanges = false;

            foreach (var fragmentsGroup in fragmentsByState)
            {
                if (DIASettings.SharedFragmentsOnly)
                {
                    // Invalid means neither used nor valid-but-unused; one such member rejects
                    // every used member of the group.
                    var anyInvalid = fragmentsGroup.Any(rr => !rr.IsUsedInCalculation && !rr.IsValidButNotUsedInCalculation);

                    if (anyInvalid)
                    {
                        foreach (var invalidItem in fragmentsGroup.Where(rr => rr.IsUsedInCalculation))
                        {
                            invalidItem.RejectionReason = "The shared fragment is invalid in at least one other replicate.";
                            invalidItem.IsUsedInCalculation = false;
                        }
                    }

                    // anyChanges is set whenever a setting is on, whether or not any fragment was
                    // actually rejected.
                    anyChanges = true;
                }

                if (DIASettings.IdentifiedSharedFragmentsOnly)
                {
                    // Example: if 3 runs share labeling X and fragment y5 has results in only 2 of
                    // them, 2 < 3, so its used results are rejected.
                    var replicateCount = result.Experiment.Runs.Count(run => run.Labeling.Name == fragmentsGroup.Key.Item1);

                    if (fragmentsGroup.Count() < replicateCount)
                    {
                        foreach (var invalidItem in fragmentsGroup.Where(rr => rr.IsUsedInCalculation && !rr.IsValidButNotUsedInCalculation))
                        {
                            invalidItem.RejectionReason = "The shared fragment is missing in at least one other replicate.";
                            invalidItem.IsUsedInCalculation = false;
                        }
                    }

                    anyChanges = true;
                }
            }

            // Each run is recalculated with its own precursor and fragment results, matched by run
            // FileName.
            if (anyChanges)
            {
                foreach (var run in result.Experiment.Runs)
                {
                    try
                    {
                        // peptideRunResult may be null for a run with no precursor result;
                        // failures in the recalculation are caught per run so one run cannot stop
                        // the others.
                        var peptideRunResult = peptideRunResults.FirstOrDefault(rr => rr.Run.FileName == run.FileName);

                        var fragmentRunResultsForRun = fragmentRunResults
                            .Where(rr => rr.Run.FileName == run.FileName)
                            .ToList();

                        ApplySurrogateDeuteriumCalculation(peptideRunResult, fragmentRunResultsForRun);
                    }
                    catch (Exception ex)
                    {
                        OutputText("ERROR:" + run.FileName + Environment.NewLine + ex.Message + Environment.NewLine + ex);
                    }
                }
            }
        }

        /// <summary>
        /// Removes outliers for each peptide in parallel, bounded by the usable core count, and
        /// stops early on cancellation.
        /// </summary>
        private void OutlierRemoval(BackgroundWorker worker, Result result)
        {
            if (worker.CancellationPending)
                return;

            ReportProgress(worker, "Removing outliers...");

            Parallel.ForEach(result.Experiment.Peptides.PeptideCollection,
                             new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                             (peptide , innerState) =>
            {
                if (worker.CancellationPending)
                {
                    // Break keeps new peptides from starting, but iterations already running still
                    // finish.
                    innerState.Break();
                    return;
                }

                PeptideOutlierRemoval(result, peptide);
            });
        }

        /// <summary>
        /// Reverses the two shared-fragment rejections made by EnforceSharedFragmentsOnly for one
        /// peptide; the surrogate calculation is not rerun here.
        /// </summary>
        private void ReenableSharedFragments(Result result, Peptide peptide)
        {
            result.PeptideRunResultMap.TryGetValue(peptide.Id, out var peptideRunResults);

            result.FragmentRunResultMap.TryGetValue(peptide.Id, out var fragmentRunResults);

            if (peptideRunResults == null || fragmentRunResults == null)
                return;

            // The grouping does not change the outcome, because each member is checked on its own.
            var fragmentsByState = fragmentRunResults
                .GroupBy(rr => (rr.Run.ProteinState.Name,
                                rr.Run.Labeling.Name,
                                rr.FragmentIon.GetIdentifierLabel(true, true))).ToList();

            foreach (var fragmentsGroup in fragmentsByState)
            {
                foreach (var fragmentRunResult in fragmentsGroup)
                {
                    if (fragmentRunResult.IsUsedInCalculation)
                        continue;

                    // Matching is by exact text, so these strings must stay identical to the ones
                    // set in EnforceSharedFragmentsOnly. Those rejections only hit results that
                    // were in use, so setting the flag back to true restores their earlier state.
                    if (fragmentRunResult.RejectionReason ==
                        "The shared fragment is missing in at least one other replicate." ||
                        fragmentRunResult.RejectionReason ==
                        "The shared fragment is invalid in at least one other replicate.")
                    {
                        fragmentRunResult.RejectionReason = null;
                        fragmentRunResult.IsUsedInCalculation = true;
                    }
                }
            }
        }
    }
}
