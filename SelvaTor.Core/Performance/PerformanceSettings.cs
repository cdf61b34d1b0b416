/*
 * Keeps two copies of each performance value in step: the page's properties read and write
 * GlobalPerformanceSettings.Default, so a change takes effect in the running process at once, and
 * each setter also copies the value into StoredPerformanceSettings.Default. OnSaveEvent writes
 * those stored values to user.config, and GlobalPerformanceSettings' constructor reads them back
 * at the next start.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Configuration;
using SelvaTor.Core.Settings;

namespace SelvaTor.Core.Performance
{
    /// <summary>
    /// The settings page of <see cref="GlobalPerformanceSettings"/>: a change applies at once, Save
    /// keeps it for the next start.
    /// </summary>
    [Export(typeof(ISettings))]
    public class PerformanceSettings : SettingBase
    {
        public override string Category
        { get { return "Performance"; } }

        public override string ComponentHeader
        { get { return "SelvaTor.Core"; } }

        [Category("Processing")]
        [Description("How many logical cores the processing routines may use at once.")]
        [DisplayName("Logical Cores Used")]
        public int NumberOfLogicalCoresUsable
        {
            get { return GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable; }
            set
            {
                GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable = value;
                // The stored value is read back from the global one after clamping, so on an
                // 8-core machine an entry of 64 is stored as 8 and an entry of -3 as 1; a value
                // set here is therefore never stored as 0.
                StoredPerformanceSettings.Default.NumberOfLogicalCoresUsable = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable;
            }
        }

        [Category("Data")]
        [Description("Data providers keep whole data files in memory instead of reading them on demand.")]
        [DisplayName("Hold Data In Memory")]
        public bool HoldsDataInMemory
        {
            get { return GlobalPerformanceSettings.Default.HoldsDataInMemory; }
            // The chained assignment gives both copies the same value, and nothing is clamped for
            // flags.
            set { GlobalPerformanceSettings.Default.HoldsDataInMemory = StoredPerformanceSettings.Default.HoldsDataInMemory = value; }
        }

        [Category("Features")]
        [Description("Offers the routines marked as beta in the processing dialog.")]
        [DisplayName("Beta Features Enabled")]
        public bool BetaFeaturesEnabled
        {
            get { return GlobalPerformanceSettings.Default.BetaFeaturesEnabled; }
            set { GlobalPerformanceSettings.Default.BetaFeaturesEnabled = StoredPerformanceSettings.Default.BetaFeaturesEnabled = value; }
        }

        public override void OnSaveEvent()
        {
            // Without Save, the stored copies change only in memory, and the next start uses the
            // last saved values.
            StoredPerformanceSettings.Default.Save();
        }
    }

    /// <summary>
    /// The user settings <see cref="GlobalPerformanceSettings"/> starts from (kept in user.config).
    /// </summary>
    internal sealed class StoredPerformanceSettings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the one shared instance so that settings access from several threads
        /// is serialized.
        /// </summary>
        public static StoredPerformanceSettings Default { get; } = (StoredPerformanceSettings)Synchronized(new StoredPerformanceSettings());

        /// <summary>
        /// 0 leaves every core of the machine in use.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int NumberOfLogicalCoresUsable
        {
            // Before anything is saved, this returns the default 0, which
            // GlobalPerformanceSettings' constructor skips, keeping Environment.ProcessorCount.
            get { return (int)this[nameof(NumberOfLogicalCoresUsable)]; }
            set { this[nameof(NumberOfLogicalCoresUsable)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool HoldsDataInMemory
        {
            get { return (bool)this[nameof(HoldsDataInMemory)]; }
            set { this[nameof(HoldsDataInMemory)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool BetaFeaturesEnabled
        {
            get { return (bool)this[nameof(BetaFeaturesEnabled)]; }
            set { this[nameof(BetaFeaturesEnabled)] = value; }
        }
    }
}
