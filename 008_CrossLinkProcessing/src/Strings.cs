/*
 * Holds string constants whose values come from nameof, so each key's text always equals its
 * constant's identifier.
 */
namespace CrossLink.Processing
{
    /// <summary>
    /// Container class for string constants
    /// </summary>
    internal static class Strings
    {
        public const string PrecursorCountMap = nameof(PrecursorCountMap);
        public const string FragmentCountMap = nameof(FragmentCountMap);
        public const string PeakCountMap = nameof(PeakCountMap);
        public const string ScoringCountData = nameof(ScoringCountData);
    }
}
