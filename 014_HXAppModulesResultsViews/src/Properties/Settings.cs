using System.Configuration;

namespace HXApp.Modules.Results.Properties
{
    /// <summary>
    /// The results views' user settings: the FASTA file last picked for a residue simulation, and
    /// the Python library the residue simulations run in.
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

        /// <summary>
        /// The Python library (e.g. python311.dll, libpython3.11.so.1.0); empty leaves it to the
        /// PYTHONNET_PYDLL environment variable.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PythonDLLPath
        {
            get => (string)this[nameof(PythonDLLPath)];
            set => this[nameof(PythonDLLPath)] = value;
        }
    }
}
