using System.Configuration;

namespace Percolator.Processing.Properties
{
    /// <summary>
    /// The percolator program: a path relative to this assembly's folder, or a full path.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("External Libraries/percolator.exe")]
        public string PercolatorPath
        {
            get => (string)this[nameof(PercolatorPath)];
            set => this[nameof(PercolatorPath)] = value;
        }
    }
}
