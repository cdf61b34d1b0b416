/*
 * Ranks assessment flag impact from Info to Critical, with each value doubling the previous one.
 */
namespace HXApp.Core.Processing
{
    public enum AssessmentFlagImpact
    {
        Info = 1,
        Minor = 2,
        Average = 4,
        Major = 8,
        Critical = 16        
    }
}
