/*
 * Flags outlier fragment run results for a peptide and fills in each fragment's deuteration and
 * spectral complexity values. PeptideOutlierRemoval goes through each protein state: it can reject
 * whole replicate groups whose deuteration spread is too large, and it can reject fragments in a
 * run that fall off a robust line. That line is found by GetInliersViaMSAC, which fits fragment
 * deuteration against the fragment's share of the precursor's exchangeable hydrogens, using
 * weights from CalculateFragmentWeights. Rejection sets IsUsedInCalculation to false and records a
 * RejectionReason, and ApplySurrogateDeuteriumCalculation then runs on those flags. Deuterated
 * spectral complexity is the average of the matching unlabeled fragments' values, so the
 * non-deuterated calculation has to run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Accord.Statistics.Models.Regression.Linear;
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using HXApp.Processing.Steps;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using Proteomics.Core.Domain;
using Result = HXApp.Core.Domain.Result;
using Proteomics.Processing.Steps;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        private void PeptideOutlierRemoval(Result result, Peptide peptide)
        {
            var experiment = result.Experiment;
            // A peptide with no entry in either map is left untouched.
            result.PeptideRunResultMap.TryGetValue(peptide.Id, out var peptideRunResults);
            result.FragmentRunResultMap.TryGetValue(peptide.Id, out var fragmentRunResults);
            if (peptideRunResults == null || fragmentRunResults == null)
            {
                return;
            }

            foreach (var state in experiment.ProteinStates)
            {
                if (DIASettings.ReplicateSetOutlierRemoval)
                {
                    try
                    {
                        // Time-zero labelings are skipped, so only labeled runs are checked for
                        // replicate spread.
                        foreach (var labeling in experiment.Labeling.Where(item => item.LabelingTime > 0.0))
                        {
                            //now check if there is any outlier among each group of replicates
                            foreach (var runGroup in
                                fragmentRunResults
                                .Where(weightedIntegrationPowerRR => weightedIntegrationPowerRR.Run.Labeling.LabelingPercent == labeling.LabelingPercent &&
                                    weightedIntegrationPowerRR.Run.ProteinState.Conformation == state.Conformation)
                                .GroupBy(item => item.FragmentIon).ToList())
                            {
                                // At least two replicates are needed before a spread can be
                                // measured.
                                if (runGroup.Count() >= 2)
                                {
                                    var avgErr = MathUtility.GetAverage(runGroup.Select(item => item.CorrectedPercentFittedDeuteration));
                                    var stdErr = MathUtility.GetStandardDeviation(runGroup.Select(item => item.CorrectedPercentFittedDeuteration));
                                    // The whole replicate group is rejected, not just the
                                    // deviating member. The threshold is compared with the
                                    // standard deviation in percent units, and a NaN average or
                                    // deviation also rejects the group.
                                    if (double.IsNaN(avgErr) || double.IsNaN(stdErr) ||
                                        stdErr > DIASettings.ReplicateSetOutlierRemovalErrorThreshold)
                                        foreach (var runRes in runGroup.Where(item => item.IsUsedInCalculation))
                                        {
                                            // Only members that are still in use are relabeled, so
                                            // an earlier rejection reason is kept.
                                            runRes.RejectionReason = "Replicate set outlier.";
                                            runRes.IsUsedInCalculation = false;
                                        }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }

                if (DIASettings.RunOutlierRemoval)
                {
                    try
                    {
                        foreach (var run in experiment.Runs.Where(run => run.ProteinState == state))
                        {
                            // Every result of the run is collected, including ones already
                            // rejected. GetInliersViaMSAC filters to used results on its own.
                            var runResults = (from rr in fragmentRunResults where rr.Run == run select rr).ToList();
                            var inlierResults = GetInliersViaMSAC(runResults,
                                DIASettings.RunOutlierRemovalErrorThreshold).ToList();
                            // The inlier list is empty only when the run has no results or none
                            // still in use. In that case every result gets the non-convergence
                            // reason.
                            if (inlierResults.Any())
                                foreach (var rejectedResult in runResults.Where(item => !inlierResults.Contains(item)))
                                {
                                    // Inliers contain only used results, so results that were
                                    // already rejected land here too and their reason is
                                    // overwritten with this one.
                                    rejectedResult.RejectionReason = "Run outlier.";
                                    rejectedResult.IsUsedInCalculation = false;
                                }
                            else
                            {
                                foreach (var runResult in runResults)
                                {
                                    runResult.RejectionReason = "Non-convergence for outlier removal.";
                                    runResult.IsUsedInCalculation = false;
                                }
                            }
                        }
                        
                    }
                    catch (Exception)
                    {
                        //ignore
                    }
                }

                // Runs after both rejection passes and regardless of settings, so the surrogate
                // calculation sees the final flags. parentRunRes is null when the run has no
                // peptide result.
                try
                {
                    foreach (var run in experiment.Runs.Where(run => run.ProteinState == state))
                    {
                        var parentRunRes = peptideRunResults.FirstOrDefault(rr => rr.Run == run);
                        var fragRunResults = fragmentRunResults.Where(rr => rr.Run == run).ToList();

                        ApplySurrogateDeuteriumCalculation(parentRunRes, fragRunResults);
                    }
                }
                catch (Exception)
                {
                    //ignore
                }

            }
        }

        private IList<RunResult> GetInliersViaMSAC(IList<RunResult> fragRunResults, double errorThreshold)
        {
            // Three points per random subsample are used to fit a candidate line.
            const int minSubSampleSize = 3;
            if (!fragRunResults.Any())
            {
                return fragRunResults;
            }
            // The percent threshold becomes a fraction to match y, so 5 becomes 0.05.
            var threshold = errorThreshold / 100.0;

            // Work with a stable snapshot so sample bookkeeping (x / y / w) cannot drift relative to the model inlier indices returned by MSAC.
            fragRunResults = fragRunResults.Where(fr => fr.IsUsedInCalculation).ToList();
            // build data sample set
            // using relative deuteration as the xy sample space
            var x = fragRunResults.Select(fr => (double)fr.NumExchangableHydrogensScrambling / fr.NumExchangableHydrogensScramblingForPrecursor).ToArray();
            const int rank = 3;
            // With three or fewer used fragments, the full used list comes back with nothing
            // removed.
            if (x.Length <= rank)
            {
                return fragRunResults;
            }

            // y is the corrected deuteration as a fraction. Together with x, each fragment is a
            // point of relative length against relative uptake.
            var y = fragRunResults.Select(fr => fr.CorrectedPercentFittedDeuteration / 100.0).ToArray();

            // calculate the weight of each data point.
            var weightMap = CalculateFragmentWeights(fragRunResults);
            // Weights are computed on the used-only snapshot. An ArgumentException for mixed
            // parents is raised before the try block, so it reaches the caller.
            var w = fragRunResults.Select(rr => weightMap[rr]).ToArray();

            try
            {
                // The subsample holds indices into the x, y and w arrays, which line up with the
                // snapshot list.
                Func<int[], SimpleLinearRegression> fitFunc =
                    subsample => FitByNonWeightedOLS(x, y, w, threshold, subsample);
                Func<SimpleLinearRegression, (int[] inliers, double loss)> msacLossFunc =
                    candidate => ModelLossForPoints(candidate, x, y, w, threshold);

                // Sampling is bounded by 100 subsample attempts and by between 100 and 1000
                // trials, with a target probability of 0.95.
                var msacLoss = new GeneralizedSAC<SimpleLinearRegression>
                {
                    Probability = 0.95,
                    MinimumSubSampleSize = minSubSampleSize,
                    MaxSubSamplingAttempts = 100,
                    MinimumTrials = 100,
                    MaxTrials = 1000,
                    FitModel = fitFunc,
                    ModelLoss = msacLossFunc,
                    TieBreakLoss = candidate => -msacLossFunc(candidate).inliers.Length,
                    IsSampleDegenerate = subsample =>
                    {
                        var fitted = fitFunc(subsample);
                        // A subsample whose fit fails, or gives a NaN slope or intercept, is
                        // treated as degenerate.
                        return fitted == null || double.IsNaN(fitted.Slope) || double.IsNaN(fitted.Intercept);
                    }
                };

                //fit
                var bestModel = msacLoss.Fit(fragRunResults.Count);
                // The loss function is run again on the winner just to get its inlier indices.
                // Fewer than three inliers returns the whole used list instead of a subset.
                var (bestInliers, _) = msacLoss.ModelLoss(bestModel);

                // too few inliers
                return bestInliers.Length < minSubSampleSize
                    ? fragRunResults
                    : fragRunResults.Where((fr, i) => bestInliers.Contains(i)).ToList();
            }
            catch (Exception)
            {
                // On any failure every used result is kept, so the run outlier pass then rejects
                // nothing new.
                return fragRunResults;
            }
            
        }

        /// <summary>
        /// Calculates a weight for each fragment run result; a larger weight gives the point more influence on the line fit.
        /// Fragments not used in the calculation get a weight of zero.
        /// </summary>
        private IDictionary<RunResult, double> CalculateFragmentWeights(
            IList<RunResult> fragRunResults)
        {
            var weightMap = new Dictionary<RunResult, double>(fragRunResults.Count);
            if (!fragRunResults.Any())
            {
                return weightMap;
            }

            // The weights assume one peptide in one run. A mixed list throws instead of producing
            // weights.
            var parentId = fragRunResults.First().ParentRunResultID;
            if (!fragRunResults.All(rr => rr.ParentRunResultID == parentId))
            {
                throw new ArgumentException(
                    "Fragment run results must share the same parent run result (peptide and run).",
                    nameof(fragRunResults));
            }

            foreach (var fragmentRunResult in fragRunResults)
            {
                // Every input item gets a key, so lookups by any member succeed, and unused
                // fragments keep zero.
                weightMap.Add(fragmentRunResult, 0);
            }

            if (!fragRunResults.Any(rr => rr.IsUsedInCalculation))
            {
                return weightMap;
            }

            // A disabled criterion contributes a factor of zero, which drops it from both the
            // numerator and the divisor below.
            var fitInfluence = DIASettings.WeighFragmentsByFit ? DIASettings.FitWeightFactor : 0.0;
            var intensityInfluence = DIASettings.WeighFragmentsByIntensity ? DIASettings.IntensityWeightFactor : 0.0;
            var lengthInfluence = DIASettings.WeighFragmentsByLength ? DIASettings.LengthWeightFactor : 0.0;

            // With every criterion disabled, each used fragment gets equal weight 1.
            if (fitInfluence + intensityInfluence + lengthInfluence == 0)
            {
                foreach (var fr in weightMap.Keys.Where(rr => rr.IsUsedInCalculation))
                {
                    weightMap[fr] = 1;
                }

                return weightMap;
            }

            // The strongest peak is taken from used fragments only, which is the scale for the
            // intensity term.
            var maxIntensity = fragRunResults
                .Where(rr => rr.IsUsedInCalculation)
                .Max(rr => rr.ObservedIsotopicProfile.HighestPeak.Intensity);

            foreach (var frr in fragRunResults.Where(rr => rr.IsUsedInCalculation))
            {
                // Normalized fragment length in [0, 1].
                var fragmentLength =
                    frr.NumExchangableHydrogensScrambling / (double)frr.NumExchangableHydrogensScramblingForPrecursor;

                // Log-relative intensity of this fragment vs the strongest fragment in this run.
                var relativeIntensity =
                    Math.Log(frr.ObservedIsotopicProfile.HighestPeak.Intensity) / Math.Log(maxIntensity);

                // Isotopic-profile agreement: higher p-value => better fit to binomial isotope distribution.
                var fitPValue = frr.FittedProfilePValue;

                // Weighted combination: larger weight => more influence on line fit.
                var weight =
                    ((intensityInfluence * relativeIntensity)
                     + (lengthInfluence * fragmentLength)
                     + (fitPValue * fitInfluence))
                    / (intensityInfluence + lengthInfluence + fitInfluence);

                // Example with intensity and length factors of 1 and fit off: a fragment with 4 of
                // 8 hydrogens has length 0.5. Intensity 1e3 against a maximum of 1e6 gives log
                // ratio 0.5. The weight is (0.5 + 0.5) / 2 = 0.5.
                weightMap[frr] = weight;
            }

            return weightMap;
        }



        /// <summary>
        /// Deuterated spectra are not measured directly. The value is borrowed from unlabeled runs
        /// of the same fragment ion.
        /// </summary>
        private void CalculateSpectralComplexityDeuterated(Result result, RunResult parentRunResult,
            RunResult fragmentRunResult)
        {
            if (!result.FragmentRunResultMap.ContainsKey(parentRunResult.Peptide.Id))
            {
                fragmentRunResult.SpectralComplexity = double.NaN;
                return;
            }

            // The match requires equal number, type, sequence, charge and an exact monoisotopic
            // mass, and only time-zero labelings qualify.
            var unlabeledFragRunResults = result.FragmentRunResultMap[parentRunResult.Peptide.Id]
                .Where(item => item.Run.Labeling.LabelingTime == 0
                               && item.FragmentIon.Number == fragmentRunResult.FragmentIon.Number
                               && item.FragmentIon.Type == fragmentRunResult.FragmentIon.Type
                               && item.FragmentIon.Sequence == fragmentRunResult.FragmentIon.Sequence
                               && item.FragmentIon.Charge == fragmentRunResult.FragmentIon.Charge
                               && item.FragmentIon.MonoIsotopicMass ==
                               fragmentRunResult.FragmentIon.MonoIsotopicMass).ToList();
            // The result is NaN when nothing matches, and a NaN among the matches also makes the
            // average NaN.
            fragmentRunResult.SpectralComplexity =
                unlabeledFragRunResults.Any() ? unlabeledFragRunResults.Average(item => item.SpectralComplexity) : double.NaN;
        }

        private void CalculateSpectralComplexityNonDeuterated(Result result, RunResult parentRunResult,
            RunResult fragmentRunResult)
        {
            // This calculation accepts only unlabeled runs and throws for any labeling time above
            // zero.
            if (parentRunResult.Run.Labeling.LabelingTime > 0)
            {
                throw new NotSupportedException("Data must be non-deuterated.");
            }

            var fragmentIonFeature = new FragmentIonFeatureWrapper(fragmentRunResult.FragmentIon,
                fragmentRunResult.ObservedIsotopicProfile);

            // Reads the parent's cached fragment spectrum and peaks, so those must be filled
            // before this call.
            fragmentRunResult.SpectralComplexity = CalculateComplexity(fragmentIonFeature,
                parentRunResult.CachedFragmentSpectrum, parentRunResult.CachedFragmentPeaks);
        }

        /// <summary>
        /// Calculates the spectral complexity of a fragment ion feature.
        /// </summary>
        /// <param name="feature">The feature.</param>
        /// <param name="spectrum">The fragment spectrum.</param>
        /// <param name="peaks">The peaks.</param>
        private double CalculateComplexity(FragmentIonFeatureWrapper feature, IMassSpectrum spectrum,
            IList<MSPeak> peaks)
        {
            var numExchangeableHydrogens = SpectralComplexityCalculator.GetNumExchangeableHydrogens(feature);
            var trimmedProfile = SpectralComplexityCalculator.GetTrimmedIsotopicProfile(feature);

            // The window spans the space deuterium could spread the profile over. For charge 2, 10
            // exchangeable hydrogens and 4 trimmed peaks, it runs from M - 10·Δ/2 to M + 14·Δ/2,
            // where Δ is MassDifferenceForH2.
            var startMz = feature.MonoIsotopicMass -
                          numExchangeableHydrogens * HXApp.Core.Constants.MassDifferenceForH2 / feature.Charge;
            var endMz = feature.MonoIsotopicMass +
                        (numExchangeableHydrogens + trimmedProfile.Count) * HXApp.Core.Constants.MassDifferenceForH2 /
                        feature.Charge;
            try
            {
                // Only peaks inside the window are used to choose a peak shape.
                var possibleShape = SpectralComplexityCalculator.GetBestPeakShape(peaks.Where(pk => pk.MZ >= startMz && pk.MZ <= endMz).ToList());
                if (possibleShape != null)
                {
                    // The sweeping function is also stored on the feature wrapper, not only used
                    // for the return value.
                    feature.DeuteriumExpansionSweepingFunction =
                        SpectralComplexityCalculator.CalculateSweepingFunction(feature, spectrum, possibleShape);
                    return
                        SpectralComplexityCalculator.CalculateComplexityFromSweepingFunction(
                            feature.DeuteriumExpansionSweepingFunction);
                }

                // With no usable peak shape the complexity is 0, while an exception gives NaN.
                return 0;
            }
            catch (Exception ex)
            {
                // Errors are logged through OutputText, and NaN marks the value as unavailable.
                OutputText(string.Format("ERROR: Cannot calculate spectral complexity for feature. Exception: {0}", ex));
                return double.NaN;
            }
        }

        private void ApplyDeuteriumCalculationsForFragment(RunResult fragRunResult)
        {
            // skip if observed profile missing or fewer than 2 peaks above zero
            if (fragRunResult.ObservedIsotopicProfile == null ||
                fragRunResult.ObservedIsotopicProfile.Count(peak => peak.Intensity > 0) < 2)
            {
                // When the profile has fewer than two peaks with intensity, every deuteration
                // field keeps whatever value it had before.
                return;
            }
            var frag = fragRunResult.FragmentIon;

            var deuteratedMasses = DeuteriumCalculationUtility.GetPredictedDeuteratedMasses(frag,
                fragRunResult.IsTerminalAmideExchangable, fragRunResult.Run.Labeling.LabelingPercent, 1);
            // The largest predicted deuterated mass becomes the upper bound for the fitted peaks
            // below.
            var maxDeutMass = deuteratedMasses.Max();

            // Observed minus theoretical average, scaled by charge. For charge 2 and averages 1.5
            // apart, the measured deuteration is 3.0.
            fragRunResult.MeasuredDeuteration = frag.Charge * (fragRunResult.ObservedIsotopicProfile.AverageMass -
                                              frag.TheoreticalIsotopicProfile.AverageMass);

            // bfp is the deuteration level recovered from the observed peaks. It then drives the
            // binomial expansion of the theoretical profile.
            var bfp = DeuteriumCalculationUtility.GetDeuterationFromDistribution(frag,
                fragRunResult.ObservedIsotopicProfile.Peaks.ToList(),
                fragRunResult.IsTerminalAmideExchangable, 0.0001);

            var deuteratedPeaks = DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForFragment(frag, bfp,
               frag.TheoreticalIsotopicProfile.Peaks.ToList()).Where(peak => peak.MZ <= maxDeutMass).ToList();
            // The fitted profile is built from the truncated peaks, so peaks past the predicted
            // maximum do not affect its average.
            fragRunResult.FittedDeuteratedIsotopicProfile = new IsotopicProfile(frag.MonoIsotopicMass, frag.Charge, deuteratedPeaks);
            fragRunResult.FittedDeuteration = frag.Charge * (fragRunResult.FittedDeuteratedIsotopicProfile.AverageMass -frag.TheoreticalIsotopicProfile.AverageMass);
            // Compares observed peaks with the fitted ones. CalculateFragmentWeights reads this
            // p-value for its fit term.
            fragRunResult.FittedProfilePValue = DeuteriumCalculationUtility.FitPValue(fragRunResult.ObservedIsotopicProfile.Peaks.ToList(),
                                fragRunResult.FittedDeuteratedIsotopicProfile.Peaks.ToList());
            // These record a single-population result: the first component holds all the
            // deuteration with ratio 1, and the second is zero.
            fragRunResult.Ex1FittedDeuteration1 = fragRunResult.FittedDeuteration;
            fragRunResult.Ex1FittedDeuteration2 = 0;
            fragRunResult.Ex1Ratio1 = 1;
            fragRunResult.Ex1Ratio2 = 0;
            // The note records how many exchangeable hydrogens the fragment has.
            fragRunResult.Note = string.Format("Exchangable Hs: {0}", fragRunResult.NumExchangableHydrogens);
        }
    }
}
