namespace ObriRia.Modules.MolecularViewer.Properties
{
    using System.Configuration;

    /// <summary>
    /// User settings of the molecular viewer module.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The PyMOL program to start; when the file is not there, the usual Windows install
        /// folders and the registry are searched instead.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("/usr/bin/pymol")]
        public string PyMOLPath
        {
            get { return (string)this["PyMOLPath"]; }
            set { this["PyMOLPath"] = value; }
        }
    }
}
