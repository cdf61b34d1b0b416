namespace CrossLink.Processing.Properties
{
    /// <summary>
    /// The user settings of the cross-link processing: where diagnostic fragment tables are
    /// written, where benchmark results go and which ground-truth table the DEBUG benchmark reads.
    /// An empty value means the default folder named in each property.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>Empty: "frag_exports" in the temporary folder.</summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string FragmentExportDirectory
        {
            get { return (string)this["FragmentExportDirectory"]; }
            set { this["FragmentExportDirectory"] = value; }
        }

        /// <summary>Empty: "CRIMP Benchmark/Results" in the user's documents.</summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string BenchmarkResultsDirectory
        {
            get { return (string)this["BenchmarkResultsDirectory"]; }
            set { this["BenchmarkResultsDirectory"] = value; }
        }

        /// <summary>Empty: no ground-truth table.</summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string GroundTruthTablePath
        {
            get { return (string)this["GroundTruthTablePath"]; }
            set { this["GroundTruthTablePath"] = value; }
        }
    }
}
