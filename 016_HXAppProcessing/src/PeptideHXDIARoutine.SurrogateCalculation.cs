/*
 * Part of a peptide routine that derives a deuteration value for a precursor from its fragment
 * ions, measured in a data-independent MS2 spectrum. The spectrum is pulled from the run for the
 * precursor's fragmentation window and retention-time span, then smoothed if a smoother is set.
 * Peaks are detected, and each fragment's observed isotopic profile is taken from a narrow m/z
 * window. Each fragment is screened by p-value, extrapolated deuteration, monoisotopic overlap and
 * intensity gaps, and every rejection writes a reason string onto the fragment. The fragments
 * still marked as used feed a weighted regression of deuteration against the fraction of
 * exchangeable hydrogens, read out at the full precursor.
 */
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using HXApp.Processing.Steps;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using MathNet.Numerics.Distributions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using Proteomics.Core;
using Proteomics.Processing.Steps;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        /// <summary>
        /// Resets the rescued fields first, so a precursor with no usable fragments keeps NaN slope
        /// and deuteration instead of values from an earlier pass.
        /// </summary>
        private void ApplySurrogateDeuteriumCalculation(RunResult parentRunResult, IList<RunResult> fragRunResults)
        {
            parentRunResult.RescuedFittedDeuterationSlope = double.NaN;
            parentRunResult.RescuedFittedDeuterationIntercept = 0;
            parentRunResult.RescuedFittedDeuteration = double.NaN;
            parentRunResult.Ex1RescuedFittedDeuteration1 = double.NaN;
            parentRunResult.Ex1RescuedFittedDeuteration2 = 0;

            // Counts fragments that passed validation, whether or not they entered the
            // calculation, against the configured minimum.
            parentRunResult.IsMS2Valid = fragRunResults.Count(f => f.IsUsedInCalculation || f.IsValidButNotUsedInCalculation) >= DIASettings.MinNumberOfFragments;
            // Identity also counts fragments rejected only for replicate-level, model or p-value
            // reasons (the message built in ValidateFragment starts with "The p-value"), so a
            // fixed three such fragments can confirm identity even when MS2 deuteration is not
            // valid.
            parentRunResult.IsIdentityValid = fragRunResults.Count(f => f.IsUsedInCalculation || f.IsValidButNotUsedInCalculation ||
                f.RejectionReason == "The shared fragment is missing in at least one other replicate." ||
                f.RejectionReason == "The shared fragment is invalid in at least one other replicate." ||
                f.RejectionReason == "No final model due to uncertainty." ||
                f.RejectionReason == "Run outlier." ||
                f.RejectionReason == "Replicate set outlier." ||
                f.RejectionReason.StartsWith("The p-value")) >= 3;
            // Only fragments flagged as used contribute to the regression; the validity counts
            // above are taken before this filter.
            fragRunResults = fragRunResults.Where(rr => rr.IsUsedInCalculation).ToList();
            if (fragRunResults.Count == 0)
                return;

            // The weight map must hold an entry for every remaining fragment, because the
            // measurement builder indexes it directly.
            var weightMap = CalculateFragmentWeights(fragRunResults);
            var deuterationMeasurements = GetWeightedDeuterationMeasurements(parentRunResult, fragRunResults, weightMap, rr => rr.FittedDeuteration);
            (parentRunResult.RescuedFittedDeuterationSlope, parentRunResult.RescuedFittedDeuterationIntercept, parentRunResult.RescuedFittedDeuterationRSquared) = SimpleLinearRegression(deuterationMeasurements, DIASettings.UseInterceptInRescuedRegression);
            // The regression's x is the fraction of the precursor's exchangeable hydrogens, so the
            // value at x = 1 (slope + intercept) is the extrapolated deuteration of the whole
            // precursor.
            parentRunResult.RescuedFittedDeuteration = parentRunResult.RescuedFittedDeuterationSlope + parentRunResult.RescuedFittedDeuterationIntercept;
            parentRunResult.Ex1RescuedFittedDeuteration1 = parentRunResult.RescuedFittedDeuteration;
            parentRunResult.Ex1RescuedFittedDeuteration2 = 0;

            // The corrected-percent slope and intercept are read from the parent as they stand;
            // this method does not set them.
            var scrambledModel = new Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression()
            {
                Slope = parentRunResult.CorrectedPercentRescuedFittedDeuterationSlope,
                Intercept = parentRunResult.CorrectedPercentRescuedFittedDeuterationIntercept
            };
            var scrambledMeasurements = GetWeightedDeuterationMeasurements(parentRunResult, fragRunResults, weightMap, rr => rr.CorrectedPercentFittedDeuteration);
            // Overwrites the R² returned by the regression above with the normalized value
            // computed on the corrected-percent measurements.
            parentRunResult.RescuedFittedDeuterationRSquared = GetNormalizedCoefficientOfDetermination(scrambledModel, scrambledMeasurements);
        }

        /// <summary>
        /// Builds (x, y, weight) points for the regression. x is the fragment's share of the
        /// precursor's exchangeable hydrogens, y comes from the selector, and the weight comes from
        /// the map.
        /// </summary>
        private List<XYZPoint> GetWeightedDeuterationMeasurements(RunResult parentRunResult, IList<RunResult> fragRunResults, IDictionary<RunResult, double> weightMap, Func<RunResult, double> measurementSelector)
        {
            var points = new List<XYZPoint>
            {
                new XYZPoint(0, 0, 1) // Slope must be fixed to the origin (y = mx + b)
            };
            foreach (var fragRunResult in fragRunResults)
            {
                // The cast avoids integer division; for example, 6 of 12 hydrogens gives x = 0.5.
                var x = (double)fragRunResult.NumExchangableHydrogensScrambling / fragRunResult.NumExchangableHydrogensScramblingForPrecursor;
                var weight = weightMap[fragRunResult];
                points.Add(new XYZPoint(x, measurementSelector(fragRunResult), weight));
            }

            // When enabled, the precursor itself enters at x = 1 with unit weight and anchors the
            // far end of the line.
            if (parentRunResult.UsePrecursorInRescuedDeuteration)
            {
                points.Add(new XYZPoint(1, measurementSelector(parentRunResult), 1));
            }

            return points;
        }

        /// <summary>
        /// Rejects a fragment when a strong raw peak sits one isotope spacing below its
        /// monoisotopic m/z, which would mean another species' isotopes spill into the monoisotopic
        /// peak.
        /// </summary>
        private bool ValidateFragmentProfileMonoisotopic(RunResult fragRunResult, IList<MSPeak> peaks)
        {
            // A profile needs at least two positive peaks to be judged; otherwise the fragment is
            // rejected as unmatched.
            if (fragRunResult.ObservedIsotopicProfile == null ||
                fragRunResult.ObservedIsotopicProfile.Count(peak => peak.Intensity > 0) < 2)
            {
                fragRunResult.RejectionReason = "No matching profile found.";
                return false;
            }

            double mzTolerance = 1.5 * FragmentAccurateMassSelector.GetMZToleranceForMass(fragRunResult.FragmentIon.MonoIsotopicMass);
            // Only raw peaks above this fraction of the observed profile's tallest peak count as
            // overlaps.
            double intensityCutoff = DIASettings.ValidateMonoisotopicIntensityCutoffRatio * fragRunResult.ObservedIsotopicProfile.HighestPeak.Intensity;
            foreach (var overlapPeak in peaks.Where(peak => peak.MZ < fragRunResult.FragmentIon.MonoIsotopicMass && peak.Intensity > intensityCutoff))
            {
                // Spacings of the C13 mass difference divided by 1 through 4 match isotope steps
                // at charges 1 to 4.
                for (int i = 1; i <= 4; ++i)
                {
                    var otherPeakMZ = fragRunResult.FragmentIon.MonoIsotopicMass - HXApp.Core.Constants.MassDifferenceForC13 / i;
                    if (Math.Abs(overlapPeak.MZ - otherPeakMZ) <= mzTolerance)
                    {
                        fragRunResult.RejectionReason = "Incoming overlap on monoisotopic peak.";
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects a fragment when the raw spectrum lacks intensity where the fitted deuterated
        /// profile predicts a peak. It runs two passes: one against the raw peaks and one between
        /// the paired observed and fitted profiles.
        /// </summary>
        private bool ValidateFramentProfileIntensityGaps(RunResult fragRunResult, IList<MSPeak> peaks)
        {
            if (fragRunResult.ObservedIsotopicProfile == null ||
                fragRunResult.ObservedIsotopicProfile.Count(peak => peak.Intensity > 0) < 2)
            {
                fragRunResult.RejectionReason = "No matching profile found.";
                return false;
            }

            var inclusionIntensityRatio = DIASettings.IntensityGapPeakInclusionThreshold / 100;
            // Settings are in percent; for example, a missing threshold of 30 gives a cutoff of
            // 0.7, so a peak may lose at most 30% of its expected height.
            var missingNormalizedIntensityCutoff = 1 - DIASettings.IntensityGapMissingThreshold / 100;
            var missingIntensityRejectionReason = $"A peak in the profile is missing too much intensity (>{(DIASettings.IntensityGapMissingThreshold / 100):P}).";

            // Compute results
            var pairedPeaks = DeuteriumCalculationUtility.PairPeaks(fragRunResult.ObservedIsotopicProfile, fragRunResult.FittedDeuteratedIsotopicProfile);
            var expAllMax = fragRunResult.FittedDeuteratedIsotopicProfile.HighestPeak.Intensity;
            var allMax = fragRunResult.ObservedIsotopicProfile.HighestPeak.Intensity;
            // Fitted peaks below the inclusion share of the tallest fitted peak are ignored, so
            // weak tails cannot cause a rejection.
            foreach (var expPeak in fragRunResult.FittedDeuteratedIsotopicProfile.Where(expPeak => expPeak.Intensity > expAllMax * inclusionIntensityRatio))
            {
                var mzTolerance = FragmentAccurateMassSelector.GetMZToleranceForMassOneSide(expPeak.MZ) * 2;

                // Test the exp profile if each peak is sampled
                var missingPeak = peaks.Where(peak => Math.Abs(peak.MZ - expPeak.MZ) <= mzTolerance && peak.Intensity > inclusionIntensityRatio * expAllMax).OrderByDescending(mspeak => mspeak.Intensity).FirstOrDefault();

                // The best matching raw peak is compared with the expected peak's own height,
                // scaled to the observed profile's maximum.
                if (missingPeak == null || missingPeak.Intensity < missingNormalizedIntensityCutoff * (expPeak.Intensity / expAllMax) * allMax)
                {
                    fragRunResult.RejectionReason = missingIntensityRejectionReason;
                    return false;
                }
            }

            // Both sides of the pairing are rescaled to sum to 100 so that observed and fitted
            // heights can be compared directly, index by index.
            var normalizedObservedPairedIntensities = DeuteriumCalculationUtility.NormalizeSum(pairedPeaks.Select(pair => pair.Item1).ToList(), 100).Select(peak => peak.Intensity).ToList();
            var normalizedFittedPairedIntensities = DeuteriumCalculationUtility.NormalizeSum(pairedPeaks.Select(pair => pair.Item2).ToList(), 100).Select(peak => peak.Intensity).ToList();
            var maxObservedPairedIntensities = normalizedObservedPairedIntensities.Max();
            var maxFittedPairedIntesnities = normalizedFittedPairedIntensities.Max();
            for (int i = 0; i < pairedPeaks.Count; ++i)
            {
                var missingObservedPeakIntensity = normalizedObservedPairedIntensities[i];
                var fittedPeakIntensity = normalizedFittedPairedIntensities[i];
                // Example: a fitted paired peak at 40 with a 0.7 cutoff fails if the observed
                // paired peak is below 28.
                if (fittedPeakIntensity >= inclusionIntensityRatio * maxFittedPairedIntesnities && missingObservedPeakIntensity < missingNormalizedIntensityCutoff * fittedPeakIntensity)
                {
                    fragRunResult.RejectionReason = missingIntensityRejectionReason;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the checks in order and stops at the first failure, leaving that check's reason
        /// on the fragment; the two profile checks run only when their settings are on.
        /// </summary>
        private bool ValidateFragment(RunResult fragRunResult, IList<MSPeak> peaks)
        {
            if (fragRunResult.FittedProfilePValue < DIASettings.FragmentPValueCutoff)
            {
                fragRunResult.RejectionReason = $"The p-value {fragRunResult.FittedProfilePValue:F2} is below the cutoff {DIASettings.FragmentPValueCutoff:F2}.";
                return false;
            }

            var parent = (RunResult)fragRunResult.Precursor;
            // Fragment and precursor hydrogen counts give the fragment's share; dividing the
            // corrected percentage by it extrapolates to the whole peptide. For example, 5 of 10
            // hydrogens at 60% extrapolates to 120% and is rejected.
            var scaleFactor = (double)fragRunResult.NumExchangableHydrogensScrambling / parent.NumExchangableHydrogensScrambling;
            if (1 / scaleFactor * fragRunResult.CorrectedPercentFittedDeuteration > 100)
            {
                fragRunResult.RejectionReason = "The extrapolated deuteration for the fragment is higher than the maximum possible for the peptide.";
                return false;
            }

            // Validate monoisotopic
            if (DIASettings.ValidateMonoisotopic && !ValidateFragmentProfileMonoisotopic(fragRunResult, peaks))
                return false;

            if (DIASettings.ValidateIntensityGaps && !ValidateFramentProfileIntensityGaps(fragRunResult, peaks))
                return false;

            return true;
        }

        /// <summary>
        /// Aggregates MS2 scans over the precursor's merged fragmentation window and retention-time
        /// span, opening the run's data provider first if needed.
        /// </summary>
        private IMassSpectrum GetMS2Spectrum(Run run, RunResult parentRunResult)
        {
            if (!run.DataProviderIsOpen)
                OpenDataProvider(run);

            var peptide = parentRunResult.Peptide;
            // A zero retention-time variance on the shared peptide is replaced in place with 0.2,
            // so the change persists beyond this call.
            if (peptide.RetentionTimeVariance == 0)
            {
                peptide.RetentionTimeVariance = 0.2;
            }

            var range = parentRunResult.MergedFragmentationBin;
            // The isolation window becomes centre plus half-width; for example, a 500–525 bin
            // gives 512.5 ± 12.5.
            var settings = new DataExtractionSettings
            {
                MSLevel = "2",
                PrecursorMass = (range.Minimum + range.Maximum) / 2.0,
                PrecursorMassTolerance = range.Length / 2,
                RTRanges = new List<Range> { new Range(parentRunResult.StartRt, parentRunResult.StopRt) },
                IonMobility = peptide.IonMobility,
                IonMobilityTolerance = peptide.IonMobilityTolerance
            };

            var ms2Spectrum = run.GetAggregatedSpectrum(settings);
            // When no smoother is configured, or it returns nothing, the raw aggregated spectrum
            // is returned unchanged.
            var newSpectrumData = Ms2Smoother?.Execute(ms2Spectrum);
            if (newSpectrumData != null)
            {
                ms2Spectrum = new MassSpectrum(newSpectrumData.XValues, newSpectrumData.YValues, ms2Spectrum);
            }

            return ms2Spectrum;
        }

        /// <summary>
        /// Finds the fragmentation bins holding the peptide's significant isotopes. It uses the
        /// fitted deuterated profile when the run is labelled and a fit exists, and the theoretical
        /// profile otherwise.
        /// </summary>
        private List<Range> GetFragmentationBins(Run run, RunResult peptideRunResult)
        {
            var significantIsotopes = (run.Labeling.LabelingPercent > 0 && peptideRunResult.FittedDeuteratedIsotopicProfile != null) ?
                peptideRunResult.FittedDeuteratedIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(DIASettings.IntensityCutoffForEdgePeptides) :
                peptideRunResult.Peptide.TheoreticalIsotopicProfile.GetIsotopesAbovePercentIntensityCutoff(DIASettings.IntensityCutoffForEdgePeptides);

            var fragmentationBins = run.FragmentationBins
                .Where(bin => significantIsotopes.Any(p => bin.ContainsValue(p.MZ))).Distinct()
                .ToList();
            // No bin covers any significant isotope, so the result is empty.
            if (!fragmentationBins.Any())
            {
                return new List<Range>();
            }

            if (fragmentationBins.Count == 1)
            {
                return fragmentationBins;
            }

            // With merging enabled, every spanning bin is returned for the caller to combine.
            if (DIASettings.MergeSpanningBinsForEdgePeptides)
            {
                return fragmentationBins;
            }

            var binMap = new Dictionary<Range, (double, double)>();
            foreach (var bin in fragmentationBins)
            {
                var isotopes = significantIsotopes.Where(p => bin.ContainsValue(p.MZ)).ToList();
                var intensity = isotopes.Sum(p => p.Intensity);
                // Edge distance is the smaller gap between the bin's limits and the first and last
                // isotopes in it; for example, isotopes at 502 and 510 in a 500–525 bin give
                // min(2, 15) = 2. Each bin here holds at least one isotope, so First and Last have
                // an element.
                var edgeDistance = Math.Min(isotopes.First().MZ - bin.Minimum, bin.Maximum - isotopes.Last().MZ);
                binMap.Add(bin, (intensity, edgeDistance));
            }

            // Otherwise one bin is kept: the one with the most isotope intensity, with ties going
            // to the bin whose isotopes sit farther from its edges.
            return fragmentationBins
                .OrderByDescending(bin => binMap[bin].Item1)
                .ThenByDescending(bin => binMap[bin].Item2)
                .Take(1)
                .ToList();
        }

        private Range GetFragmentationBinMonoisotopic(Run run, Peptide peptide)
        {
            // Returns the first bin containing the monoisotopic mass, or the default value when
            // none does.
            return run.FragmentationBins.FirstOrDefault(bin => bin.ContainsValue(peptide.MonoIsotopicMass));
        }

        private IList<MSPeak> GetMS2Peaks(IMassSpectrum ms2Spectrum)
        {
            return Ms2PeakDetector.Execute(ms2Spectrum);
        }
        
        private IsotopicProfile GetObservedProfileForFragment(RunResult fragRunResult, IList<MSPeak> ms2Peaks)
        {
            // The profile finder only sees peaks from the window around the fragment's
            // monoisotopic mass.
            return DeuteratedProfileFinder.Execute(fragRunResult, GetPeaksInRange(fragRunResult, ms2Peaks), FragmentAccurateMassSelector, 1);
        }

        private IList<MSPeak> GetPeaksInRange(RunResult runResult, IList<MSPeak> peaks)
        {
            // The window runs from 3 below to 10 above the monoisotopic mass. Intensity-free peaks
            // serve only as bounds for the comparer-based range lookup.
            var mass = runResult.IsFragmentRunResult ? runResult.FragmentIon.MonoIsotopicMass : runResult.Peptide.MonoIsotopicMass;
            var startMZ = new MSPeak(mass - 3, 0, 0d, 0d, 0d);
            var stopMZ = new MSPeak(mass + 10, 0, 0d, 0d, 0d);

            return peaks.GetRange(startMZ, stopMZ, _peakMZComparer).ToList();
        }

        private RunResult GetParentRunResult(Result result, Run run, Peptide peptide)
        {
            // Matches the peptide's run results by run file name and returns null when none
            // belongs to this run.
            return result.PeptideRunResultMap[peptide.Id].FirstOrDefault(item => item.Run.FileName == run.FileName);
        }

        /// <summary>
        /// Fits a weighted least-squares line, using each point's Z as its weight. Without an
        /// intercept the line passes through zero and the intercept stays 0.
        /// </summary>
        private (double slope, double intercept, double rSquared) SimpleLinearRegression(List<XYZPoint> points, bool useIntercept)
        {
            // With no points, the returned slope is NaN, the intercept 0 and R² 0.
            if (points.Count == 0)
            {
                return (double.NaN, 0, 0);
            }

            var x = points.Select(item => item.X).ToArray();
            var y = points.Select(item => item.Y).ToArray();
            var w = points.Select(item => item.Z).ToArray();

            var model = new Accord.Statistics.Models.Regression.Linear.OrdinaryLeastSquares()
            {
                UseIntercept = useIntercept
            }.Learn(x, y, w);

            // Accord's third argument asks for the adjusted R², and the weights are not passed to
            // it, so this value is unweighted.
            var rSquared = model.CoefficientOfDetermination(x, y, true);

            return (model.Slope, model.Intercept, rSquared);
        }

        /// <summary>
        /// Re-expresses scatter against a reference line of slope 100. Each point's residual from
        /// the corrected model is added to that line at the same x, and R² is computed there. Fit
        /// quality is thus judged against a full 0–100% rise rather than the fitted slope, so a
        /// shallow slope is not penalized.
        /// </summary>
        private double GetNormalizedCoefficientOfDetermination(Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression correctedModel, List<XYZPoint> correctedPoints)
        {
            var count = correctedPoints.Count;
            // No points give NaN rather than a score.
            if (count == 0)
            {
                return double.NaN;
            }

            var residuals = new double[count];
            for (int i = 0; i < count; ++i)
            {
                residuals[i] = correctedPoints[i].Y - correctedModel.Transform(correctedPoints[i].X);
            }

            var normalizedModel = new Accord.Statistics.Models.Regression.Linear.SimpleLinearRegression()
            {
                Slope = 100,
                Intercept = correctedModel.Intercept
            };

            var normalizedPoints = new double[count];
            for (int i = 0; i < count; ++i)
            {
                normalizedPoints[i] = normalizedModel.Transform(correctedPoints[i].X) + residuals[i];
            }

            var rSquared = normalizedModel.CoefficientOfDetermination(correctedPoints.Select(p => p.X).ToArray(), normalizedPoints, true);
            return rSquared;
        }

        /// <summary>
        /// Fragments are regenerated unconditionally when the setting asks for all of them.
        /// </summary>
        private bool ShouldGenerateFragments(Experiment experiment)
        {
            // If the user wants generate all fragments then we will regenerate fragments regardless if there is already fragments in the collection
            if (DIASettings.GenerateAllFragments == false)
            {
                // Otherwise generation happens only if no peptide has fragments yet; an empty
                // peptide collection also yields true.
                return experiment.Peptides.PeptideCollection.All(pep => pep.FragmentIonList.Count == 0);
            }

            return true;
        }
    }
}
