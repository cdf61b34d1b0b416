using SelvaTor.Core;

namespace HXApp.Modules.Project.ExportWizardViews.ExportData
{
    public enum ExportConfigurationStatus
    {
        NotConfigured,
        Ready
    }

    /// <summary>
    /// One export format of the HX export wizard: it is configured, if it needs to be, and then
    /// writes its files from the container's choices.
    /// </summary>
    public abstract class ExportDataViewModel : ViewModelBase
    {
        private ExportConfigurationStatus _configurationStatus;

        protected ExportDataViewModel(ExportContainer container)
        {
            Container = container;
        }

        public ExportContainer Container { get; }

        public abstract string Name { get; }

        public virtual bool IsConfigurable => true;

        public ExportConfigurationStatus ConfigurationStatus
        {
            get { return _configurationStatus; }
            protected set
            {
                _configurationStatus = value;
                NotifyPropertyChanged(() => ConfigurationStatus);
            }
        }

        public void Configure()
        {
            OnConfigure();
        }

        protected abstract void OnConfigure();

        public abstract void DoExport();

        /// <summary>
        /// The text as one CSV field: in double quotes, inner quotes doubled.
        /// </summary>
        protected static string Quote(string text)
        {
            return "\"" + (text ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }
    }
}
