/*
 * Ranks how severe an assessment flag is, from None (0) to Critical (4).
 */
namespace CLApp.Core.Processing
{
    public enum AssessmentFlagImpact
    {
        None = 0,
        Minor = 1,
        Average = 2,
        Major = 3,
        Critical = 4
    }
}
