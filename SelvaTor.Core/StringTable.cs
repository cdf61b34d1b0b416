namespace SelvaTor.Core
{
    /// <summary>
    /// Fixed strings shared by the data providers and their callers.
    /// </summary>
    public static class StringTable
    {
        /// <summary>
        /// The MS level of survey (precursor) scans.
        /// </summary>
        public const string MS1TermString = "1";

        /// <summary>
        /// The MS level of fragment scans.
        /// </summary>
        public const string MS2TermString = "2";
    }
}
