/*
 * Defines a fixed set of named assessment flags that describe evidence for or against a cross-link
 * candidate, each with a heading, a longer explanation and an impact level. The flags are static
 * instances exposed through getter-only properties, so every reference to one flag shares the same
 * object. The class is a data contract with IsReference set, so a flag referenced many times in
 * one serialized graph is written once and then referenced. Name, Description and Impact can only
 * be set inside the class, which the static initializers below do through object-initializer
 * syntax.
 */
using System.Runtime.Serialization;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    [DataContract(IsReference = true)]
    public class AssessmentFlag
    {
        [DataMember(Order = 1)]
        public string Name { get; private set; }

        [DataMember(Order=2)]
        public string Description { get; private set; }

        [DataMember(Order = 3)]
        public AssessmentFlagImpact Impact { get; private set; }

        /// <summary>
        /// Parameterless constructor leaves all three members unset; the static flags fill them
        /// through initializers, which can reach the private setters because they run inside the
        /// class.
        /// </summary>
        public AssessmentFlag()
        {
            
        }

        #region candidate flags

        /// <summary>
        /// Each property below is created once when the class is first used and then returned
        /// unchanged, so reference equality can identify a flag.
        /// </summary>
        public static AssessmentFlag CleavedDDPresent { get; } = new AssessmentFlag
        {
            Name = "The expected doublet of doublets formed by linker cleavage was observed.",
            Description = "All expected linker tagged ions were observed.",
            Impact = AssessmentFlagImpact.VeryPositive
        };

        public static AssessmentFlag MajorPeakFilterReward { get; } = new AssessmentFlag
        {
            Name = "Fragments account for several of the most intense peaks in the spectrum.",
            Description = "Several annotated peaks are among the most intense peaks.",
            Impact = AssessmentFlagImpact.Positive
        };

        public static AssessmentFlag CleavedLinkParentIonReward { get; } = new AssessmentFlag
        {
            Name = "A parent-ion tagged by a cleaved-linker modification was observed which is complementary to this identification.",
            Description = "A linker-tagged parent ion was observed, which is highly suggestive of a crosslink",
            Impact = AssessmentFlagImpact.Positive
        };

        /// <summary>
        /// Impact levels in this region run from VeryPositive and Positive for supporting evidence
        /// through Minor and Average up to Major and Critical for weak or missing evidence.
        /// </summary>
        public static AssessmentFlag GenericNoContiguousFragments { get; } = new AssessmentFlag
        {
            Name = "Does not contain a sufficient contiguous fragments.",
            Description =
                "The peptide does not contain any continuous sequences of fragments. Continuous sequences of fragments are considered preferable for identification purposes to spurious fragments.",
            Impact = AssessmentFlagImpact.Minor
        };

        /// <summary>
        /// GenericHasConflicts and GenericHasHighScoringConflicts describe the same situation; the
        /// high-scoring variant carries the heavier Average impact instead of Minor.
        /// </summary>
        public static AssessmentFlag GenericHasConflicts { get; } = new AssessmentFlag
        {
            Name = "Other candidates claim the same MS and MS/MS data.",
            Description =
                "There are other candidates which can have possible validity based on the same MS and MS/MS data. Check the top left side of the validation view to view the conflicts. You can right-click 'Navigate' to jump directly to that candidate.",
            Impact = AssessmentFlagImpact.Minor
        };

        public static AssessmentFlag GenericHasHighScoringConflicts { get; } = new AssessmentFlag
        {
            Name = "Other higher-scoring candidates claim the same MS and MS/MS data.",
            Description =
                "There are other candidates which can have reasonably strong validity based on the same MS and MS/MS data. Check the top left side of the validation view to view the conflicts. You can right-click 'Navigate' to jump directly to that candidate.",
            Impact = AssessmentFlagImpact.Average
        };
            
        public static AssessmentFlag GenericMissingFragmentsOneSideFlag { get; } = new AssessmentFlag
        {
            Name = "Does not contain fragments spanning both ends of the sequence.",
            Description =
                "Fragments do not cover both ends of the peptide. There is the possibility that another peptide which shares one side of the sequence with a similar m/z is a more likely candidate.",
            Impact = AssessmentFlagImpact.Average
        };

        /// <summary>
        /// GenericCrossLinkPeptideLowOnFragments and GenericCrossLinkPeptideMissingFragments form a
        /// pair: weak fragment evidence on one peptide is Major, while no fragment evidence at all
        /// is Critical.
        /// </summary>
        public static AssessmentFlag GenericCrossLinkPeptideLowOnFragments { get;} = new AssessmentFlag
        {
            Name = "One of the cross-link peptides has insufficient fragment evidence.",
            Description = "One of the cross-link peptides do not present strong fragment evidence. There is a possibility that another cross-linked candidate which contains the same 'good' peptide with similar m/z is a more likely candidate.",
            Impact = AssessmentFlagImpact.Major
        };

        public static AssessmentFlag GenericCrossLinkPeptideMissingFragments { get;} = new AssessmentFlag
        {
            Name = "One of the cross-link peptides has no fragment evidence.",
            Description = "One of the cross-link peptides is missing fragment data completely. There is a strong possibility that another cross-linked candidate which contains the same 'good' peptide with similar m/z is a the actual candidate.",
            Impact = AssessmentFlagImpact.Critical
        };

        #endregion
    }
}
