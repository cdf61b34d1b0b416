/*
 * Finds isotopic features in one MS1 spectrum. Execute filters the peaks by intensity and m/z and
 * treats each surviving peak as a candidate monoisotopic peak. For each one it asks
 * GetValidProfilesForPeak for the charge states whose predicted isotope pattern is found among the
 * filtered peaks. Each matched profile is scored against its model with a chi-squared test, and
 * those not rejected at the p-value threshold become FeatureResults. A FeatureResult carries
 * retention time, fit statistics, summed intensity and a peak density taken from the unfiltered
 * spectrum. The properties hold the tunable settings, raise change notifications and are written
 * out by BuildSerializableParameterList.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;

using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using Proteomics.Core.Domain;
using Proteomics.Core.Utility;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// NonShared creation means MEF gives each importer its own instance, so the settings below are
    /// not shared between imports of this step.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class MS1FeatureDetector : ProcessingStepBase
    {
        /// <summary>
        /// Peaks must be strictly above this absolute intensity to become candidates or to be seen
        /// by the neighbour and charge checks.
        /// </summary>
        private double _intensityThreshold = 1000;
        /// <summary>
        /// Percent values here and below are divided by 100 where they are used, so 30 means 0.3 of
        /// a reference intensity.
        /// </summary>
        private double _isotopePercentIntensityThreshold = 30.0;
        private double _modelingPercentIntensityThreshold = 1;
        private double _monoisotopicCheckPercentIntensityThreshold = 50.0;
        private double _chargeCheckPercentIntensityThreshold = 50.0;
        /// <summary>
        /// A feature is dropped only when its chi-squared p-value is strictly below this value.
        /// </summary>
        private double _pValueThreshold = 0.05;

        /// <summary>
        /// The m/z window for candidate peaks; with the defaults, a peak at 299.9 or 1500.1 is
        /// ignored.
        /// </summary>
        private double _minMassRange = 300;
        private double _maxMassRange = 1500;
        private int _minCharge = 1;
        private int _maxCharge = 5;


        /// <summary>
        /// Selects which predictor builds the reference isotope profile in GetValidProfilesForPeak.
        /// </summary>
        private IsotopicPredictorModel _model = IsotopicPredictorModel.Averagine;

        // Spectral Density Arguments
        private double _lowerSpectralDensityOffset = -3;
        private double _upperSpectralDensityOffset = 3;

        /// <summary>
        /// Any value outside these two members makes GetValidProfilesForPeak throw
        /// NotImplementedException.
        /// </summary>
        public enum IsotopicPredictorModel
        {
            Poisson,
            Averagine
        };

        [ImportingConstructor]
        public MS1FeatureDetector()
        {
            Name = "Basic MS1 Feature Analyzer";
        }

        [Category("Discovery")]
        [DisplayName("Isotopic Profile Model")]
        [PropertyOrder(0)]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public IsotopicPredictorModel Model
        {
            get
            {
                return _model;
            }
            set
            {
                _model = value;
                NotifyPropertyChanged(() => Model);
            }
        }

        [Category("Discovery")]
        [DisplayName("Feature Intensity Threshold")]
        [PropertyOrder(1)]
        public double IntensityThreshold
        {
            get
            {
                return _intensityThreshold;
            }
            set
            {
                _intensityThreshold = value;
                NotifyPropertyChanged(() => IntensityThreshold);
            }
        }

        [Category("Validation")]
        [DisplayName("% Profile Max Intensity Threshold")]
        [PropertyOrder(2)]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double IsotopePercentIntensityThreshold
        {
            get
            {
                return _isotopePercentIntensityThreshold;
            }
            set
            {
                _isotopePercentIntensityThreshold = value;
                NotifyPropertyChanged(() => IsotopePercentIntensityThreshold);
            }
        }

        [Category("Validation")]
        [DisplayName("% Monoisotopic Check Intensity Threshold")]
        [PropertyOrder(2)]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double MonoisotopicCheckPercentIntensityThreshold
        {
            get
            {
                return _monoisotopicCheckPercentIntensityThreshold;
            }
            set
            {
                _monoisotopicCheckPercentIntensityThreshold = value;
                NotifyPropertyChanged(() => MonoisotopicCheckPercentIntensityThreshold);
            }
        }

        [Category("Validation")]
        [DisplayName("% Charge Check Max Intensity Threshold")]
        [PropertyOrder(2)]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double ChargeCheckPercentIntensityThreshold
        {
            get
            {
                return _chargeCheckPercentIntensityThreshold;
            }
            set
            {
                _chargeCheckPercentIntensityThreshold = value;
                NotifyPropertyChanged(() => ChargeCheckPercentIntensityThreshold);
            }
        }

        [Category("Validation")]
        [DisplayName("% Fitting Max Intensity Threshold")]
        [PropertyOrder(3)]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double ModellingPercentIntensityThreshold
        {
            get
            {
                return _modelingPercentIntensityThreshold;
            }
            set
            {
                _modelingPercentIntensityThreshold = value;
                NotifyPropertyChanged(() => ModellingPercentIntensityThreshold);
            }
        }

        [Category("Validation")]
        [DisplayName("p-value Threshold")]
        [PropertyOrder(4)]
        public double PValueThreshold
        {
            get
            {
                return _pValueThreshold;
            }
            set
            {
                _pValueThreshold = value;
                NotifyPropertyChanged(() => PValueThreshold);
            }
        }

        [Category("Discovery")]
        [DisplayName("Mass Mininum")]
        [PropertyOrder(5)]
        public double MinMassRange
        {
            get
            {
                return _minMassRange;
            }
            set
            {
                _minMassRange = value;
                // Negative input is clamped to 0; nothing keeps the minimum below MaxMassRange,
                // and if it is higher, Execute finds no candidates and returns an empty list.
                if (_minMassRange < 0)
                {
                    _minMassRange = 0;
                }
                NotifyPropertyChanged(() => MinMassRange);
            }
        }

        [Category("Discovery")]
        [DisplayName("Mass Maximum")]
        [PropertyOrder(6)]
        public double MaxMassRange
        {
            get
            {
                return _maxMassRange;
            }
            set
            {
                _maxMassRange = value;
                if (_maxMassRange < 0)
                {
                    _maxMassRange = 0;
                }
                NotifyPropertyChanged(() => MaxMassRange);
            }
        }

        [Category("Discovery")]
        [DisplayName("Charge Minimum")]
        [PropertyOrder(7)]
        public int MinCharge
        {
            get
            {
                return _minCharge;
            }
            set
            {
                _minCharge = value;
                // Charges below 1 are clamped to 1; if MinCharge ends up above MaxCharge, both
                // charge loops run zero times and no profiles are produced.
                if (_minCharge < 1)
                {
                    _minCharge = 1;
                }
                NotifyPropertyChanged(() => MinCharge);
            }
        }

        [Category("Discovery")]
        [DisplayName("Charge Maximum")]
        [PropertyOrder(8)]
        public int MaxCharge
        {
            get
            {
                return _maxCharge;
            }
            set
            {
                _maxCharge = value;
                if (_maxCharge < 1)
                {
                    _maxCharge = 1;
                }
                NotifyPropertyChanged(() => MaxCharge);
            }
        }

        [Category("Spectral Density")]
        [DisplayName("Lower Range Offset (Th)")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double LowerSpectralDensityOffset
        {
            get
            {
                return _lowerSpectralDensityOffset;
            }
            set
            {
                _lowerSpectralDensityOffset = value;
                NotifyPropertyChanged(() => LowerSpectralDensityOffset);
            }
        }

        [Category("Spectral Density")]
        [DisplayName("Upper Range Offset (Th)")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public double UpperSpectralDensityOffset
        {
            get
            {
                return _upperSpectralDensityOffset;
            }
            set
            {
                _upperSpectralDensityOffset = value;
                NotifyPropertyChanged(() => UpperSpectralDensityOffset);
            }
        }

        [Browsable(false)]
        public double NormalizedIsotopeIntensityThreshold
        {
            // Converts the percent setting to a fraction, e.g. 30 becomes 0.3, for
            // GetIsotopicProfile.
            get
            {
                return IsotopePercentIntensityThreshold / 100.0;
            }
        }

        [Browsable(false)]
        public double NormalizedModellingIntensityThreshold
        {
            get
            {
                // With the default of 1 this yields 0.01, passed both to the predictors and to
                // GetIsotopicProfile.
                return ModellingPercentIntensityThreshold / 100.0;
            }
        }

        [Browsable(false)]
        public int MinModellingPeaks
        {
            get
            {
                // Passed to each predictor as its minimum number of modelled peaks.
                return 3;
            }
        }

        /// <summary>
        /// Each value is stored under its property name on top of the base step's entries; the
        /// derived Normalized and MinModellingPeaks values are not stored because they are computed
        /// from stored ones.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep serializableProcessingStep = base.BuildSerializableParameterList();
            serializableProcessingStep.AddParameter("Model", Model);
            serializableProcessingStep.AddParameter("IntensityThreshold", IntensityThreshold);
            serializableProcessingStep.AddParameter("IsotopePercentIntensityThreshold", IsotopePercentIntensityThreshold);
            serializableProcessingStep.AddParameter("ModellingPercentIntensityThreshold", ModellingPercentIntensityThreshold);
            serializableProcessingStep.AddParameter("MonoisotopicCheckPercentIntensityThreshold", MonoisotopicCheckPercentIntensityThreshold);
            serializableProcessingStep.AddParameter("ChargeCheckPercentIntensityThreshold", ChargeCheckPercentIntensityThreshold);
            serializableProcessingStep.AddParameter("PValueThreshold", PValueThreshold);
            serializableProcessingStep.AddParameter("MinMassRange", MinMassRange);
            serializableProcessingStep.AddParameter("MaxMassRange", MaxMassRange);
            serializableProcessingStep.AddParameter("MinCharge", MinCharge);
            serializableProcessingStep.AddParameter("MaxCharge", MaxCharge);
            serializableProcessingStep.AddParameter("LowerSpectralDensityOffset", LowerSpectralDensityOffset);
            serializableProcessingStep.AddParameter("UpperSpectralDensityOffset", UpperSpectralDensityOffset);
            return serializableProcessingStep;
        }

        /// <summary>
        /// Returns one FeatureResult per accepted charge of each candidate peak, so one peak can
        /// yield several features. The optional flags switch the neighbour and charge checks from
        /// fixed or presence-only tests to the configured percent thresholds.
        /// </summary>
        public IList<FeatureResult> Execute(
            double rt,
            IList<MSPeak> peaks,
            Run run,
            AccurateMassSelector parentMassSelector,
            bool useChargeCheckIntensity = false,
            bool useMonoisotopicCheckIntensity = false)
        {
            // The loops below run sequentially, so the bag is filled from one thread; its
            // enumeration order is not the order in which features were added.
            ConcurrentBag<FeatureResult> results = new ConcurrentBag<FeatureResult>();

            // The unfiltered sorted list is kept only for peak density, so density counts peaks
            // that the intensity and m/z filters removed.
            List<MSPeak> sortedPeaks = peaks.OrderBy(item => item, FeatureHelper.PeakComparer).ToList();
            // Candidates and all their isotope, neighbour and charge checks use only peaks above
            // the intensity threshold and inside the mass window.
            List<MSPeak> filteredSortedPeaks = peaks.Where(item => item.Intensity > _intensityThreshold && item.MZ >= _minMassRange && item.MZ <= _maxMassRange).OrderBy(item => item, FeatureHelper.PeakComparer).ToList();

            foreach (var monoisotopicPeak in filteredSortedPeaks)
            {
                foreach (var profilePair in GetValidProfilesForPeak(monoisotopicPeak, filteredSortedPeaks, parentMassSelector, useChargeCheckIntensity, useMonoisotopicCheckIntensity))
                {
                    var referenceProfile = profilePair.Item1;
                    var matchedProfile = profilePair.Item2;

                    // Pairs the observed and reference peaks; when nothing pairs, the profile is
                    // skipped without a feature.
                    var normalizedProfilePairs = FeatureHelper.PairPeaks(matchedProfile, referenceProfile);
                    if (normalizedProfilePairs.Any())
                    {
                        // Both sides are rescaled with FeatureHelper.NormalizeSum so that the
                        // chi-squared test compares pattern shape rather than absolute intensity.
                        var normalizedMatchedProfileIntensities = FeatureHelper.NormalizeSum(normalizedProfilePairs.Select(pair => pair.Item1).ToList()).Select(peak => peak.Intensity).ToList();
                        var normalizedReferenceProfileIntensities = FeatureHelper.NormalizeSum(normalizedProfilePairs.Select(pair => pair.Item2).ToList()).Select(peak => peak.Intensity).ToList();

                        // With a single pair, df is 0, so chi-squared is set to 0 and p to 1, and
                        // the feature is always kept.
                        int df = normalizedReferenceProfileIntensities.Count - 1;
                        double chiSquared = df > 0 ? MathUtility.ChiSquared(normalizedMatchedProfileIntensities, normalizedReferenceProfileIntensities) : 0.0;
                        double pVal = df > 0 ? MathUtility.ChiSquarePval(chiSquared, df) : 1.0;

                        // Written as a negated comparison, so a p-value equal to the threshold
                        // passes (0.05 is kept at the default), and a NaN p-value also passes.
                        if (!(pVal < _pValueThreshold))
                        {
                            var peakDensity = GetPeakDensity(sortedPeaks, matchedProfile);

                            // Sums every peak in the matched profile, not only the peaks that were
                            // paired for the fit.
                            var total = matchedProfile.Sum(item => item.Intensity);

                            FeatureResult feature = new FeatureResult(run, matchedProfile, referenceProfile)
                            {
                                RT = rt,
                                ChiSquared = chiSquared,
                                PValue = pVal,
                                TotalIntensity = total,
                                PeakDensity = peakDensity
                            };
                            results.Add(feature);
                        }
                    }
                }
            }

            return results.ToList();
        }

        /// <summary>
        /// Lazy iterator: no work happens until it is enumerated, and the neighbour check below can
        /// end the whole sequence before any charge is modelled.
        /// </summary>
        public IEnumerable<Tuple<IsotopicProfile, IsotopicProfile>> GetValidProfilesForPeak(MSPeak monoisotopicPeak, IList<MSPeak> sortedPeaks, AccurateMassSelector parentMassSelector, bool useChargeCheckIntensity = false, bool useMonoisotopicCheckIntensity = false)
        {
            // The first pass looks for a peak one isotope spacing below the candidate at each
            // charge. Any strong peak there means the candidate is likely not monoisotopic, so the
            // peak yields nothing at all.
            for (int tempCharge = _maxCharge; tempCharge >= _minCharge; tempCharge--)
            {
                // For charge 2 and a candidate at 800.0, the check position is 800.0 minus half of
                // GlobalAverageUnitDistanceBetweenIsotopes.
                double checkMassToCharge = monoisotopicPeak.MZ - (IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / tempCharge);

                var peaksInRange = sortedPeaks.GetPeaksInRange(checkMassToCharge, parentMassSelector.GetMZToleranceForMassOneSide(checkMassToCharge));

                if (useMonoisotopicCheckIntensity)
                {
                    // With the default 50 percent and a candidate of intensity 10000, any peak
                    // above 5000 in the tolerance window rejects the candidate.
                    if (peaksInRange.Any(item => item.Intensity > monoisotopicPeak.Intensity * _monoisotopicCheckPercentIntensityThreshold / 100.0))
                    {
                        yield break;
                    }
                }
                else
                {
                    // Without the flag the fixed fraction 0.3 is used, so the same candidate is
                    // rejected by any peak above 3000.
                    if (peaksInRange.Any(item => item.Intensity > monoisotopicPeak.Intensity * 0.3))
                    {
                        yield break;
                    }
                }
            }

            // Collects every charge whose profile matched, including charges whose profile was
            // suppressed, so a suppressed charge still suppresses its own half and third.
            List<double> matchedCharges = new List<double>();

            // Charges run from high to low, so a charge and its double or triple are both tested
            // before the lower charge is considered.
            for (int tempCharge = _maxCharge; tempCharge >= _minCharge; tempCharge--)
            {
                IsotopicProfile referenceProfile;

                // A new predictor instance is built for every charge of every candidate peak.
                switch (Model)
                {
                    case IsotopicPredictorModel.Poisson:
                        referenceProfile = new PoissonIsotopicDistributionPredictor().GetIsotopicDistribution(monoisotopicPeak.MZ, tempCharge, NormalizedModellingIntensityThreshold, MinModellingPeaks);
                        break;
                    case IsotopicPredictorModel.Averagine:
                        referenceProfile = new AveragineIsotopicDistributionPredictor().GetIsotopicDistribution(monoisotopicPeak.MZ, tempCharge, NormalizedModellingIntensityThreshold, MinModellingPeaks);
                        break;
                    default:
                        throw new NotImplementedException();
                }

                // Only charges whose double is still within MaxCharge are tested, e.g. charges 1
                // and 2 when MaxCharge is 5. With reference peaks at 800.0 and 800.5, a peak near
                // 800.25 points to twice the charge, so this charge is skipped.
                if ((tempCharge * 2) <= MaxCharge && referenceProfile.Count > 1)
                {
                    var centerIsotopeMz = referenceProfile[0].MZ + ((referenceProfile[1].MZ - referenceProfile[0].MZ) / 2.0);
                    var peaksInRange = sortedPeaks.GetPeaksInRange(centerIsotopeMz, parentMassSelector.GetMZToleranceForMassOneSide(centerIsotopeMz));

                    // Without useChargeCheckIntensity, any peak in the window skips the charge
                    // whatever its intensity; with it, the peak must exceed the configured percent
                    // of the candidate's intensity.
                    if (peaksInRange.Any(item => !useChargeCheckIntensity || (item.Intensity > monoisotopicPeak.Intensity * _chargeCheckPercentIntensityThreshold / 100.0)))
                    {
                        continue;
                    }
                }

                // Only charges whose triple fits in MaxCharge are tested, which is charge 1 alone
                // when MaxCharge is 5. With reference peaks at 800.0 and 801.0, the positions
                // checked are near 800.333 and 800.667.
                if ((tempCharge * 3) <= MaxCharge && referenceProfile.Count > 1)
                {
                    bool passes1 = false;
                    var thirdIsotopeMz = referenceProfile[0].MZ + ((referenceProfile[1].MZ - referenceProfile[0].MZ) * (1.0 / 3.0));
                    var peaksInRange = sortedPeaks.GetPeaksInRange(thirdIsotopeMz, parentMassSelector.GetMZToleranceForMassOneSide(thirdIsotopeMz));

                    if (peaksInRange.Any(item => !useChargeCheckIntensity || (item.Intensity > monoisotopicPeak.Intensity * _chargeCheckPercentIntensityThreshold / 100.0)))
                    {
                        passes1 = true;
                    }

                    bool passes2 = false;
                    var twoThirdsIsotopeMz = referenceProfile[0].MZ + ((referenceProfile[1].MZ - referenceProfile[0].MZ) * (2.0 / 3.0));
                    peaksInRange = sortedPeaks.GetPeaksInRange(twoThirdsIsotopeMz, parentMassSelector.GetMZToleranceForMassOneSide(twoThirdsIsotopeMz));

                    if (peaksInRange.Any(item => !useChargeCheckIntensity || (item.Intensity > monoisotopicPeak.Intensity * _chargeCheckPercentIntensityThreshold / 100.0)))
                    {
                        passes2 = true;
                    }

                    // Both third positions must hold a peak to skip this charge; a peak at only
                    // one of them leaves the charge in play.
                    if (passes1 && passes2)
                    {
                        continue;
                    }
                }

                // The tolerance settings come from the parent mass selector; a null result means
                // the reference pattern was not found among the peaks.
                var matchedProfile = sortedPeaks.GetIsotopicProfile(referenceProfile, new MassTolerance() { Value = parentMassSelector.MassTolerance, Option = parentMassSelector.MassToleranceOption }, NormalizedIsotopeIntensityThreshold, NormalizedModellingIntensityThreshold);

                if (matchedProfile != null)
                {
                    matchedCharges.Add(tempCharge);

                    // only let us this profile if double or triple charged prof isnt already matched
                    if (!matchedCharges.Contains(tempCharge * 2) && !matchedCharges.Contains(tempCharge * 3))
                    {
                        yield return new Tuple<IsotopicProfile, IsotopicProfile>(referenceProfile, matchedProfile);
                    }
                }
            }
        }

        public double GetPeakDensity(IList<MSPeak> sortedPeaks, IsotopicProfile featureProfile)
        {
            // Density is measured from LowerSpectralDensityOffset to UpperSpectralDensityOffset
            // around the profile, defaulting to 3 Th on each side.
            return FeatureHelper.GetPeakDensity(sortedPeaks, featureProfile, LowerSpectralDensityOffset, UpperSpectralDensityOffset);
        }
    }
}
