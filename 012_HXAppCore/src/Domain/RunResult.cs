/*
 * Holds the per-run deuterium results for one peptide or one fragment ion: measured, fitted,
 * deconvolution, two-population (EX1), MS2-rescued and final deuteration values, with rejection,
 * flag and ion-mobility data, mostly marked for DataContract serialization. Absolute deuteration
 * values are stored. The percent properties derive from them on read, dividing by the count of
 * exchangeable hydrogens, which fragment results take from their precursor, and optionally
 * correcting by the run's labeling percent. The Get…Value methods pick one of these by measurement
 * type, and an OnDeserialized hook normalizes loaded data before it is used.
 */
using System;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;
using System.Collections.Generic;
using HXApp.Core.Processing;
using System.Linq;
using HXApp.Core.Utility;
using System.Runtime.Serialization;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// IsReference = true makes the serializer keep object identity, so an instance reached by
    /// several paths is written once and restored as one shared object.
    /// </summary>
    [DataContract(IsReference = true)]
    public class RunResult : IsotopicSampleResult
    {
        /// <summary>
        /// These texts are what gets stored in RejectionReason. Only
        /// NotInFinalSurrogateSetRejection is compared in this class, by exact string match, so
        /// changing its text stops matching values already saved.
        /// </summary>
        public const string InvalidInOtherReplicateRejection = "The shared fragment is invalid in at least one other replicate.";
        public const string MissingInOtherReplicateRejection = "The shared fragment is missing in at least one other replicate.";
        public const string NotInFinalSurrogateSetRejection = "Not chosen for the final surrogate set.";
        public const string HighUncertaintyAfterOptimization = "No final model due to uncertainty.";
        public const string RunOutlier = "Run outlier.";
        public const string ReplicateSetOutlier = "Replicate set outlier.";
        public const string NonConvergenceForOutlierRemoval = "Non-convergence for outlier removal.";
        public const string ExtrapolatedDeuterationHigherThanPossible = "The extrapolated deuteration for the fragment is higher than the maximum possible for the peptide.";
        public const string MonoisotopicOverlap = "Incoming overlap on monoisotopic peak.";
        public const string NoMatchingProfile = "No matching profile found.";

        /// <summary>
        /// Leaves both ion-mobility bounds at 0, the state the bound comments describe as
        /// extraction off.
        /// </summary>
        public RunResult()
        { }

        public RunResult(Peptide peptide, Sample sample) : base(peptide, sample)
        {
            // The window is set only for a positive peptide ion mobility. For example, a mobility
            // of 5.0 with tolerance 0.2 gives start 4.8 and stop 5.2; otherwise both stay 0.
            if (peptide.IonMobility > 0)
            {
                IonMobilityStart = peptide.IonMobility - peptide.IonMobilityTolerance;
                IonMobilityStop = peptide.IonMobility + peptide.IonMobilityTolerance;
            }
        }

        /// <summary>
        /// Fragment results get no ion-mobility window here; both bounds stay 0.
        /// </summary>
        public RunResult(FragmentIon fragment, SampleResult parent, Sample sample) : base(fragment, parent, sample)
        { }

        /// <summary>
        /// Null when the sample is not a Run, and GetCorrectedPercentDeuteration reads Run.Labeling
        /// without a check, so corrected percents need a Run sample.
        /// </summary>
        public Run Run => Sample as Run;

        [DataMember(Order = 2)]
        public IsotopicProfile FittedDeuteratedIsotopicProfile { get; set; }

        [DataMember(Order = 3)]
        public double MeasuredDeuteration { get; set; }

        [DataMember(Order = 4)]
        public double WeightedMeasuredDeuteration { get; set; }

        [DataMember(Order = 5)]
        public double FittedDeuteration { get; set; }

        [DataMember(Order = 6)]
        public double WeightedFittedDeuteration { get; set; }

        [DataMember(Order = 7)]
        public bool IsSurrogateFragment { get; set; }

        [DataMember(Order = 8)]
        public double StartRt { get; set; }

        [DataMember(Order = 9)]
        public double StopRt { get; set; }

        [DataMember(Order = 10)]
        public bool IsUsedInCalculation { get; set; }

        /// <summary>
        /// True only when RejectionReason equals that exact text, so a result rejected for any
        /// other reason, or not rejected at all, gives false.
        /// </summary>
        public bool IsValidButNotUsedInCalculation
        {
            get
            {
                return RejectionReason == NotInFinalSurrogateSetRejection;
            }
        }

        [DataMember(Order = 12)]
        public double FittedProfilePValue { get; set; }

        /// <summary>
        /// On load, a non-null value here is copied into DeconvolutionSpectrum, and this property
        /// itself keeps its value.
        /// </summary>
        [DataMember(Order = 13)]
        public IMassSpectrum DeconvolutedDeuterationSpectrum { get; set; }

        /// <summary>
        /// When false, OnDeserialized overwrites the four Ex1 MS1 fields with a single-population
        /// form.
        /// </summary>
        [DataMember(Order = 14)]
        public bool IsEx1 { get; set; }

        /// <summary>
        /// The hydrogen counts below read IsTerminalAmideExchangable, not this flag.
        /// </summary>
        [DataMember(Order = 15)]
        public bool IncludeNTerminalAmide { get; set; }

        [DataMember(Order = 16)]
        public HXDeconvolutionType DeconvolutionType { get; set; }

        /// <summary>
        /// The initializer gives new instances a beta of 60.
        /// </summary>
        [DataMember(Order = 17)]
        public double DeconvolutionKaiserBeta { get; set; } = 60d;

        /// <summary>
        /// The non-centroid deconvolved spectrum, if it exists.
        /// </summary>
        [DataMember(Order = 18)]
        public IMassSpectrum DeconvolutionSpectrum { get; set; }

        /// <summary>
        /// The non-centriod peaks from the deconvolved spectrum that are used for the final isotopic profile.
        /// </summary>
        [DataMember(Order = 19)]
        public IList<MSPeak> DeconvolutionPeaks { get; set; }

        /// <summary>
        /// The centroided deconvolved isotopic profile.  If the isotopic profile cannot be centroided, this is the resampled data.
        /// If the full profile cannot be resampled, this is the raw data.
        /// </summary>
        [DataMember(Order = 20)]
        public IsotopicProfile DeconvolutionIsotopicProfile { get; set; }

        [DataMember(Order = 21)]
        public double DeconvolutionMeasuredDeuteration { get; set; }

        [DataMember(Order = 22)]
        public double DeconvolutionWeightedMeasuredDeuteration { get; set; }

        [DataMember(Order = 23)]
        public IsotopicProfile DeconvolutionFittedIsotopicProfile { get; set; }

        [DataMember(Order = 24)]
        public double DeconvolutionFittedDeuteration { get; set; }

        [DataMember(Order = 25)]
        public double DeconvolutionWeightedFittedDeuteration { get; set; }

        [DataMember(Order = 26)]
        public double DeconvolutionFittedProfilePValue { get; set; }

        [DataMember(Order = 27)]
        public bool DeconvolutionIsEx1 { get; set; }

        /// <summary>
        /// The initializer gives new instances a resampling distance of 0.005.
        /// </summary>
        [DataMember(Order = 28)]
        public double DeconvolutionResamplingDistance { get; set; } = 0.005d;

        /// <summary>
        /// Whether the terminal amide can exchange in addition to the protons normally allowed to exchange.
        /// </summary>
        [DataMember(Order = 29)]
        public bool IsTerminalAmideExchangable { get; set; }

        [DataMember(Order = 30)]
        public double XicMass { get; set; }

        [DataMember(Order = 31)]
        public bool DeconvoluteFullSpectrumIfPossible { get; set; }

        [DataMember(Order = 31)]
        public bool DeconvolutionUseFittedProfileForCentroid { get; set; }

        [DataMember(Order = 32)]
        public double Ex1FittedDeuteration1 { get; set; }

        [DataMember(Order = 33)]
        public double Ex1FittedDeuteration2 { get; set; }

        [DataMember(Order = 34)]
        public double Ex1Ratio1 { get; set; }

        [DataMember(Order = 35)]
        public double Ex1Ratio2 { get; set; }

        [DataMember(Order = 36)]
        public double DeconvolutionEx1FittedDeuteration1 { get; set; }

        [DataMember(Order = 37)]
        public double DeconvolutionEx1FittedDeuteration2 { get; set; }

        [DataMember(Order = 38)]
        public double DeconvolutionEx1Ratio1 { get; set; }

        [DataMember(Order = 39)]
        public double DeconvolutionEx1Ratio2 { get; set; }

        /// <summary>
        /// On load, each entry whose Id matches a default flag is replaced by that default flag
        /// object.
        /// </summary>
        [DataMember(Order = 40)]
        public List<AssessmentFlag> AssessmentFlags { get; set; } = new List<AssessmentFlag>();

        [DataMember(Order = 41)]
        /// <summary>
        /// The start of IM range that is extracted from IM data.  If this is 0 and IonMobilityStop is equal to 0,
        /// this indicates that ion mobility extractions were off when the run was created.  If IonMobityStart is 
        /// 0 and IonMobilityStop is not, then the extraction was done without an IM range.
        /// </summary>
        public double IonMobilityStart { get; set; }

        [DataMember(Order = 42)]
        /// <summary>
        /// The stop of IM range that is extracted from IM data.  If this is 0 and IonMobilityStart is equal to 0,
        /// this indicates that ion mobility extractions were off when the run was created.  If IonMobityStop is 
        /// 0 and IonMobilityStart is not, then the extraction was done without an IM range.
        /// </summary>
        public double IonMobilityStop { get; set; }

        [DataMember(Order = 43)]
        /// <summary>
        /// Remains null or NaN, unless the MS2 rescue procedure was run.
        /// </summary>
        public double RescuedFittedDeuteration { get; set; } = double.NaN;

        /// <summary>
        /// Unlike RescuedFittedDeuteration this has no initializer, so a new instance starts at 0
        /// rather than NaN.
        /// </summary>
        [DataMember(Order = 44)]
        /// <summary>
        /// Remains null or NaN, unless the MS2 rescue procedure was run.
        /// </summary>
        public double Ex1RescuedFittedDeuteration1 { get; set; }

        [DataMember(Order = 45)]
        /// <summary>
        /// Remains null or NaN, unless the MS2 rescue procedure was run.
        /// </summary>
        public double Ex1RescuedFittedDeuteration2 { get; set; }

        [DataMember(Order = 46)]
        /// <summary>
        /// A complexity score from 0 to 1 for the amount of complexity that is attributble to the bin that was selected
        /// for this run.  If this is NaN the score was not calculated.  Lower values are better.
        /// </summary>
        public double SpectralComplexity { get; set; } = double.NaN;

        // The value is false either if this run result is not for the precursor or the results
        // are following and EX2 model and the precursor ex1 rescued is not used.  If it's true, the
        // final deuteration for this run result is calculated using the final deuteration for the
        // precursor result.
        [DataMember(Order = 47)]
        public bool UsePrecursorInRescuedDeuteration { get; set; }

        [DataMember(Order = 49)]
        public string RejectionReason { get; set; }

        /// <summary>
        /// Starts as NaN, while the intercept below starts at 0.
        /// </summary>
        [DataMember(Order = 50)]
        public double RescuedFittedDeuterationSlope { get; set; } = double.NaN;

        [DataMember(Order = 51)]
        public double RescuedFittedDeuterationIntercept { get; set; }

        [DataMember(Order = 52)]
        /// <summary>
        /// The range or ranges that were selected using the heuristic when inspecting all points.
        /// </summary>
        public List<Range> SelectedFragmentationBins { get; set; } = new List<Range>();

        /// <summary>
        /// Starts as NaN, and since NaN equals nothing, FinalDeuterationIsMS1 and
        /// FinalDeuterationIsMS2 are both false until a final value is assigned.
        /// </summary>
        [DataMember(Order = 53)]
        /// <summary>
        /// The deuteration where PercentFinalFittedDeuteration comes from.
        /// </summary>
        public double FinalFittedDeuteration { get; set; } = double.NaN;

        [DataMember(Order = 54)]
        public double Ex1FinalFittedDeuteration1 { get; set; }

        [DataMember(Order = 55)]
        public double Ex1FinalFittedDeuteration2 { get; set; }

        [DataMember(Order = 56)]
        public bool IsMS2Valid { get; set; }

        [DataMember(Order = 57)]
        public double RescuedFittedDeuterationRSquared { get; set; }

        [DataMember(Order = 58)]
        public bool IsIdentityValid { get; set; }

        [DataMember(Order = 59)]
        public string Note { get; set; }

        /// <summary>
        /// The message of an error that stopped the calculation of this result.
        /// </summary>
        [DataMember(Order = 60)]
        public string Error { get; set; }

        /// <summary>
        /// Returns null for a null or empty bin list. Otherwise it merges the bins with half the
        /// first bin's length as the second argument and keeps only the first merged range. For
        /// example, a first bin of length 2 passes 1.
        /// </summary>
        public Range MergedFragmentationBin
        {
            get
            {
                if (SelectedFragmentationBins == null || !SelectedFragmentationBins.Any()) return null;

                return Range.MergeRanges(SelectedFragmentationBins, SelectedFragmentationBins.First().Length / 2d).First();
            }
        }

        /// <summary>
        /// Exact double comparison, so a final value that equals the fitted one only approximately
        /// reads as not MS1. If the fitted and rescued values are equal, both this and
        /// FinalDeuterationIsMS2 are true.
        /// </summary>
        public bool FinalDeuterationIsMS1 => FinalFittedDeuteration == FittedDeuteration;

        /// <summary>
        /// With both values NaN, the default before rescue, this is false because NaN never equals
        /// NaN.
        /// </summary>
        public bool FinalDeuterationIsMS2 => FinalFittedDeuteration == RescuedFittedDeuteration;

        /// <summary>
        /// Exactly one of Peptide and FragmentIon is non-null when Molecule is one of those types.
        /// Members that dereference the other throw for this kind of result.
        /// </summary>
        public Peptide Peptide => Molecule as Peptide;

        public FragmentIon FragmentIon => Molecule as FragmentIon;

        /* Extra properties to cache XICs and spectra in memory so they do not have to be extracted from disk. */
        public IMassSpectrum CachedFragmentSpectrum { get; set; }

        public IList<MSPeak> CachedFragmentPeaks { get; set; }

        public IDictionary<RunResult, IIonChromatogram> CachedFragmentXICs { get; set; }

        /* Measured values. */
        public double MeasuredAverageMass => ObservedIsotopicProfile.AverageMass;

        public double MeasuredWeightedAverageMass => ObservedIsotopicProfile.WeightedAverageMass;

        /* Theoretical values. */
        public double TheoreticalAverageMass => Peptide.TheoreticalIsotopicProfile.AverageMass;

        /* Fitted values */
        public double FittedAverageMass => FittedDeuteratedIsotopicProfile.AverageMass;

        /// <summary>
        /// Each percent property passes one stored absolute value through GetPercentDeuteration,
        /// and each Corrected one through GetCorrectedPercentDeuteration. No result is cached, so
        /// changing a stored value or the hydrogen count changes what they return.
        /// </summary>
        public double PercentMeasuredDeuteration => GetPercentDeuteration(MeasuredDeuteration);

        public double CorrectedPercentMeasuredDeuteration => GetCorrectedPercentDeuteration(MeasuredDeuteration);

        public double PercentWeigthedMeasuredDeuteration => GetPercentDeuteration(WeightedMeasuredDeuteration);

        public double CorrectedPercentWeigthedMeasuredDeuteration => GetCorrectedPercentDeuteration(WeightedMeasuredDeuteration);

        public double PercentFittedDeuteration => GetPercentDeuteration(FittedDeuteration);

        public double CorrectedPercentFittedDeuteration => GetCorrectedPercentDeuteration(FittedDeuteration);

        public double PercentWeigthedFittedDeuteration => GetPercentDeuteration(WeightedFittedDeuteration);

        public double CorrectedPercentWeigthedFittedDeuteration => GetCorrectedPercentDeuteration(WeightedFittedDeuteration);

        public double PercentDeconvolutionFittedDeuteration => GetPercentDeuteration(DeconvolutionFittedDeuteration);

        public double CorrectedDeconvolutionPercentFittedDeuteration => GetCorrectedPercentDeuteration(DeconvolutionFittedDeuteration);

        public double PercentDeconvolutionWeigthedFittedDeuteration => GetPercentDeuteration(DeconvolutionWeightedFittedDeuteration);

        public double CorrectedPercentDeconvolutionWeigthedFittedDeuteration => GetCorrectedPercentDeuteration(DeconvolutionWeightedFittedDeuteration);

        public double PercentEx1FittedDeuteration1 => GetPercentDeuteration(Ex1FittedDeuteration1);

        public double CorrectedPercentEx1FittedDeuteration1 => GetCorrectedPercentDeuteration(Ex1FittedDeuteration1);

        public double PercentDeconvolutionEx1FittedDeuteration1 => GetPercentDeuteration(DeconvolutionEx1FittedDeuteration1);

        public double CorrectedPercentDeconvolutionEx1FittedDeuteration1 => GetCorrectedPercentDeuteration(DeconvolutionEx1FittedDeuteration1);

        public double PercentEx1FittedDeuteration2 => GetPercentDeuteration(Ex1FittedDeuteration2);

        public double CorrectedPercentEx1FittedDeuteration2 => GetCorrectedPercentDeuteration(Ex1FittedDeuteration2);

        public double PercentDeconvolutionEx1FittedDeuteration2 => GetPercentDeuteration(DeconvolutionEx1FittedDeuteration2);

        public double CorrectedPercentDeconvolutionEx1FittedDeuteration2 => GetCorrectedPercentDeuteration(DeconvolutionEx1FittedDeuteration2);

        public double CorrectedPercentRescuedFittedDeuteration => GetCorrectedPercentDeuteration(RescuedFittedDeuteration);

        public double CorrectedPercentRescuedFittedDeuterationSlope => GetCorrectedPercentDeuteration(RescuedFittedDeuterationSlope);

        public double CorrectedPercentRescuedFittedDeuterationIntercept => GetCorrectedPercentDeuteration(RescuedFittedDeuterationIntercept);

        public double PercentRescuedFittedDeuteration => GetPercentDeuteration(RescuedFittedDeuteration);

        public double PercentRescuedFittedDeuterationSlope => GetPercentDeuteration(RescuedFittedDeuterationSlope);

        public double PercentRescuedFittedDeuterationIntercept => GetPercentDeuteration(RescuedFittedDeuterationIntercept);

        public double CorrectedPercentEx1RescuedFittedDeuteration1 => GetCorrectedPercentDeuteration(Ex1RescuedFittedDeuteration1);

        public double PercentEx1RescuedFittedDeuteration1 => GetPercentDeuteration(Ex1RescuedFittedDeuteration1);

        public double CorrectedPercentEx1RescuedFittedDeuteration2 => GetCorrectedPercentDeuteration(Ex1RescuedFittedDeuteration2);

        /// <summary>
        /// This reads RescuedFittedDeuteration, so it returns the same number as
        /// PercentRescuedFittedDeuteration.
        /// </summary>
        public double PercentEx1RescuedFittedDeuteration => GetPercentDeuteration(RescuedFittedDeuteration);

        public double CorrectedPercentFinalFittedDeuteration => GetCorrectedPercentDeuteration(FinalFittedDeuteration);

        public double PercentFinalFittedDeuteration => GetPercentDeuteration(FinalFittedDeuteration);

        public double CorrectedPercentEx1FinalFittedDeuteration1 => GetCorrectedPercentDeuteration(Ex1FinalFittedDeuteration1);

        public double PercentEx1FinalFittedDeuteration1 => GetPercentDeuteration(Ex1FinalFittedDeuteration1);

        public double CorrectedPercentEx1FinalFittedDeuteration2 => GetCorrectedPercentDeuteration(Ex1FinalFittedDeuteration2);

        /// <summary>
        /// This reads FinalFittedDeuteration, so it returns the same number as
        /// PercentFinalFittedDeuteration.
        /// </summary>
        public double PercentEx1FinalFittedDeuteration => GetPercentDeuteration(FinalFittedDeuteration);

        /* UI Flags */
        public bool RequiresXICExtraction { get; set; }

        public bool RequiresMSExtraction { get; set; }

        public bool RequiresReCalculations { get; set; }

        public bool RequiresFragmentReCalculations { get; set; }

        public bool SkipDataExtraction { get; set; }

        public bool SkipDeconvolution { get; set; }

        public IsotopicProfileOperation IsotopicProfileOperation { get; set; }

        public IsotopicProfileOperation DeconvolutionIsotopicProfileOperation { get; set; }

        /* DeltaDeltaMass extensions, that treat a fragmet as an (N terminal?) little peptides. */

        public int NumExchangableHydrogens => !(Molecule is Peptide) ? DeuteriumCalculationUtility.CalculateNumberOfScramblingHydrogens(FragmentIon.Sequence, FragmentIon.Charge, FragmentIon.Type) : DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(Peptide.Sequence, IsTerminalAmideExchangable);
        /// <summary>
        /// Fragment results use the precursor's count; the cast requires Precursor to be a
        /// RunResult.
        /// </summary>
        public int NumExchangeableHydrogensForPrecursor => Molecule is Peptide ? NumExchangableHydrogens : ((RunResult)Precursor).NumExchangableHydrogens;
        /// <summary>
        /// For a fragment this is the same count as NumExchangableHydrogens. For a peptide it
        /// counts scrambling hydrogens from sequence and charge.
        /// </summary>
        public int NumExchangableHydrogensScrambling => !(Molecule is Peptide) ? NumExchangableHydrogens : DeuteriumCalculationUtility.CalculateNumberOfScramblingHydrogens(Peptide.Sequence, Peptide.Charge);
        public int NumExchangableHydrogensScramblingForPrecursor => Molecule is Peptide ? NumExchangableHydrogensScrambling : ((RunResult)Precursor).NumExchangableHydrogensScrambling;

        /// <summary>
        /// The inverse of GetPercentDeuteration. For example, 10 exchangeable hydrogens at 50
        /// percent give 5. A zero count gives 0.
        /// </summary>
        public double GetAbsoluteDeuterationFromPercent(double percent)
        {
            // For peptide results both properties give the same count. For fragments the
            // precursor's count is used, so fragment percents share the precursor's scale.
            int div = IsPeptideRunResult ? NumExchangableHydrogens : NumExchangeableHydrogensForPrecursor;
            return div == 0 ? 0 : (div * (percent / 100));
        }

        /// <summary>
        /// Converts an absolute deuteration to a percent of exchangeable hydrogens. For example, 3
        /// deuterons over 12 hydrogens gives 100 × 0.25 = 25. A zero count returns 0 rather than
        /// dividing by zero.
        /// </summary>
        public double GetPercentDeuteration(double deuteration)
        {
            double div = IsPeptideRunResult ? NumExchangableHydrogens : NumExchangeableHydrogensForPrecursor;

            return 100 * (div == 0 ? 0 : deuteration / div);
        }

        /// <summary>
        /// Scales the plain percent by the run's labeling percent. For example, 45 percent at 90
        /// percent labeling gives 45 / 0.9 = 50.
        /// </summary>
        public double GetCorrectedPercentDeuteration(double deuteration)
        {
            double labelingPercent = (Run.Labeling.LabelingPercent / 100d);
            // A labeling percent that is zero, negative or NaN fails the > 0 test and gives 0.
            return !(labelingPercent > 0) ? 0 : (GetPercentDeuteration(deuteration) / labelingPercent);
        }

        /// <summary>
        /// Measurement types that name a percent return the labeling-corrected percent; the others
        /// return absolute deuteration. The MeasuredDeuteration type returns FittedDeuteration, not
        /// the MeasuredDeuteration property. Any other type throws NotImplementedException.
        /// </summary>
        public double GetDeuterationValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return CorrectedPercentFittedDeuteration;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return FittedDeuteration;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return CorrectedPercentRescuedFittedDeuteration;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return RescuedFittedDeuteration;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return CorrectedPercentFinalFittedDeuteration;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return FinalFittedDeuteration;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The same type mapping as GetDeuterationValue, applied to the first EX1 component.
        /// </summary>
        public double GetEx1DeuterationValue1(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return CorrectedPercentEx1FittedDeuteration1;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return Ex1FittedDeuteration1;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return CorrectedPercentEx1RescuedFittedDeuteration1;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return Ex1RescuedFittedDeuteration1;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return CorrectedPercentEx1FinalFittedDeuteration1;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return Ex1FinalFittedDeuteration1;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// The same type mapping as GetDeuterationValue, applied to the second EX1 component.
        /// </summary>
        public double GetEx1DeuterationValue2(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return CorrectedPercentEx1FittedDeuteration2;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return Ex1FittedDeuteration2;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return CorrectedPercentEx1RescuedFittedDeuteration2;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return Ex1RescuedFittedDeuteration2;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return CorrectedPercentEx1FinalFittedDeuteration2;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return Ex1FinalFittedDeuteration2;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Final types count as rescued together with the rescued types; only the two plain fitted
        /// types give false. Any other type throws NotImplementedException.
        /// </summary>
        public bool IsRescued(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return false;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return false;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return true;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return true;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return true;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return true;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs once the serializer has filled the members. The steps are ordered: the EX1 swaps
        /// come before the non-EX1 reset, so for non-EX1 results the reset values are what remain.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // Moved to deconvolution spectrum.
            if (DeconvolutedDeuterationSpectrum != null)
            {
                // This replaces whatever DeconvolutionSpectrum held whenever the older property is
                // non-null.
                DeconvolutionSpectrum = DeconvolutedDeuterationSpectrum;
            }

            // Guarantees a list so the flag loop below and callers can iterate without a null
            // check.
            if (AssessmentFlags == null)
            {
                AssessmentFlags = new List<AssessmentFlag>();
            }

            // This is becasue we need to make sure Ex1 Deuteration 1 is lower than
            // Ex1 Deuteration 2.  Before this code was added here it wasn't saved
            // like that.  Note that Ex1 is obsolete and should not have been used even
            // were it was the case.  However, it was used for a while, so it needs to
            // be corrected now that we will use it.
            if (Ex1FittedDeuteration1 > Ex1FittedDeuteration2)
            {
                var deut = Ex1FittedDeuteration1;
                Ex1FittedDeuteration1 = Ex1FittedDeuteration2;
                Ex1FittedDeuteration2 = deut;
                // The ratios swap with the deuterations so each ratio stays paired with its own
                // component; for example 8/0.3 and 4/0.7 become 4/0.7 and 8/0.3.
                var ratio = Ex1Ratio1;
                Ex1Ratio1 = Ex1Ratio2;
                Ex1Ratio2 = ratio;
            }

            // The same ordering for the deconvolution EX1 pair, which the non-EX1 reset below
            // leaves as it is.
            if (DeconvolutionEx1FittedDeuteration1 > DeconvolutionEx1FittedDeuteration2)
            {
                var deut = DeconvolutionEx1FittedDeuteration1;
                DeconvolutionEx1FittedDeuteration1 = DeconvolutionEx1FittedDeuteration2;
                DeconvolutionEx1FittedDeuteration2 = deut;
                var ratio = DeconvolutionEx1Ratio1;
                DeconvolutionEx1Ratio1 = DeconvolutionEx1Ratio2;
                DeconvolutionEx1Ratio2 = ratio;
            }

            // Fills in a window for loaded peptide results that have both bounds at 0 when the
            // peptide has a positive mobility. This uses the same start and stop rule as the
            // peptide constructor.
            if (IsPeptideRunResult && (IonMobilityStart == 0 && IonMobilityStop == 0)
                && Peptide.IonMobility > 0 && Peptide.IonMobility > 0)
            {
                IonMobilityStart = Peptide.IonMobility - Peptide.IonMobilityTolerance;
                IonMobilityStop = Peptide.IonMobility + Peptide.IonMobilityTolerance;
            }

            // A non-EX1 result is rewritten as one population: component 1 takes FittedDeuteration
            // with ratio 1, and component 2 is 0 with ratio 0.
            if (!IsEx1)
            {
                Ex1FittedDeuteration1 = FittedDeuteration;
                Ex1FittedDeuteration2 = 0;
                Ex1Ratio1 = 1;
                Ex1Ratio2 = 0;
            }
            
            // Update flags for new names
            foreach (var flag in AssessmentFlags.ToList())
            {
                // Matching is by Id only. A loaded flag with no default counterpart is kept as it
                // was.
                var replacement = AssessmentFlag.DefaultFlags.FirstOrDefault(item => item.Id == flag.Id);
                if (replacement != null)
                {
                    int index = AssessmentFlags.IndexOf(flag);
                    AssessmentFlags[index] = replacement;
                }
            }

            // Ensures a non-null bin list for callers that enumerate it directly.
            if (SelectedFragmentationBins == null)
            {
                SelectedFragmentationBins = new List<Range>();
            }
        }
    }
}
