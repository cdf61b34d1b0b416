/*
 * Menu item that tracks the result being viewed, enabling itself only while one exists, and on
 * click opens a modal Gothenburg export dialog for that result.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Modules.Project.ExportWizardViews;
using HXApp.Modules.Project.ExportWizardViews.ExportData;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core.Events;

namespace HXApp.Modules.Project
{
    /// <summary>
    /// Enabled while an HX result is viewed; opens the Gothenburg export of that result.
    /// </summary>
    [Export]
    public partial class ExportMenuItem : MenuItem
    {
        private Result _result;

        [ImportingConstructor]
        public ExportMenuItem(IEventAggregator eventAggregator)
        {
            InitializeComponent();
            // Handlers run on the UI thread because they set IsEnabled; the true argument keeps a
            // strong reference to the handler.
            eventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, true, null);
            // Closing the project clears the stored result the same way, so the item disables.
            eventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(value => OnViewResult(null), ThreadOption.UIThread, true, null);
        }

        private void OnViewResult(Result result)
        {
            _result = result;
            IsEnabled = result != null;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var view = new ExportView(new GothenburgExpotDataViewModel(ExportContainer.ForResult(_result))) { Owner = Application.Current.MainWindow };
            view.ShowDialog();
        }
    }
}
