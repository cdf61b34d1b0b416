namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Global definitions of the data file.
    /// </summary>
    public static class GlbDef
    {
        /// <summary>Number of control mode flags (event voltages); the raw data lists 28 usages.</summary>
        public const int CONTROLMODEFLAG_NUM = 28;

        /// <summary>Storage holding the raw data</summary>
        public const string STGN_TLMRAWDATA = "TlmRawData";

        /// <summary>Stream of the retention time of each scan</summary>
        public const string STMN_TLM_RETENSIONTIME = "TlmRetensiontime";
    }
}
