using System.Configuration;

namespace SelvaTor.Processing.Properties
{
    /// <summary>
    /// The user settings of the processing module (kept in user.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The assembly version the settings were last upgraded to.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string ApplicationVersion
        {
            get { return (string)this[nameof(ApplicationVersion)]; }
            set { this[nameof(ApplicationVersion)] = value; }
        }

        /// <summary>
        /// Whether the processing dialog lists routines that do not suit the selected experiment.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DisplayIncompatibleRoutines
        {
            get { return (bool)this[nameof(DisplayIncompatibleRoutines)]; }
            set { this[nameof(DisplayIncompatibleRoutines)] = value; }
        }
    }
}
