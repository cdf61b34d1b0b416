using System.Configuration;

namespace OpenDIA.Modules.Results.Properties
{
    /// <summary>
    /// The results views' user settings: whether the settings of an older install still need
    /// upgrading, and whether the data extraction prompt has been seen.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get => (bool)this[nameof(UpgradeRequired)];
            set => this[nameof(UpgradeRequired)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ViewedDataExtractionPrompt
        {
            get => (bool)this[nameof(ViewedDataExtractionPrompt)];
            set => this[nameof(ViewedDataExtractionPrompt)] = value;
        }
    }
}
