/*
 * Shows the PDF report of the current Result in an embedded browser control and reloads it each
 * time the view model reports a new result.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Windows;

namespace OpenDIA.Modules.Results.Views
{
    [Export]
    public partial class ReportView
    {
        [ImportingConstructor]
        public ReportView(ReportViewModel viewModel)
        {
            InitializeComponent();
            // The handler is attached before DataContext is set, so the first view model also gets
            // its ResultUpdated subscription.
            DataContextChanged += OnDataContextChanged;
            DataContext = viewModel;
            // Starts on an empty page until a result with an existing report file arrives.
            pdfWebViewer.Navigate(new Uri("about:blank"));
        }

        public ReportViewModel ViewModel => DataContext as ReportViewModel;

        public override string ToString()
        {
            return "Report View";
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var oldViewModel = e.OldValue as ReportViewModel;
            var viewModel = e.NewValue as ReportViewModel;
            // Unhooks the old view model so that a replaced one no longer drives this view.
            if (oldViewModel != null)
                oldViewModel.ResultUpdated -= OnResultUpdated;
            if (viewModel != null)
                viewModel.ResultUpdated += OnResultUpdated;
        }

        private void OnResultUpdated(object sender, ResultUpdatedEventArgs e)
        {
            if (e.Result == null)
                return;

            if (File.Exists(e.Result.OpenSWATHPdfReportFilePath))
                pdfWebViewer.Navigate(e.Result.OpenSWATHPdfReportFilePath);
        }
    }
}
