/*
 * Describes findings about a transition group's data as unchanging triples of name, description
 * and impact, with two shared instances for missing parent or fragment peaks.
 */
namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// A finding about a transition group's data, with how much it weighs.
    /// </summary>
    public class AssessmentFlag
    {
        public static readonly AssessmentFlag NoParentPeaks = new AssessmentFlag("No parent peaks", "The parent chromatogram has no peak within the peak group's boundaries.", AssessmentFlagImpact.Major);

        /// <summary>
        /// A missing fragment peak rates Critical, while a missing parent peak rates only Major.
        /// </summary>
        public static readonly AssessmentFlag NoFragmentPeaks = new AssessmentFlag("No fragment peaks", "No fragment chromatogram has a peak within the peak group's boundaries.", AssessmentFlagImpact.Critical);

        public AssessmentFlag(string name, string description, AssessmentFlagImpact impact)
        {
            Name = name;
            Description = description;
            Impact = impact;
        }

        public string Name { get; }

        public string Description { get; }

        public AssessmentFlagImpact Impact { get; }

        /// <summary>
        /// Text conversion gives just the name, without the description or impact.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
