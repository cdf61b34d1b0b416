using System.Configuration;

namespace Proteowizard.SelvaTor.DataProvider.Properties
{
    /// <summary>
    /// The msconvert program: a path relative to this assembly's folder, or a full path.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("External Libraries/msconvert.exe")]
        public string MSConvertPath
        {
            get => (string)this[nameof(MSConvertPath)];
            set => this[nameof(MSConvertPath)] = value;
        }
    }
}
