using System.Configuration;

namespace MSGFPlus.Processing.Properties
{
    /// <summary>
    /// The Java runtime that runs MSGFPlus.jar: a command on the PATH or a full path.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("java")]
        public string JavaPath
        {
            get => (string)this[nameof(JavaPath)];
            set => this[nameof(JavaPath)] = value;
        }
    }
}
