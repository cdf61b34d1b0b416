/*
 * Gives typed access to the extension manager's per-user settings, backed by
 * ApplicationSettingsBase. Each property reads and writes the base indexer under its own name. A
 * value never stored falls back to the string in its DefaultSettingValue, converted to the
 * property type.
 */
namespace SelvaTor.Modules.ExtensionManager.Properties
{
    /// <summary>
    /// The user settings of the extension manager: the shown columns of its window, the hours
    /// between update checks and developer mode.
    /// </summary>
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One synchronized instance is shared through Default, so callers on any thread work on
        /// the same values.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Changed values outlast the session only once Save is called on the instance.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool ShowAuthorColumn
        {
            // The indexer key must match the property name, since values are stored and looked up
            // under it; the cast expects the stored value to be a bool.
            get { return (bool)this["ShowAuthorColumn"]; }
            set { this["ShowAuthorColumn"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool ShowVersionColumn
        {
            get { return (bool)this["ShowVersionColumn"]; }
            set { this["ShowVersionColumn"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool ShowTypeColumn
        {
            get { return (bool)this["ShowTypeColumn"]; }
            set { this["ShowTypeColumn"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool ShowDescriptionColumn
        {
            get { return (bool)this["ShowDescriptionColumn"]; }
            set { this["ShowDescriptionColumn"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("True")]
        public bool ShowErrorColumn
        {
            get { return (bool)this["ShowErrorColumn"]; }
            set { this["ShowErrorColumn"] = value; }
        }

        /// <summary>
        /// Hours between update checks, 24 unless the user changed it; the value is read and
        /// written as a plain int, and no range is applied here.
        /// </summary>
        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("24")]
        public int UpdatesCheckFrequencyHours
        {
            get { return (int)this["UpdatesCheckFrequencyHours"]; }
            set { this["UpdatesCheckFrequencyHours"] = value; }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("False")]
        public bool DeveloperMode
        {
            get { return (bool)this["DeveloperMode"]; }
            set { this["DeveloperMode"] = value; }
        }
    }
}
