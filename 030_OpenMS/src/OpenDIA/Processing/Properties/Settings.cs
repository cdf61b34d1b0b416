using System.Configuration;

namespace OpenDIA.Processing.Properties
{
    /// <summary>
    /// The programs of the OpenSWATH routine: OpenSwathWorkflow and TargetedFileConverter (OpenMS
    /// TOPP), each a command on the PATH or a full path; PyProphet, a path relative to this
    /// assembly's folder, a full path or a command on the PATH.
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

        [UserScopedSetting]
        [DefaultSettingValue("TargetedFileConverter")]
        public string TargetedFileConverterPath
        {
            get => (string)this[nameof(TargetedFileConverterPath)];
            set => this[nameof(TargetedFileConverterPath)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("pyprophet.exe")]
        public string PyProphetPath
        {
            get => (string)this[nameof(PyProphetPath)];
            set => this[nameof(PyProphetPath)] = value;
        }
    }
}
