/*
 * Aggregates the per-replicate RunResult values for one peptide, protein state and labeling into
 * counts, averages and standard deviations. Three filtered views of ReplicateResults (valid,
 * rescued and final) feed matching count, average and deviation properties, and each of those
 * returns NaN when its view is empty. The methods at the end use a
 * ResultDeuterationMeasurementType to pick one of these views or statistics, and GetExValues
 * splits runs flagged IsEx1 into two value series. Every statistic is recomputed from the current
 * list on each read, so nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using HXApp.Core.Processing;
using HXApp.Core.Utility;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Serialization;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// IsReference = true makes the serializer write each instance once and refer back to it, so
    /// shared Peptide, Labeling and ProteinState objects keep their identity.
    /// </summary>
    [DataContract(IsReference = true)]
    public class DeuterationResult : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Creates the flag list for objects built in code. A DataContractSerializer builds
        /// instances without running constructors, so on read the list comes from the stored data
        /// instead.
        /// </summary>
        public DeuterationResult()
        {
            AssessmentFlags = new List<AssessmentFlag>();
        }

        /// <summary>
        /// ReplicateResults holds the caller's list itself, so later changes to that list show up
        /// in every statistic below.
        /// </summary>
        public DeuterationResult(Peptide peptide, ProteinState proteinState, Labeling labeling, List<RunResult> replicateResults)
            : this()
        {
            Peptide = peptide;
            ProteinState = proteinState;
            Labeling = labeling;

            ReplicateResults = replicateResults;
        }

        /// <summary>
        /// Order values fix the element sequence in the serialized form. RescuedPermutations,
        /// ScramblingDelta and MonoScramblingDelta have no DataMember, so they are not written.
        /// </summary>
        [DataMember(Order = 1)]
        public Peptide Peptide { get; private set; }

        [DataMember(Order = 2)]
        public Labeling Labeling { get; private set; }

        [DataMember(Order = 3)]
        public ProteinState ProteinState { get; private set; }

        [DataMember(Order = 15)]
        public List<RunResult> ReplicateResults { get; private set; }

        [DataMember(Order = 16)]
        public List<AssessmentFlag> AssessmentFlags { get; private set; }

        [DataMember(Order = 17)]
        public double RescuedPermutationsDeuterationMean { get; set; }

        [DataMember(Order = 18)]
        public double RescuedPermutationsDeuterationStandardDeviation { get; set; }

        /// <summary>
        /// Each string key maps to a Mean and a Total. The dictionary is not serialized and stays
        /// null until it is set.
        /// </summary>
        public Dictionary<string, (double Mean, double Total)> RescuedPermutations { get; set; }

        /// <summary>
        /// Cross-experiment recalibration checks: the two-sigma minus the one-sigma permutation
        /// average, and the one-sigma average minus the MS1 average.
        /// </summary>
        public double ScramblingDelta { get; set; }

        /// <summary>
        /// Also has no DataMember, so both deltas are lost when the object is serialized.
        /// </summary>
        public double MonoScramblingDelta { get; set; }

        /// <summary>
        /// Returns the largest NumExchangableHydrogens across replicates, so counts of 10 and 12
        /// give 12. With an empty list the value is computed from the peptide sequence instead,
        /// passing true to the utility.
        /// </summary>
        public int NumExchangeableHydrogens
        {
            get
            {
                return this.ReplicateResults.Any() ? this.ReplicateResults.Max(item => item.NumExchangableHydrogens) : DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(this.Peptide.Sequence, true);
            }
        }

        /// <summary>
        /// Keeps only runs marked IsUsedInCalculation that also have a fitted value. The rescued
        /// and final views below test for NaN only, so a run excluded here can still count there.
        /// Each view is a lazy query that runs again on every enumeration, and it is null when
        /// ReplicateResults is null.
        /// </summary>
        public IEnumerable<RunResult> ValidResults
        {
            get
            {
                return this.ReplicateResults?.Where(runResult => runResult.IsUsedInCalculation && !double.IsNaN(runResult.FittedDeuteration));
            }
        }

        public IEnumerable<RunResult> ValidRescuedResults
        {
            get
            {
                return this.ReplicateResults?.Where(runResult => !double.IsNaN(runResult.RescuedFittedDeuteration));
            }
        }

        public IEnumerable<RunResult> ValidFinalResults
        {
            get
            {
                return this.ReplicateResults?.Where(runResult => !double.IsNaN(runResult.FinalFittedDeuteration));
            }
        }

        /// <summary>
        /// Counts ValidResults and gives 0 instead of null when there are no replicates. The
        /// statistics below test this count first because Enumerable.Average throws on an empty
        /// sequence.
        /// </summary>
        public int NValue
        {
            get
            {
                return this.ValidResults?.Count() ?? 0;
            }
        }

        public int NValueRescued
        {
            get
            {
                return this.ValidRescuedResults?.Count() ?? 0;
            }
        }

        public int NValueFinal
        {
            get
            {
                return this.ValidFinalResults?.Count() ?? 0;
            }
        }

        /// <summary>
        /// For example, fitted values 3.0, 4.0 and NaN give NValue 2 and an average of 3.5. With no
        /// valid runs the result is NaN.
        /// </summary>
        public double FittedDeuterationAverage
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.Average(runResult => runResult.FittedDeuteration);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// The deviation is taken over the same runs that feed FittedDeuterationAverage, using the
        /// StdDev extension.
        /// </summary>
        public double FittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.StdDev(runResult => runResult.FittedDeuteration);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// Uses the ValidResults filter, which does not check this field. A run with a fitted value
        /// but a NaN corrected percent still enters the average and makes it NaN.
        /// </summary>
        public double CorrectedPercentFittedDeuterationAverage
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.Average(runResult => runResult.CorrectedPercentFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double CorrectedPercentFittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.StdDev(runResult => runResult.CorrectedPercentFittedDeuteration); ;
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// Guarded by NValueRescued, so rescued statistics can cover runs that ValidResults leaves
        /// out.
        /// </summary>
        public double RescuedFittedDeuterationAverage
        {
            get
            {
                if (this.NValueRescued >= 1)
                {
                    return this.ValidRescuedResults.Average(runResult => runResult.RescuedFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double RescuedFittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValueRescued >= 1)
                {
                    return this.ValidRescuedResults.StdDev(runResult => runResult.RescuedFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double CorrectedPercentRescuedFittedDeuterationAverage
        {
            get
            {
                if (this.NValueRescued >= 1)
                {
                    return this.ValidRescuedResults.Average(runResult => runResult.CorrectedPercentRescuedFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double CorrectedPercentRescuedFittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValueRescued >= 1)
                {
                    return this.ValidRescuedResults.StdDev(runResult => runResult.CorrectedPercentRescuedFittedDeuteration);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// The final statistics work like the rescued ones but filter on FinalFittedDeuteration.
        /// </summary>
        public double FinalFittedDeuterationAverage
        {
            get
            {
                if (this.NValueFinal >= 1)
                {
                    return this.ValidFinalResults.Average(runResult => runResult.FinalFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double FinalFittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValueFinal >= 1)
                {
                    return this.ValidFinalResults.StdDev(runResult => runResult.FinalFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double CorrectedPercentFinalFittedDeuterationAverage
        {
            get
            {
                if (this.NValueFinal >= 1)
                {
                    return this.ValidFinalResults.Average(runResult => runResult.CorrectedPercentFinalFittedDeuteration);
                }

                return double.NaN;
            }
        }

        public double CorrectedPercentFinalFittedDeuterationStandardDeviation
        {
            get
            {
                if (this.NValueFinal >= 1)
                {
                    return this.ValidFinalResults.StdDev(runResult => runResult.CorrectedPercentFinalFittedDeuteration);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// Averages each run's FittedAverageMass over ValidResults, so it shares its sample count
        /// with the fitted deuteration values.
        /// </summary>
        public double FittedCentroidMassAverage
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.Average(runResult => runResult.FittedAverageMass);
                }

                return double.NaN;
            }
        }

        public double FittedCentroidMassStandardDeviation
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.StdDev(runResult => runResult.FittedAverageMass);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// Averaged over valid runs only, so it is NaN when no run is valid.
        /// </summary>
        public double TheoreticalCentroidMass
        {
            get
            {
                if (this.NValue >= 1)
                {
                    return this.ValidResults.Average(runResult => runResult.TheoreticalAverageMass);
                }

                return double.NaN;
            }
        }

        /// <summary>
        /// Returns six values in order: the average of the first series, the average of the second,
        /// their two deviations, and the average weight of each. Returns null when the chosen view
        /// has no runs.
        /// </summary>
        public Tuple<double, double, double, double, double, double> GetExValues(ResultDeuterationMeasurementType type)
        {
            var validRunResults = this.GetValidRunResults(type);

            if (!validRunResults.Any())
            {
                return null;
            }

            var values1 = new List<double>();
            var weights1 = new List<double>();
            var values2 = new List<double>();
            var weights2 = new List<double>();

            // An Ex1 run adds one value to each series, with its ratios as weights. Any other run
            // adds one value to the first series with weight 1. For example, a plain run at 5 plus
            // an Ex1 run at 3 and 7 with ratios 0.4 and 0.6 give series [5, 3] and [7], with
            // weights [1, 0.4] and [0.6].
            foreach (var runResult in validRunResults)
            {
                if (runResult.IsEx1)
                {
                    values1.Add(runResult.GetEx1DeuterationValue1(type));
                    weights1.Add(runResult.Ex1Ratio1);

                    values2.Add(runResult.GetEx1DeuterationValue2(type));
                    weights2.Add(runResult.Ex1Ratio2);
                }
                else
                {
                    values1.Add(runResult.GetDeuterationValue(type));
                    weights1.Add(1.0);
                }
            }

            // Weights are only averaged and are never applied to the values. Without any Ex1 run,
            // the second average and weight copy the first and its deviation is NaN. In the
            // example above, the averages are 4 and 7 and the weight averages are 0.7 and 0.6.
            var hasSecondValue = values2.Any();

            var average1 = values1.Average();
            var average2 = hasSecondValue ? values2.Average() : average1;
            var averageWeights1 = weights1.Average();
            var averageWeights2 = hasSecondValue ? weights2.Average() : averageWeights1;

            var sd1 = MathUtility.GetStandardDeviation(values1);
            var sd2 = hasSecondValue ? MathUtility.GetStandardDeviation(values2) : double.NaN;

            return new Tuple<double, double, double, double, double, double>(average1, average2, sd1, sd2, averageWeights1, averageWeights2);
        }

        /// <summary>
        /// Measured and percent-corrected types share one filter, and so do the rescued pair and
        /// the final pair. GetAverageValue, GetErrorValue and GetNValue follow the same grouping,
        /// so a new enum member needs a case in all four or they throw NotImplementedException.
        /// </summary>
        public IEnumerable<RunResult> GetValidRunResults(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return this.ValidResults;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return this.ValidResults;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return this.ValidRescuedResults;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return this.ValidRescuedResults;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return this.ValidFinalResults;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return this.ValidFinalResults;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Selects the average property whose filter matches the view that GetValidRunResults
        /// returns for the same type.
        /// </summary>
        public double GetAverageValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return this.CorrectedPercentFittedDeuterationAverage;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return this.FittedDeuterationAverage;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return this.CorrectedPercentRescuedFittedDeuterationAverage;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return this.RescuedFittedDeuterationAverage;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return this.CorrectedPercentFinalFittedDeuterationAverage;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return this.FinalFittedDeuterationAverage;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Selects the standard deviation that belongs to the average GetAverageValue returns for
        /// this type.
        /// </summary>
        public double GetErrorValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return this.CorrectedPercentFittedDeuterationStandardDeviation;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return this.FittedDeuterationStandardDeviation;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return this.CorrectedPercentRescuedFittedDeuterationStandardDeviation;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return this.RescuedFittedDeuterationStandardDeviation;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return this.CorrectedPercentFinalFittedDeuterationStandardDeviation;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return this.FinalFittedDeuterationStandardDeviation;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the size of the same view that GetAverageValue and GetErrorValue draw on for
        /// this type.
        /// </summary>
        public int GetNValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return this.NValue;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return this.NValueRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return this.NValueFinal;
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
