using System.Configuration;

namespace HXApp.Modules.Results.Properties
{
    /// <summary>
    /// The results views' user settings: the FASTA file last picked for a residue simulation.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastBrowseFASTAPath
        {
            get => (string)this[nameof(LastBrowseFASTAPath)];
            set => this[nameof(LastBrowseFASTAPath)] = value;
        }
    }
}
