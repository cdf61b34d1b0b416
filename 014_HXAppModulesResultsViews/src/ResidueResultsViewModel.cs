/*
 * Holds the residue results of one Result and runs the commands that create, re-analyze and export
 * them. A ViewResultEvent or a direct SetResult call replaces the list with one wrapper per
 * residue result of that result, while a successful new simulation appends one more wrapper.
 * Simulation and re-analysis run as ProgressDialog worker methods, which first wait for the Python
 * engine through CheckPython and then call BayesianHDXUtility. Worker errors are published as text
 * on the OutputEvent. DoSimulationWork passes the current Result to BayesianHDXUtility.Initialize,
 * so a new simulation is built against whatever result was set last.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Utility;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using SelvaTor.UI.Controls;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using Ookii.Dialogs.Wpf;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// ViewModel of the residue results of a result.
    /// </summary>
    [Export]
    public class ResidueResultsViewModel : ViewModelBase
    {
        private readonly IServiceLocator _serviceLocator;
        private readonly IEventAggregator _eventAggregator;
        private readonly OutputEvent _output;

        /// <summary>
        /// Creates the view model.
        /// </summary>
        /// <param name="serviceLocator">the service locator that was passed in</param>
        /// <param name="eventAggregator">the event aggregator that was passed in</param>
        [ImportingConstructor]
        public ResidueResultsViewModel(IServiceLocator serviceLocator,
            IEventAggregator eventAggregator)
        {
            _serviceLocator = serviceLocator;
            _eventAggregator = eventAggregator;
            // The output event is fetched once here and reused for every error message below.
            _output = _eventAggregator.GetEvent<OutputEvent>();

            ResidueResults = new ObservableCollection<ResidueResultViewModel>();
            // The filter runs at publish time and drops events carrying the result already shown,
            // so publishing it again does not clear and rebuild the list; passing false keeps only
            // a weak reference to this view model.
            _eventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult,
                ThreadOption.UIThread,
                false, // don't use a strong reference
                result => result != Result);
            NewSimulation = new DelegateCommand(OnNewSimulation);
            ReAnalyze = new DelegateCommand<ResidueResultViewModel>(OnReAnalyze);
            Export = new DelegateCommand<ResidueResultViewModel>(OnExport);
        }

        /// <summary>
        /// Creates new HX simulations.
        /// </summary>
        public DelegateCommand NewSimulation { get; set; }

        /// <summary>
        /// Performs a re-analysis for a residue result.
        /// </summary>
        public DelegateCommand<ResidueResultViewModel> ReAnalyze { get; set; }

        /// <summary>
        /// Exports residue results to a CSV file.
        /// </summary>
        public DelegateCommand<ResidueResultViewModel> Export { get; set; }

        /// <summary>
        /// Gets/sets the underlying result object.
        /// </summary>
        public Result Result { get; set; }

        /// <summary>
        /// Gets the list of residue results.
        /// </summary>
        public ObservableCollection<ResidueResultViewModel> ResidueResults { get; }

        /// <summary>
        /// Gets/sets the selected residue result.
        /// </summary>
        public ResidueResultViewModel SelectedResidueResult { get; set; }

        /// <summary>
        /// Sets the result to view.
        /// </summary>
        /// <param name="result">the Result object</param>
        public void SetResult(Result result)
        {
            Result = result;

            // Clearing comes before the null check, so SetResult(null) leaves an empty list with
            // Result set to null.
            ResidueResults.Clear();
            
            if (result == null)
                return;

            // The loop variable is a residue result, and each one gets its own wrapper in the
            // order the result enumerates them.
            foreach (var index in result.ResidueResults)
                ResidueResults.Add(new ResidueResultViewModel(index));
        }

        private void OnViewResult(Result result)
        {
            SetResult(result);
        }

        private void OnNewSimulation()
        {
            var vm = new NewResidueSimulationDialogViewModel(_serviceLocator);

            var dlg = new NewResidueSimulationDialog(vm)
            {
                Owner = Application.Current.MainWindow
            };

            // ShowDialog returns a nullable bool; comparing with true treats both false and null
            // as a cancel, so no simulation runs.
            if (true == dlg.ShowDialog())
            {
                // do the actual simulation
                var runner = new ProgressDialog("Running BayesianHDX Simulations")
                {
                    Owner = Application.Current.MainWindow
                };

                // The dialog view model is handed to DoSimulationWork as e.Argument, and Error and
                // Result are read from the runner once this call returns.
                runner.RunWorkerThread(vm, DoSimulationWork);

                if (runner.Error != null)
                {
                    _output.Publish("New Simulation ERROR: " + runner.Error.Message + Environment.NewLine +
                        runner.Error.StackTrace);

                    return;
                }

                // The type pattern skips adding a row when the worker left no ResidueResult, as
                // when CheckPython failed and DoSimulationWork returned before setting e.Result.
                if (runner.Result is ResidueResult residueResult)
                    ResidueResults.Add(new ResidueResultViewModel(residueResult));
            }
        }

        private void OnReAnalyze(ResidueResultViewModel value)
        {
            // do the actual re-analysis
            var runner = new ProgressDialog("Re-Analyzing")
            {
                Owner = Application.Current.MainWindow,
                IsIntermediate = true
            };

            // Re-analysis works on the existing ResidueResult of the row, so nothing is added to
            // the list and only errors are reported.
            runner.RunWorkerThread(value, DoReAnalyze);

            if (runner.Error != null)
            {
                _output.Publish("Re-Analyze ERROR: " + runner.Error.Message + Environment.NewLine +
                    runner.Error.StackTrace);
            }
        }

        private void OnExport(ResidueResultViewModel value)
        {
            var dlg = new VistaSaveFileDialog()
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv"
            };

            if (dlg.ShowDialog() == true)
            {
                var builder = new StringBuilder();

                // Columns are the 1-based residue number, the residue character, and the mean and
                // standard deviation of the protection factor.
                builder.AppendLine("residue_number,residue,avg_pf,sd_pf");

                // The row count follows the sequence length and both protection factor arrays are
                // indexed by the same i, so they need at least that many entries; a sequence "MKV"
                // gives rows numbered 1 to 3.
                var sequence = value.ResidueResult.Protein.Sequence;
                for (var i = 0; i < sequence.Length; i++)
                {
                    // Invariant formatting keeps a dot as decimal separator, so locales that write
                    // a comma cannot split a number across CSV columns.
                    builder.AppendLine(FormattableString.Invariant($"{i + 1},{sequence[i]},{value.ResidueResult.AverageProtectionFactors[i]},{value.ResidueResult.StdProtectionFactors[i]}"));
                }

                File.WriteAllText(dlg.FileName, builder.ToString());
            }
        }

        private void DoSimulationWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var vm = (NewResidueSimulationDialogViewModel)e.Argument;

            // Progress goes 1 while waiting for Python, 5 for setup, 5 to 90 spread over the runs,
            // and 90 for analysis.
            worker.ReportProgress(1, "Initializing Python environment...");

            if (!CheckPython())
            {
                MessageBox.Show("Python environment is not available. Please try again later.",
                    "Python Timed Out", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            worker.ReportProgress(5, "Preparing simulations...");
            var residueResult = BayesianHDXUtility.Initialize(Result, vm.Protein, vm.State);

            for (var i = 0; i < vm.NumRuns; i++)
            {
                // Integer math spreads 85 points over the runs: with NumRuns 4, i*85/4 gives 0,
                // 21, 42 and 63, so the runs report 5, 26, 47 and 68; with NumRuns 0 the loop body
                // never runs, so there is no division.
                worker.ReportProgress(5 + i * 85 / vm.NumRuns, $"Running simulation ({i+1}/{vm.NumRuns})...");
                BayesianHDXUtility.RunSingle(residueResult, vm.NumSteps);
            }

            worker.ReportProgress(90, "Analyzing...");
            BayesianHDXUtility.AnalyzeSingle(residueResult);
            // OnNewSimulation reads runner.Result expecting this ResidueResult and adds it to the
            // list.
            e.Result = residueResult;
        }

        private void DoReAnalyze(object sender, DoWorkEventArgs e)
        {
            var arg = (ResidueResultViewModel)e.Argument;

            if (!CheckPython())
            {
                MessageBox.Show("Python environment is not available. Please try again later.",
                    "Python Timed Out", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            BayesianHDXUtility.AnalyzeSingle(arg.ResidueResult);
        }

        private bool CheckPython()
        {
            // A missing engine fails the check at once instead of waiting.
            var pythonEngine = _serviceLocator.GetInstance<IPythonEngine>();
            if (pythonEngine == null)
                return false;

            // Readiness is polled once per second for up to 300000 ms (five minutes); this method
            // is called only from the worker methods, so the sleeps block the background thread.
            var timeOut = 300000;
            var timePassed = 0;
            while (!pythonEngine.IsPythonReady)
            {
                if (timePassed >= timeOut)
                    return false;

                Thread.Sleep(1000);
                timePassed += 1000;
            }

            return true;
        }
    }
}
