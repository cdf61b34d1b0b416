/*
 * Impact levels are declared in order, so their values run from None at 0 to Critical at 4.
 */
namespace OpenDIA.Core.Domain
{
    public enum AssessmentFlagImpact
    {
        None,
        Minor,
        Average,
        Major,
        Critical
    }
}
