/*
 * Holds the statistics from comparing one peptide between two protein states under one labeling.
 * There are three parallel sets, MS1, rescued and final deuteration, each with deltas, p-value, t
 * value, degrees of freedom and the counts N1 and N2. The constructor fixes the peptide, states
 * and labeling, and the statistics are filled in afterwards through public setters. The Get
 * methods take a ResultDeuterationMeasurementType and pick the matching set, so callers can read
 * any measure through one switch. Identifier and SymetricalIdentifier build string keys from the
 * four identity fields, and OnDeserialized carries older permutation fields into their newer
 * counterparts.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using SelvaTor.Core.Utility;
using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// This class represents a single comparison between two protein states
    /// for a single peptide under a single labeling condition.
    /// </summary>
    [DataContract(IsReference=true)]
    public class TwoStateDeuterationComparisonResult
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TwoStateDeuterationComparisonResult(Peptide peptide, ProteinState state1, ProteinState state2, Labeling labeling)
        {
            // The identity properties have private setters, so only this constructor and the data
            // contract serializer assign them.
            Peptide = peptide;
            ProteinState1 = state1;
            ProteinState2 = state2;
            Labeling = labeling;
        }

        [DataMember]
        public Peptide Peptide
        {
            get;
            private set;
        }

        [DataMember]
        public Labeling Labeling
        {
            get;
            private set;
        }

        [DataMember]
        public ProteinState ProteinState1
        {
            get;
            private set;
        }

        [DataMember]
        public ProteinState ProteinState2
        {
            get;
            private set;
        }

        #region MS1 Data

        /// <summary>
        /// This is the raw MS1 difference between the two states, and
        /// DeltaCorrectedPercentDeuteration holds its percent-corrected counterpart. GetDeltaValue
        /// is the only accessor that tells the two apart.
        /// </summary>
        [DataMember]
        public double DeltaDeuteration
        {
            get;
            set;
        }

        [DataMember]
        public double DeltaCorrectedPercentDeuteration
        {
            get;
            set;
        }

        /// <summary>
        /// In the Get methods, PValue, DegreesOfFreedom, TTestValue, N1 and N2 serve both the
        /// measured and the percent-corrected MS1 types.
        /// </summary>
        [DataMember]
        public double PValue
        {
            get;
            set;
        }

        [DataMember]
        public int DegreesOfFreedom
        {
            get;
            set;
        }

        [DataMember]
        public double TTestValue
        {
            get;
            set;
        }

        /// <summary>
        /// N1 and N2 are typed double, and IsValid compares each of them against 1.0.
        /// </summary>
        [DataMember]
        public double N1
        {
            get;
            set;
        }

        [DataMember]
        public double N2
        {
            get;
            set;
        }        
        #endregion

        #region Rescued Deuteration Data

        /// <summary>
        /// The rescued set mirrors the MS1 set member for member and is read by the Get methods for
        /// the two rescued types.
        /// </summary>
        [DataMember]
        public double DeltaRescuedDeuteration
        {
            get;
            set;
        }

        [DataMember]
        public double DeltaCorrectedPercentRescuedDeuteration
        {
            get;
            set;
        }

        [DataMember]
        public double PValueRescued
        {
            get;
            set;
        }

        [DataMember]
        public int DegreesOfFreedomRescued
        {
            get;
            set;
        }

        [DataMember]
        public double TTestValueRescued
        {
            get;
            set;
        }

        [DataMember]
        public double N1Rescued
        {
            get;
            set;
        }

        [DataMember]
        public double N2Rescued
        {
            get;
            set;
        }
        #endregion

        #region Final Deuteration Data

        /// <summary>
        /// The final set mirrors the MS1 set and is read by the Get methods for the two final
        /// types.
        /// </summary>
        [DataMember]
        public double DeltaFinalDeuteration
        {
            get;
            set;
        }

        [DataMember]
        public double DeltaCorrectedPercentFinalDeuteration
        {
            get;
            set;
        }

        [DataMember]
        public double PValueFinal
        {
            get;
            set;
        }

        [DataMember]
        public int DegreesOfFreedomFinal
        {
            get;
            set;
        }

        [DataMember]
        public double TTestValueFinal
        {
            get;
            set;
        }

        [DataMember]
        public double N1Final
        {
            get;
            set;
        }

        [DataMember]
        public double N2Final
        {
            get;
            set;
        }        
        #endregion

        #region Permutations for rescued data

        /// <summary>
        /// This member is obsolete but still serialized, so older files keep loading.
        /// OnDeserialized copies it into RescuedPermutationsDifferenceMean when the newer pair is
        /// empty.
        /// </summary>
        [DataMember]
        [Obsolete("Use RescuedPermutationsDeuterationMean instead")]
        public double RescuedDifferenceMean
        {
            get;
            set;
        }

        [DataMember]
        [Obsolete("Use RescuedPermutationsDeuterationStandardDeviation instead")]
        public double RescuedDifferenceStandardDeviation
        {
            get;
            set;
        }

        /// <summary>
        /// When this value and its standard deviation partner are both zero, they are treated as
        /// never stored, which triggers the fallback in OnDeserialized.
        /// </summary>
        [DataMember]
        public double RescuedPermutationsDifferenceMean
        {
            get;
            set;
        }

        [DataMember]
        public double RescuedPermutationsDifferenceStandardDeviation
        {
            get;
            set;
        }

        /// <summary>
        /// This property has no DataMember attribute, so the data contract does not serialize it,
        /// and it is null after loading unless set again.
        /// </summary>
        public Dictionary<string, TTestResult> RescuedPermutations
        {
            get;
            set;
        }

        #endregion

        public string Identifier
        {
            get
            {
                // This key depends on state order. For example, peptide 12, states Apo and Holo
                // and labeling 30s give 12|Apo|Holo|30s, and swapping the states gives a different
                // key.
                return String.Format("{0}|{1}|{2}|{3}", Peptide.Id, ProteinState1.Name, ProteinState2.Name, Labeling.Name);
            }
        }


        public string SymetricalIdentifier
        {
            get
            {
                string state1 = ProteinState1.Name;
                string state2 = ProteinState2.Name;

                // State names are put in CompareTo order, so Holo vs Apo and Apo vs Holo both
                // yield 12|Apo|Holo|30s. String.CompareTo is culture-sensitive, so the order
                // follows the current culture.
                if (state1.CompareTo(state2) > 0)
                {
                    string tmp = state1;

                    state1 = state2;
                    state2 = tmp;
                }

                return String.Format("{0}|{1}|{2}|{3}", Peptide.Id, state1, state2, Labeling.Name);
            }
        }

        public double OneMinusP
        {
            get
            {
                // This is the complement of the p-value: a p of 0.03 gives 0.97, so larger values
                // go with smaller p-values.
                return 1.0D - PValue;
            }
        }

        public double OneMinusPRescued
        {
            get
            {
                return 1.0D - PValueRescued;
            }
        }

        public double OneMinusPFinal
        {
            get
            {
                return 1.0D - PValueFinal;
            }
        }

        /// <summary>
        /// Returns true if both protein states measured N1 and N2 > 1
        /// </summary>
        public bool IsValid
        {
            get
            {
                // The comparison is strict, so a state whose N is exactly 1 makes the MS1
                // comparison invalid.
                return N1 > 1.0D && N2 > 1.0D;
            }
        }

        /// <summary>
        /// Returns true if both protein states measured N1 and N2 > 1
        /// </summary>
        public bool IsValidRescued
        {
            get
            {
                return N1Rescued > 1.0D && N2Rescued > 1.0D;
            }
        }

        /// <summary>
        /// Returns true if both protein states measured N1 and N2 > 1
        /// </summary>
        public bool IsValidFinal
        {
            get
            {
                return N1Final > 1.0D && N2Final > 1.0D;
            }
        }

        /// <summary>
        /// Measured and percent-corrected members of each group map to the same statistic here and
        /// in the Get methods below. Any value outside the six named enum members throws
        /// NotImplementedException.
        /// </summary>
        public double GetTTestValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return TTestValue;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return TTestValueRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return TTestValueFinal;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Returns the selected int field widened to double.
        /// </summary>
        public double GetDegreesOfFreedom(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return DegreesOfFreedom;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return DegreesOfFreedomRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return DegreesOfFreedomFinal;
                default:
                    throw new NotImplementedException();
            }
        }

        public double GetN1(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return N1;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return N1Rescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return N1Final;
                default:
                    throw new NotImplementedException();
            }
        }

        public double GetN2(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return N2;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return N2Rescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return N2Final;
                default:
                    throw new NotImplementedException();
            }
        }

        public double GetPValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return PValue;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return PValueRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return PValueFinal;
                default:
                    throw new NotImplementedException();
            }
        }

        public double GetOneMinusP(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return OneMinusP;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return OneMinusPRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return OneMinusPFinal;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Unlike the other Get methods, this one maps each of the six types to its own delta.
        /// </summary>
        public double GetDeltaValue(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return DeltaCorrectedPercentDeuteration;
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                    return DeltaDeuteration;
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return DeltaCorrectedPercentRescuedDeuteration;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                    return DeltaRescuedDeuteration;
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return DeltaCorrectedPercentFinalDeuteration;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                    return DeltaFinalDeuteration;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Delegates to the validity property of the type's group, so the rule that both N values
        /// must exceed 1 is applied per group.
        /// </summary>
        public bool GetIsValid(ResultDeuterationMeasurementType type)
        {
            switch (type)
            {
                case ResultDeuterationMeasurementType.MeasuredDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedDeuteration:
                    return IsValid;
                case ResultDeuterationMeasurementType.RescuedDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedRescuedDeuteration:
                    return IsValidRescued;
                case ResultDeuterationMeasurementType.FinalDeuteration:
                case ResultDeuterationMeasurementType.PercentCorrectedFinalDeuteration:
                    return IsValidFinal;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Runs after the data contract serializer has filled the members.
        /// </summary>
        [OnDeserialized]
        public void OnDeserialized(StreamingContext context)
        {
            // Older files only stored RescuedDifferenceMean and RescuedDifferenceStandardDeviation.
            // When the newer permutation values are missing, fall back to the older ones.
            if (RescuedPermutationsDifferenceMean == 0.0D && RescuedPermutationsDifferenceStandardDeviation == 0.0D)
            {
                // The values are copied only when an older value is nonzero, so a record whose
                // values are all zero is left as it is.
                if (RescuedDifferenceMean != 0.0D || RescuedDifferenceStandardDeviation != 0.0D)
                {
                    RescuedPermutationsDifferenceMean = RescuedDifferenceMean;
                    RescuedPermutationsDifferenceStandardDeviation = RescuedDifferenceStandardDeviation; 
                }
            }
        }
    }
}
