using System;
using System.ComponentModel;
using System.Windows;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// Runs work on a BackgroundWorker while a modal window shows its progress. RunWorkerThread
    /// returns when the work is done, with <see cref="Result"/> and <see cref="Error"/> set.
    /// </summary>
    public partial class ProgressDialog : Window
    {
        private BackgroundWorker _worker;

        public ProgressDialog(string title)
        {
            InitializeComponent();
            Title = title;
            message.Text = title;
        }

        /// <summary>
        /// Shows a running bar instead of the reported percentage.
        /// </summary>
        public bool IsIntermediate
        {
            get { return progressBar.IsIndeterminate; }
            set { progressBar.IsIndeterminate = value; }
        }

        /// <summary>
        /// Offers a Cancel button, which sets the worker's CancellationPending.
        /// </summary>
        public bool IsCancellingEnabled { get; set; }

        /// <summary>
        /// The DoWorkEventArgs.Result of the work; null when it failed or was cancelled.
        /// </summary>
        public object Result { get; private set; }

        /// <summary>
        /// The exception the work ended with, or null.
        /// </summary>
        public Exception Error { get; private set; }

        public bool Cancelled { get; private set; }

        public void RunWorkerThread(DoWorkEventHandler doWork)
        {
            RunWorkerThread(null, doWork);
        }

        /// <summary>
        /// Runs doWork with argument as DoWorkEventArgs.Argument and the worker as sender. Progress
        /// reported as (percent, message) shows in the window. Blocks until the work has ended.
        /// </summary>
        public void RunWorkerThread(object argument, DoWorkEventHandler doWork)
        {
            _worker = new BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = IsCancellingEnabled
            };
            _worker.DoWork += doWork;
            _worker.ProgressChanged += OnProgressChanged;
            _worker.RunWorkerCompleted += OnRunWorkerCompleted;
            cancelButton.Visibility = IsCancellingEnabled ? Visibility.Visible : Visibility.Collapsed;

            _worker.RunWorkerAsync(argument);
            ShowDialog();
        }

        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            if (e.UserState is string text)
            {
                message.Text = text;
            }
        }

        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Error = e.Error;
            Cancelled = e.Cancelled;
            // e.Result throws when the work failed or was cancelled.
            Result = e.Error == null && !e.Cancelled ? e.Result : null;
            _worker = null;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_worker != null && _worker.WorkerSupportsCancellation)
            {
                message.Text = "Cancelling...";
                cancelButton.IsEnabled = false;
                _worker.CancelAsync();
            }
        }

        /// <summary>
        /// The window stays open while the work runs; closing it asks the work to cancel instead.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (_worker != null)
            {
                e.Cancel = true;
                OnCancel(this, null);
            }

            base.OnClosing(e);
        }
    }
}
