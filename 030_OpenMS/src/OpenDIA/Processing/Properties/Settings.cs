using System.Configuration;

namespace OpenDIA.Processing.Properties
{
    /// <summary>
    /// The OpenSwathWorkflow program (OpenMS TOPP): a command on the PATH or a full path.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("OpenSwathWorkflow")]
        public string OpenSwathWorkflowPath
        {
            get => (string)this[nameof(OpenSwathWorkflowPath)];
            set => this[nameof(OpenSwathWorkflowPath)] = value;
        }
    }
}
