/*
 * Estimates how crowded a target feature's spectral neighbourhood is once deuterium uptake is
 * modelled. The deuteration level comes from the labeling time and percent through first-order
 * kinetics. Binomial expansion then spreads the target's trimmed isotopic profile, theoretical or
 * averagine, over its exchangeable hydrogens. One path sums predicted profile spectra of nearby
 * features with the target's and reports how far their overlap moves the centroid mass. Another
 * slides the target profile across ±N deuterium steps against an observed spectrum to build a
 * sweeping function, which CalculateComplexityFromSweepingFunction reduces to one number using
 * SummationRange, CalculationType and IncludeDefaultPosition.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using DeconTools.Backend;
using HXApp.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using MSGFPlus.Processing;
using Percolator.Processing;
using Proteomics.Core;
using Proteomics.Core.Domain;
using ObriRia.Core.Utility;
using HXLabeling = HXApp.Core.Domain.Labeling;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// MEF export with the NonShared policy, so each import gets a fresh instance with its own
    /// parameter values.
    /// </summary>
    [Export(typeof(HXSpectralComplexityCalculator))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HXSpectralComplexityCalculator : ProcessingStepBase
    {
        /// <summary>
        /// Per-deuterium mass step; divided by the charge it gives the m/z spacing used to shift
        /// profiles, e.g. 0.50314 Th per step at charge 2.
        /// </summary>
        public const double MassOfDeuterium = 1.0062775;

        private readonly Microsoft.Practices.Prism.PubSubEvents.IEventAggregator _eventAggregator;

        /// <summary>
        /// Left at the enum's default value until set.
        /// </summary>
        private ComplexityCalculationType _calculationType;
        /// <summary>
        /// Percent of the maximum peak intensity below which profile tails are trimmed;
        /// GetTrimmedIsotopicProfile also passes it to the averagine predictor as a fraction
        /// (divided by 100).
        /// </summary>
        private double _expansionPercentIntensityCutoff = 0.1;
        private bool _includeDefaultPosition = true;
        /// <summary>
        /// Half-width, in deuterium steps, of the offset window that
        /// CalculateComplexityFromSweepingFunction sums over.
        /// </summary>
        private int _summationRange = 10;
        private double _nearbyFeaturesPercentIntensityCutoff = 1;
        /// <summary>
        /// Together with the upper offset this defaults to a ±10 window, and a percent intensity
        /// cutoff of 1.
        /// </summary>
        private double _nearbyFeaturesLowerMassOffset = -10;
        private double _nearbyFeaturesUpperMassOffset = 10;

        [ImportingConstructor]
        public HXSpectralComplexityCalculator(Microsoft.Practices.Prism.PubSubEvents.IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            Name = "Spectral Complexity Calculator";
        }

        [Category("Deuterium Expansion")]
        [DisplayName("Tail % Intensity Cutoff")]
        [Browsable(true), AdvancedProcessingParameter]
        public double ExpansionPercentIntensityCutoff
        {
            get { return _expansionPercentIntensityCutoff; }
            set
            {
                _expansionPercentIntensityCutoff = value;
                NotifyPropertyChanged(() => ExpansionPercentIntensityCutoff);
            }
        }
        
        // should not be exposed. kept in here for analysis purposes only.
        [Category("Complexity Calculation")]
        [DisplayName("TEMP: Include Position 0")]
        [Browsable(false)]
        public bool IncludeDefaultPosition
        {
            get { return _includeDefaultPosition; }
            set
            {
                _includeDefaultPosition = value;
                NotifyPropertyChanged(() => IncludeDefaultPosition);
            }
        }

        // should not be exposed. kept in here for analysis purposes only.
        [Category("Complexity Calculation")]
        [DisplayName("TEMP: Type")]
        [Browsable(false)]
        public ComplexityCalculationType CalculationType
        {
            get { return _calculationType; }
            set
            {
                _calculationType = value;
                NotifyPropertyChanged(() => CalculationType);
            }
        }

        [Category("Complexity Calculation")]
        [DisplayName("Summation Range")]
        [Browsable(true), AdvancedProcessingParameter]
        public int SummationRange
        {
            get { return _summationRange; }
            set
            {
                // Math.Abs makes an entry such as -5 act as 5, so the key test from
                // -SummationRange to SummationRange never describes an empty range; int.MinValue
                // makes Math.Abs throw OverflowException.
                _summationRange = Math.Abs(value);
                NotifyPropertyChanged(() => SummationRange);
            }
        }

        [Category("Nearby Feature Detection")]
        [DisplayName("% Intensity Cutoff")]
        [Browsable(false)]
        public double NearbyFeaturesPercentIntensityCutoff
        {
            get { return _nearbyFeaturesPercentIntensityCutoff; }
            set
            {
                _nearbyFeaturesPercentIntensityCutoff = value;
                NotifyPropertyChanged(() => NearbyFeaturesPercentIntensityCutoff);
            }
        }

        [Category("Nearby Feature Detection")]
        [DisplayName("Lower Range Offset (Th)")]
        [Browsable(false)]
        public double NearbyFeaturesLowerMassOffset
        {
            get { return _nearbyFeaturesLowerMassOffset; }
            set
            {
                _nearbyFeaturesLowerMassOffset = value;
                NotifyPropertyChanged(() => NearbyFeaturesLowerMassOffset);
            }
        }

        [Category("Nearby Feature Detection")]
        [DisplayName("Upper Range Offset (Th)")]
        [Browsable(false)]
        public double NearbyFeaturesUpperMassOffset
        {
            get { return _nearbyFeaturesUpperMassOffset; }
            set
            {
                _nearbyFeaturesUpperMassOffset = value;
                NotifyPropertyChanged(() => NearbyFeaturesUpperMassOffset);
            }
        }

        #region Processing Step Overrides

        /// <summary>
        /// Writes this step's parameters, including SummationRange, to the parameter list.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Base parameters come first, then each property under a key equal to its own name.
            var step = base.BuildSerializableParameterList();

            step.AddParameter("ExpansionPercentIntensityCutoff", ExpansionPercentIntensityCutoff);
            step.AddParameter("IncludeDefaultPosition", IncludeDefaultPosition);
            step.AddParameter("CalculationType", CalculationType);
            step.AddParameter("SummationRange", SummationRange);
            step.AddParameter("NearbyFeaturesPercentIntensityCutoff", NearbyFeaturesPercentIntensityCutoff);
            step.AddParameter("NearbyFeaturesLowerMassOffset", NearbyFeaturesLowerMassOffset);
            step.AddParameter("NearbyFeaturesUpperMassOffset", NearbyFeaturesUpperMassOffset);

            return step;
        }

        #endregion

        #region Algorithmic Transformations and Complexity Calculations

        /// <summary>
        /// Returns the relative shift in deuterated centroid mass caused by neighbouring features:
        /// (observed shift - target-only shift) / target-only shift. Returns 0 when there are no
        /// neighbours or no deuterium.
        /// </summary>
        public double CalculateDeuterationOverlapErrorForTimePoint(IFeature targetFeature, HXLabeling labeling, IList<IFeature> nearbyFeatures, AccurateMassSelector massSelector, bool saveData = false)
        {
            // An empty neighbour list returns 0 before any profile work; a null list makes Any
            // throw ArgumentNullException.
            if (!nearbyFeatures.Any())
                return 0;

            // A NaN summed intensity means no observed total exists, so profiles keep their
            // predicted relative heights instead of being scaled to observed sums.
            var useABSum = !Double.IsNaN(targetFeature.SummedObservedProfileIntensity);

            var exchangeableHydrogens = GetNumExchangeableHydrogens(targetFeature);

            var targetTrimmed = GetTrimmedIsotopicProfile(targetFeature);
            if (useABSum)
                targetTrimmed = NormalizeSummedIntensities(targetTrimmed, targetFeature.SummedObservedProfileIntensity);

            // calculate expanded distribution
            var absDeuteriumRatio = GetAbsoluteDeuterationRatioFromModelKinetics(labeling);

            // Spreads the target over exchangeableHydrogens sites at absDeuteriumRatio; the tail
            // of the result is then trimmed at the expansion cutoff.
            var expandedTargetPeaks = DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansion
                (exchangeableHydrogens, targetFeature.Charge, targetFeature.MonoIsotopicMass, absDeuteriumRatio, targetTrimmed);

            var expandedTarget = new IsotopicProfile(targetTrimmed.MonoIsotopicMZ, targetTrimmed.Charge, expandedTargetPeaks);
            expandedTarget.TrimEndToPercentIntensityCutoff(_expansionPercentIntensityCutoff);

            // calculate distribution from nearby features
            var nearbyPeaks = nearbyFeatures.SelectMany(item => item.IsotopicProfile.Peaks).ToList();
            // The width of the most intense nearby peak sets both the peak shape and the sampling
            // step (width/5), so all synthetic spectra share one grid spacing. If the neighbours
            // carry no peaks, this is null and the next line throws NullReferenceException.
            var referencePeak = GetBestPeakShape(nearbyPeaks);
            var deltaMass = referencePeak.Width / 5;

            // method to determine if any peaks from the expanded target lies within the initial nominal distribution or not
            var targetMzRangeStart = expandedTarget.MonoIsotopicMZ - referencePeak.Width;
            // The window runs from one peak width below the mono m/z to one width past the last
            // expanded peak. Example: mono 500.00, last peak 503.50 and width 0.02 give 499.98 to
            // 503.52.
            var targetMzRangeStop = expandedTarget.Last().MZ + referencePeak.Width;

            // The target alone is rendered as profile data padded 0.1 Th on each side; this
            // spectrum is later integrated as the target-only reference.
            var predictedRef = DataHelper.PredictProfileData(expandedTarget, expandedTarget.First().MZ - 0.1,
                expandedTarget.Last().MZ + 0.1, deltaMass, referencePeak.Width, true);
            var expandedObserved = new MassSpectrum(predictedRef.XValues, predictedRef.YValues);

            // The collection starts with the target, so the aggregate is the target plus whichever
            // neighbours are added below.
            var expandedObservedCollection = new List<IMassSpectrum> { expandedObserved };

            // add predicted other feature expansions as needed based on location
            foreach (var features in nearbyFeatures)
            {
                // Neighbours use the averagine count cast to int, which truncates it, as their
                // site count, and they expand from their own theoretical profiles.
                var nearbyPeaksPredicted = DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansion
                    ((int)AveragineIsotopicDistributionPredictor.GetNumberOfAveragines(features.MonoIsotopicMass, features.Charge), features.Charge, features.MonoIsotopicMass, absDeuteriumRatio, features.TheoreticalIsotopicProfile);
                var nearbyExpanded = new IsotopicProfile(features.MonoIsotopicMass, features.Charge, nearbyPeaksPredicted);
                nearbyExpanded.TrimEndToPercentIntensityCutoff(_expansionPercentIntensityCutoff);

                if (useABSum)
                    nearbyExpanded = NormalizeSummedIntensities(nearbyExpanded, features.SummedObservedProfileIntensity);

                var addToSpectrum = false;
                // With saveData every neighbour is added, so the stored spectra show all of them.
                // Otherwise only neighbours with an expanded peak inside the target window
                // contribute.
                if (saveData)
                    addToSpectrum = true;
                else if (nearbyExpanded.Any(item => item.MZ >= targetMzRangeStart && item.MZ <= targetMzRangeStop))
                    addToSpectrum = true;

                if (addToSpectrum)
                {
                    var predictedNearby = DataHelper.PredictProfileData(nearbyExpanded, nearbyExpanded.First().MZ - 0.1,
                        nearbyExpanded.Last().MZ + 0.1, deltaMass, referencePeak.Width, true);
                    var nearbySpectrum = new MassSpectrum(predictedNearby.XValues, predictedNearby.YValues) { IsCentroid = false };
                    expandedObservedCollection.Add(nearbySpectrum);
                }
            }

            // One integration window per expanded target peak, ±referencePeak.Width around its
            // m/z.
            var ranges = new List<Range>();
            foreach (var msPeak in expandedTarget)
            {
                ranges.Add(new Range(msPeak.MZ - referencePeak.Width, msPeak.MZ + referencePeak.Width));
            }

            // Sums the target and the selected neighbour spectra into one spectrum.
            var finalSpectrum = SpectrumHelper.CreateAggregatedSpectrum(expandedObservedCollection, DataAggregationType.Sum);
            if (saveData)
            {
                // Results are keyed by labeling name, so a later call for the same labeling
                // overwrites these entries.
                targetFeature.ExpandedTargetPeakRanges[labeling.Name] = ranges;
                targetFeature.ExpandedFullSpectra[labeling.Name] = finalSpectrum;
                targetFeature.ExpandedTargetSpectra[labeling.Name] = expandedObserved;
            }

            // Both profiles integrate the same windows: theoPeaks from the target-only spectrum,
            // observedProfile from the summed one. Each window's midpoint stands in for the peak
            // m/z.
            var theoPeaks = new IsotopicProfile(targetFeature.MonoIsotopicMass, targetFeature.Charge);
            var observedProfile = new IsotopicProfile(targetFeature.MonoIsotopicMass, targetFeature.Charge);
            for (var i = 0; i < ranges.Count; i++)
            {
                var range = ranges[i];
                var theoIntensity = expandedObserved.GetArea(range);
                var observedIntensity = finalSpectrum.GetArea(range);
                var targetMz = (range.Minimum + range.Maximum) / 2;

                var theoPeak = new MSPeak(targetMz, theoIntensity, 0, 0, 0);
                var observedPeak = new MSPeak(targetMz, observedIntensity, 0, 0, 0);
                theoPeaks[i] = theoPeak;
                observedProfile[i] = observedPeak;
            }

            // Charge times the shift in average m/z from the undeuterated theoretical profile
            // turns an m/z shift into a mass shift. Example: charge 2, summed average 501.30,
            // theoretical 500.80 and target-only 501.20 give 1.0 and 0.8, so the returned error is
            // (1.0 - 0.8) / 0.8 = 0.25.
            var totalTheoMass = targetFeature.Charge*(observedProfile.AverageMass - targetFeature.TheoreticalIsotopicProfile.AverageMass);
            var newMass = targetFeature.Charge * (theoPeaks.AverageMass - targetFeature.TheoreticalIsotopicProfile.AverageMass);
            // Without deuterium (zero labeling time or percent) the target does not shift, so
            // newMass is only sampling noise and there is no deuteration for neighbours to skew.
            var error2 = absDeuteriumRatio > 0 ? (totalTheoMass - newMass)/newMass : 0;

            return error2;
        }

        /// <summary>
        /// Slides the target profile over every offset from -H to +H deuterium steps, where H is
        /// the exchangeable hydrogen count. For each offset it compares summed window areas and
        /// centroids of the shifted prediction with the observed spectrum, and returns both maps
        /// keyed by offset.
        /// </summary>
        public DeuteriumExpansionSweepingFunction CalculateSweepingFunction(IFeature targetFeature, IMassSpectrum observedSpectrum, Peak defaultPeak)
        {
            var exchangeableHydrogens = GetNumExchangeableHydrogens(targetFeature);
            
            var targetTrimmed = GetTrimmedIsotopicProfile(targetFeature);
            // Scales the profile to the observed summed intensity when one is known, else to
            // defaultPeak.Height, so predicted areas sit on the observed spectrum's scale.
            if (!Double.IsNaN(targetFeature.SummedObservedProfileIntensity))
                targetTrimmed = NormalizeSummedIntensities(targetTrimmed, targetFeature.SummedObservedProfileIntensity);
            else
                targetTrimmed = NormalizeSummedIntensities(targetTrimmed, defaultPeak.Height);

            // defaultPeak supplies the width that sets both the ±width integration windows and the
            // width/5 sampling step.
            var width = defaultPeak.Width;
            var deltaMass = width / 5;

            var predictedRef = DataHelper.PredictProfileData(targetTrimmed, targetTrimmed.FirstPeak.MZ - width, targetTrimmed.LastPeak.MZ + width, deltaMass, width, true);

            // These are the unshifted target windows, used below to decide whether a shifted
            // window lands on the target's own position.
            var intensityRanges = new List<Range>();
            foreach (var msPeak in targetTrimmed)
                intensityRanges.Add(new Range(msPeak.MZ - width, msPeak.MZ + width));

            // Measure peak areas per offset
            var absoluteAreaDifferences = new Dictionary<int, double>();
            var centroidMZDifferences = new Dictionary<int, double>();
            // Offset i moves every peak by i * MassOfDeuterium / charge. Example: H = 12 gives 25
            // offsets, -12 through 12.
            for (var i = -exchangeableHydrogens; i <= exchangeableHydrogens; i++)
            {
                var current = new IsotopicProfile(targetTrimmed.MonoIsotopicMZ + i*(MassOfDeuterium/targetFeature.Charge),
                    targetFeature.Charge);
                for (var j = 0; j < targetTrimmed.Count; j++)
                {
                    var targetPeak = targetTrimmed[j];
                    current[j] = new MSPeak(targetPeak.MZ + i * (MassOfDeuterium / targetFeature.Charge), targetPeak.Intensity, 0, 0, 0);
                }

                // predict isotopic profile for the comparison spectrum
                var shiftedPredictedObserved = new List<XYPoint>();
                // The already rendered profile is shifted rather than re-rendered, so every offset
                // uses the same peak shape.
                for (int j = 0; j < predictedRef.Count; j++)
                {
                    var newMz = predictedRef.XValues[j] + i*(MassOfDeuterium/targetFeature.Charge);
                    shiftedPredictedObserved.Add(new XYPoint(newMz, predictedRef.YValues[j]));
                }
                var predictedObserved = new XYData(shiftedPredictedObserved);

                // take area under curve for calculated profile occupying the set m/z range on both the reference and observed spectra
                var intensityRangesPerTicCalc = new List<Range>();
                foreach (var msPeak in current)
                    intensityRangesPerTicCalc.Add(new Range(msPeak.MZ - width, msPeak.MZ + width));
                var observedBin = new IsotopicProfile(current.MonoIsotopicMZ, targetFeature.Charge);
                var predictedBin = new IsotopicProfile(current.MonoIsotopicMZ, targetFeature.Charge);
                for (int j = 0; j < intensityRangesPerTicCalc.Count; j++)
                {
                    var range = intensityRangesPerTicCalc[j];
                    var predIntensity = predictedObserved.GetArea(range);
                    var obsInt = observedSpectrum.GetArea(range);

                    // At offset 0 the raw observed area is used unchanged. Overlap with the target
                    // is judged only by whether a window's endpoints fall inside an unshifted
                    // target window.
                    if (i != 0)
                    {
                        // if the distributions overlap, use the predicted area, else sum
                        if (!intensityRanges.Any(targetRange => targetRange.ContainsValue(range.Minimum) || targetRange.ContainsValue(range.Maximum)))
                            obsInt += predIntensity;
                        else
                            obsInt = predIntensity;
                    }

                    var targetMz = (range.Minimum + range.Maximum)/2;
                    MSPeak predPeak = new MSPeak(targetMz, predIntensity, 0, 0, 0);
                    MSPeak obsPeak = new MSPeak(targetMz, obsInt, 0, 0, 0);
                    // observedBin receives the predicted areas and predictedBin the observed-side
                    // areas, so theoSum below is the predicted total and predSum the observed-side
                    // total.
                    observedBin[j] = predPeak;
                    predictedBin[j] = obsPeak;
                }

                var theoSum = observedBin.SumOfIsotopicPeakIntensities;
                var predSum = predictedBin.SumOfIsotopicPeakIntensities;

                // Use percent relative difference when comparing total areas, this makes the sweeping function... asymmetrical
                var perArea = (predSum - theoSum)/theoSum;
                // Example: an observed-side total of 120 against a predicted 100 stores 0.2. A
                // zero predicted total yields infinity or NaN.
                absoluteAreaDifferences[i] = perArea;

                // The centroid gap is scaled by the charge and divided by the predicted average
                // m/z. Example: a gap of 0.01 at charge 2 over 500 gives 4e-5.
                var profileMZDiff = predictedBin.AverageMass - observedBin.AverageMass;
                var totalMZDiff = observedBin.AverageMass;
                var perMz = targetFeature.Charge * profileMZDiff / totalMZDiff;
                centroidMZDifferences[i] = perMz;
            }

            return new DeuteriumExpansionSweepingFunction(absoluteAreaDifferences, centroidMZDifferences);
        }

        public double CalculateComplexityFromSweepingFunction(DeuteriumExpansionSweepingFunction function)
        {
            // A CalculationType other than Area or Centroid leaves this map empty, so the
            // complexity is 0.
            IReadOnlyDictionary<int, double> valuesToConsider = new Dictionary<int, double>();
            if (CalculationType == ComplexityCalculationType.Area)
                valuesToConsider = function.AreasDifferences;
            else if (CalculationType == ComplexityCalculationType.Centroid)
                valuesToConsider = function.CentroidDifferences;

            var keysToUse = new List<int>();
            foreach (var relativeDeutPosition in valuesToConsider.Keys)
            {
                // Offset 0 is kept only when IncludeDefaultPosition is set, whatever
                // SummationRange is.
                if (relativeDeutPosition == 0)
                {
                    if (IncludeDefaultPosition)
                        keysToUse.Add(relativeDeutPosition);
                }
                else if (relativeDeutPosition >= (-SummationRange) && relativeDeutPosition <= SummationRange)
                    keysToUse.Add(relativeDeutPosition);
            }

            // Absolute values are summed so positive and negative differences don't cancel.
            // Example: SummationRange 1 with offsets -1, 0 and 1 holding -0.2, 0.05 and 0.3, and
            // offset 0 included, gives 0.55.
            var complexity = 0.0;
            foreach (var key in keysToUse)
            {
                complexity += Math.Abs(valuesToConsider[key]);
            }
            return complexity;
        }

        public double GetAbsoluteDeuterationRatioFromModelKinetics(HXLabeling labeling, double k = 0.002)
        {
            // LabelingTime is multiplied by 60 before the rate k applies. Example: time 10,
            // percent 90 and k 0.002 give 1 - e^-1.2 ≈ 0.699, times 0.9 ≈ 0.629.
            var labelingTime = labeling.LabelingTime*60;
            var multiplier = 1 - Math.Exp(-k*labelingTime);
            return (labeling.LabelingPercent/100)*multiplier;
        }

        public int GetNumExchangeableHydrogens(IFeature feature)
        {
            var numExchangeableHydrogens = 0;
            // Identified peptides count amide hydrogens from their sequence, and a
            // TransitionGroupMatch uses its linked identification. Any other feature rounds the
            // averagine count up, e.g. 4.2 becomes 5.
            if (feature is PeptideIdentification)
            {
                var peptide = ((PeptideIdentification) feature).Peptide;
                numExchangeableHydrogens = PeptideUtility.GetNumberOfAmideHydrogens(peptide.Sequence);
            }
            else if (feature is TransitionGroupMatch)
            {
                var peptide = ((TransitionGroupMatch) feature).PeptideIdentification.Peptide;
                numExchangeableHydrogens = PeptideUtility.GetNumberOfAmideHydrogens(peptide.Sequence);
            }
            else // average case
            {
                numExchangeableHydrogens =
                    (int)
                        Math.Ceiling(
                            AveragineIsotopicDistributionPredictor.GetNumberOfAveragines(feature.MonoIsotopicMass,
                                feature.Charge));
            }
            return numExchangeableHydrogens;
        }

        /// <summary>
        /// Uses the peptide's theoretical profile when one exists; otherwise, including an
        /// identified peptide with no theoretical profile, an averagine profile is predicted.
        /// </summary>
        public IsotopicProfile GetTrimmedIsotopicProfile(IFeature feature)
        {
            IsotopicProfile overallProfile;
            if (feature is PeptideIdentification && ((PeptideIdentification)feature).Peptide.TheoreticalIsotopicProfile != null)
            {
                overallProfile = ((PeptideIdentification)feature).Peptide.TheoreticalIsotopicProfile;
            }
            else
            {
                var averageCalculator = new AveragineIsotopicDistributionPredictor();
                // The cutoff goes to the predictor as a fraction: the default 0.1 percent becomes
                // 0.001.
                overallProfile = averageCalculator.GetIsotopicDistribution(feature.MonoIsotopicMass, feature.Charge, _expansionPercentIntensityCutoff/100, 2);
            }

            // The null-conditional call skips trimming when no profile was produced, and the null
            // is then returned to the caller.
            overallProfile?.TrimEndToPercentIntensityCutoff(_expansionPercentIntensityCutoff);
            return overallProfile;
        }

        /// <summary>
        /// Used to convert set of peaks to single peak fill by fitting a peak to the one with the highest intensity.
        /// <remarks>This method is used for Predicting a Profile Data waveform.</remarks>
        /// </summary>
        /// <param name="peaks">Set of peaks to iterate over.</param>
        /// <returns>A peak with predicted location.</returns>
        public Peak GetBestPeakShape(IList<MSPeak> peaks)
        {
            if (!peaks.Any())
                return null;
            // Ties go to the first peak in list order; the returned Peak spans half a width on
            // each side of its m/z.
            var bestPeakIntensity = peaks.Max(item => item.Intensity);
            var bestPeak = peaks.FirstOrDefault(item => item.Intensity == bestPeakIntensity);
            return new Peak(bestPeak.MZ, bestPeak.Intensity, bestPeak.Width, 0, PeakFitType.Unknown, bestPeak.MZ - bestPeak.Width / 2, bestPeak.MZ + bestPeak.Width / 2, 0, 0);
        }

        /// <summary>
        /// Rescales intensities so they sum to targetSum while keeping relative heights. Example:
        /// peaks of 2 and 6 with targetSum 100 become 25 and 75. A zero observed sum gives NaN or
        /// infinite intensities, and widths are reset to 0.
        /// </summary>
        private IsotopicProfile NormalizeSummedIntensities(IsotopicProfile profile, double targetSum)
        {
            var fixedProfile = new IsotopicProfile(profile.MonoIsotopicMZ, profile.Charge);
            var observedSum = profile.SumOfIsotopicPeakIntensities;
            for (var i = 0; i < profile.Count; i++)
            {
                var mz = profile[i].MZ;
                var intensity = profile[i].Intensity;
                fixedProfile[i] = new MSPeak(mz, targetSum * intensity / observedSum, 0, 0, 0);
            }
            return fixedProfile;
        }

        #endregion
    }
}
