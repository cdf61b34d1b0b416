/*
 * Defines a fixed catalogue of twelve assessment flags, each pairing a numeric Id with a short
 * name, a longer description and an impact level, and exposes them both as named static properties
 * and through the DefaultFlags list. All instances are built once by the static constructor, which
 * the runtime runs before the first access to any static member, so every caller reading
 * TooFewPeaks or DefaultFlags gets the same objects. The private setters leave assignment to the
 * object initializers here and to data-contract deserialization, which fills the DataMember
 * properties in their declared Order.
 */
using SelvaTor.Core.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace HXApp.Core.Processing
{
    /// <summary>
    /// IsReference makes the serializer write each flag once per object graph and emit references
    /// for repeats, so a flag shared by many results keeps a single identity within a serialized
    /// graph.
    /// </summary>
    [DataContract(IsReference = true)]
    public class AssessmentFlag : DerivableDataContractReferenceBase
    {
        /// <summary>
        /// Orders 0 to 3 fix the member sequence in the serialized form; renumbering them changes
        /// the layout that previously written data used.
        /// </summary>
        [DataMember(Order = 0)]
        public int Id { get; private set; }

        [DataMember(Order = 1)]
        public string Name { get; private set; }

        [DataMember(Order = 2)]
        public string Description { get; private set; }

        [DataMember(Order = 3)]
        public AssessmentFlagImpact Impact { get; private set; }

        /// <summary>
        /// Backed by an array, so Add or Remove through this IList throws NotSupportedException,
        /// although the indexer can still replace an entry.
        /// </summary>
        public static IList<AssessmentFlag> DefaultFlags { get; }

        public static AssessmentFlag TooFewPeaks { get; }
        public static AssessmentFlag SingleBinomialPoorFit { get; }
        public static AssessmentFlag SingleBinomialVeryPoorFit { get; }
        public static AssessmentFlag SingleBinomialNoFit { get; }
        public static AssessmentFlag OverMaximumPercentDeuteration { get; }
        public static AssessmentFlag LargeStandardDeviation { get; }
        public static AssessmentFlag LargeDifferenceBetweenMS1AndMS2PercentDeuteration { get; }
        public static AssessmentFlag FragmentationWindowEdging { get; }
        public static AssessmentFlag MultipleFragmentationWindows { get; }
        public static AssessmentFlag PoorQualityMS2Data { get; }
        public static AssessmentFlag PoorQualityMS2DataNotMajor { get; }
        public static AssessmentFlag NotEnoughReplicates { get; }


        /// <summary>
        /// Every named flag is created before DefaultFlags is assembled; building the array first
        /// would capture nulls, because the properties are still unassigned at that point.
        /// </summary>
        static AssessmentFlag()
        {
            TooFewPeaks = new AssessmentFlag
            {
                Id = 1,
                Name = "Too few peaks selected.",
                Description = "There are not enough peaks selected to accurately determine goodness of fit.",
                Impact = AssessmentFlagImpact.Critical
            };

            // Poor and very poor fit share the same cause text and differ only in wording and
            // impact, Average here versus Major for Id 3.
            SingleBinomialPoorFit = new AssessmentFlag()
            {
                Id = 2,
                Name = "Poor fit to the chosen model.",
                Description = "The binomial expansion fits the observed data poorly. This can either be because the data does not match or because a it is an EX1 profile which requires a double binomial fit.",
                Impact = AssessmentFlagImpact.Average
            };

            SingleBinomialVeryPoorFit = new AssessmentFlag()
            {
                Id = 3,
                Name = "Very Poor fit to the chosen model.",
                Description = "The binomial expansion poorly fits the observed data. This can either be because the data does not match or because a it is an EX1 profile which requires a double binomial fit.",
                Impact = AssessmentFlagImpact.Major
            };

            // Critical impact, the same level as TooFewPeaks.
            SingleBinomialNoFit = new AssessmentFlag()
            {
                Id = 4,
                Name = "Cannot fit binomial to data",
                Description = "The data does not have sufficient peak information to assign a binomial fit.",
                Impact = AssessmentFlagImpact.Critical
            };

            OverMaximumPercentDeuteration = new AssessmentFlag()
            {
                Id = 5,
                Name = ">100% corrected deuteration.",
                Description = "The % corrected deuteration value is above 100%. This may be caused by incorrect peak assignments or overlapping profiles.",
                Impact = AssessmentFlagImpact.Average
            };

            LargeStandardDeviation = new AssessmentFlag()
            {
                Id = 6,
                Name = "High error across replicates.",
                Description = "The standard deviation of the % deuteration is high across replicates for at least one state/labeling pair.",
                Impact = AssessmentFlagImpact.Major
            };

            // Ids 7, 8 and 9 are the only flags at Info impact.
            LargeDifferenceBetweenMS1AndMS2PercentDeuteration = new AssessmentFlag()
            {
                Id = 7,
                Name = "Large difference between MS1 and MS2 deuteration",
                Description = "The difference between MS1 %D and MS2 %D is greater than the threshold set during processing.",
                Impact = AssessmentFlagImpact.Info
            };

            FragmentationWindowEdging = new AssessmentFlag()
            {
                Id = 8,
                Name = "Potential edging effects during fragmentation.",
                Description = "The peptide is near a fragmentation bin edge. Depending on the bin selected, its MS2 data may have missing intensity.",
                Impact = AssessmentFlagImpact.Info
            };

            MultipleFragmentationWindows = new AssessmentFlag()
            {
                Id = 9,
                Name = "MS2 data uses a sum of multiple fragmentation bins.",
                Description = "Having more than one fragmentation bin selected can result in intensity artefacts in MS2, especially if the bins have significant area of overlap.",
                Impact = AssessmentFlagImpact.Info
            };

            // This Major flag and PoorQualityMS2DataNotMajor (Id 11, Average) carry the same MS2
            // complaint; the second adds that MS1 is used instead.
            PoorQualityMS2Data = new AssessmentFlag()
            {
                Id = 10,
                Name = "Poor quality MS2 data.",
                Description = "The MS2 data is not sufficient for a high-quality %D measurement (lack of fragments, poor fit to deuteration model).",
                Impact = AssessmentFlagImpact.Major
            };

            PoorQualityMS2DataNotMajor = new AssessmentFlag()
            {
                Id = 11,
                Name = "Poor quality MS2 data. Using MS1 instead.",
                Description = "The MS2 data is not sufficient for a high-quality %D measurement (lack of fragments, poor fit to deuteration model). Using MS1 instead.",
                Impact = AssessmentFlagImpact.Average
            };

            NotEnoughReplicates = new AssessmentFlag()
            {
                Id = 12,
                Name = "Not enough replicates for a timepoint/state.",
                Description = "A minimum of 2 replicates are needed to calculate state differences in a significant way.",
                Impact = AssessmentFlagImpact.Major
            };

            // Listed in Id order, so DefaultFlags[i] has Id i + 1; for example index 11 is
            // NotEnoughReplicates with Id 12.
            DefaultFlags = new[]
            {
                TooFewPeaks,
                SingleBinomialPoorFit,
                SingleBinomialVeryPoorFit,
                SingleBinomialNoFit,
                OverMaximumPercentDeuteration,
                LargeStandardDeviation,
                LargeDifferenceBetweenMS1AndMS2PercentDeuteration,
                FragmentationWindowEdging,
                MultipleFragmentationWindows,
                PoorQualityMS2Data,
                PoorQualityMS2DataNotMajor,
                NotEnoughReplicates
            };

        }

    }
}
