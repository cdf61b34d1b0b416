/*
 * Defines named quality flags, each with a display name, a description and an impact level, as a
 * fixed set of shared static instances. The properties have private setters, so only the object
 * initializers inside this class assign them, and other code reads and compares the ready-made
 * instances. IsReference keeps a flag's identity when serialized, so one flag attached in many
 * places is written once.
 */
using System.Runtime.Serialization;

namespace CLApp.Core.Processing
{
    [DataContract(IsReference = true)]
    public class AssessmentFlag
    {
        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public string Description { get; private set; }

        [DataMember]
        public AssessmentFlagImpact Impact { get; private set; }

        /// <summary>
        /// A getter-only property with an initializer, so every read returns this same instance.
        /// </summary>
        public static AssessmentFlag NoUnlabelled { get; } = new AssessmentFlag
        {
            Name = "Missing no-label XIC selection",
            Description = "There is no selected XIC area representing no label species.",
            Impact = AssessmentFlagImpact.Critical
        };

        public static AssessmentFlag NoLabelled { get; } = new AssessmentFlag
        {
            Name = "Missing 1-label XIC selection",
            Description = "There is no selected XIC area representing 1-label species.",
            Impact = AssessmentFlagImpact.Critical
        };

        public static AssessmentFlag NoLabelledPSMs { get; } = new AssessmentFlag
        {
            Name = "No PSMs for 1-label",
            Description = "There are no 1-label PSMs selection to calculate per-residue labeling.",
            Impact = AssessmentFlagImpact.Critical
        };

        /// <summary>
        /// The 20% figure appears only in the text; this class computes no coverage itself.
        /// </summary>
        public static AssessmentFlag FragmentCoverage { get; } = new AssessmentFlag
        {
            Name = "Sparse fragment coverage",
            Description = "There is fewer than 20% fragment coverage for the given sequence.",
            Impact = AssessmentFlagImpact.Average
        };

        public static AssessmentFlag Imputed { get; } = new AssessmentFlag
        {
            Name = "Imputed fragment(s)",
            Description = "There is one or more fragments which have been imputed.",
            Impact = AssessmentFlagImpact.Minor
        };
    }
}
