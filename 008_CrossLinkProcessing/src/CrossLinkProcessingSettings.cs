/*
 * Keeps the folder and file settings of cross-link processing in the application's
 * Properties.Settings store and shows them on a settings page. The static folder properties give
 * code a usable path, falling back to defaults when the stored value is empty, and OnSaveEvent
 * persists the edits made through the setters.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using SelvaTor.Core.Settings;

namespace CrossLink.Processing
{
    /// <summary>
    /// The settings page of the cross-link processing (folders that used to be fixed paths).
    /// </summary>
    [Export(typeof(ISettings))]
    public class CrossLinkProcessingSettings : SettingBase
    {
        public override string Category
        { get { return "Cross-Link Processing"; } }

        public override string ComponentHeader
        { get { return "CrossLink.Processing"; } }

        [Category("Diagnostics")]
        [Description("Folder for the per-spectrum fragment tables written by the processor's fragment export.")]
        [DisplayName("Fragment Export Folder")]
        public string FragmentExportDirectory
        {
            // Reads through FragmentExportFolder, so an empty stored value shows the temp-folder
            // default, while the setter stores the raw value; clearing the field brings the
            // default back.
            get { return FragmentExportFolder; }
            set { Properties.Settings.Default.FragmentExportDirectory = value; }
        }

        [Category("Benchmark")]
        [Description("Default folder for benchmark results.")]
        [DisplayName("Benchmark Results Folder")]
        public string BenchmarkResultsDirectory
        {
            get { return BenchmarkResultsFolder; }
            set { Properties.Settings.Default.BenchmarkResultsDirectory = value; }
        }

        [Category("Benchmark")]
        [Description("Ground-truth table (CSV) read by the DEBUG retention-time benchmark.")]
        [DisplayName("Ground-Truth Table")]
        public string GroundTruthTablePath
        {
            // Unlike the two folders this has no default: an empty stored value reads as empty.
            get { return Properties.Settings.Default.GroundTruthTablePath; }
            set { Properties.Settings.Default.GroundTruthTablePath = value; }
        }

        /// <summary>
        /// A null or empty setting gives a frag_exports folder under the user's temp path.
        /// </summary>
        public static string FragmentExportFolder =>
            string.IsNullOrEmpty(Properties.Settings.Default.FragmentExportDirectory)
                ? Path.Combine(Path.GetTempPath(), "frag_exports")
                : Properties.Settings.Default.FragmentExportDirectory;

        public static string BenchmarkResultsFolder =>
            string.IsNullOrEmpty(Properties.Settings.Default.BenchmarkResultsDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CRIMP Benchmark", "Results")
                : Properties.Settings.Default.BenchmarkResultsDirectory;

        /// <summary>
        /// The setters change only the in-memory settings; this writes all of
        /// Properties.Settings.Default to its store.
        /// </summary>
        public override void OnSaveEvent()
        {
            Properties.Settings.Default.Save();
        }
    }
}
