/*
 * Hooks the processing feature into the application when the module initializes: it migrates user
 * settings after a version change, tries to load an external assembly, and subscribes to the
 * events that open the processing dialogs. Each dialog is modal. When the user starts processing,
 * a finished event is published with the chosen routine and experiment, and the routine then runs
 * on a background worker under a cancellable progress dialog. Post-processing follows the same
 * path but also carries a typed result into the routine.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Windows;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using SelvaTor.Core;
using SelvaTor.Processing.Events;
using SelvaTor.Processing.Views;
using SelvaTor.UI.Controls;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System.IO;
using System;
using SelvaTor.Processing.Properties;

namespace SelvaTor.Processing
{
    [ModuleExportAttribute(typeof(ProcessingModule))]
    public class ProcessingModule : Core.Module
    {
        public override void Initialize()
        {
            //
            // Handle MSS Processing upgrade.
            //
            Version appVersion = Assembly.GetExecutingAssembly().GetName().Version;
            string startVersion = appVersion.ToString();
            // When the stored version differs from the running assembly's version, for example on
            // the first start after an update, Upgrade copies the previous version's user
            // settings. The new version string is then saved so the migration runs once per
            // version.
            if (SelvaTor.Processing.Properties.Settings.Default.ApplicationVersion != appVersion.ToString())
            {
                SelvaTor.Processing.Properties.Settings.Default.Upgrade();
                SelvaTor.Processing.Properties.Settings.Default.ApplicationVersion = startVersion;
                SelvaTor.Processing.Properties.Settings.Default.Save();
                SelvaTor.Processing.Properties.Settings.Default.Reload();
            }

            //
            // Load DeconTools.Backend Dll manually from external lib folder.
            //
            try
            {
                // The DLL path is built from this module's own assembly location plus an External
                // Libraries subfolder. A missing file (FileNotFoundException is an IOException) or
                // an invalid image is ignored, and initialization continues.
                Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(Assembly.GetAssembly(typeof(ProcessingModule)).Location), "External Libraries", "DeconTools.Backend.dll"));
            }
            catch (Exception e) when (e is IOException || e is BadImageFormatException)
            {
            }

            EventAggregator.GetEvent<ProcessingDialogStartedEvent>()
                .Subscribe(ShowProcessingDialog);

            // Other code can get this module instance by publishing this event with a callback,
            // for example to call SubscribePostProcessingEvent.
            EventAggregator.GetEvent<AccessProcessingModuleEvent>().Subscribe(AccessProcessingModuleHandler);
        }

        private void AccessProcessingModuleHandler(Action<ProcessingModule> subscriber)
        {
            subscriber(this);
        }

        /// <summary>
        /// Removing the handler before adding it keeps one subscription per result type T, so a
        /// second call for the same T does not open the dialog twice per event.
        /// </summary>
        public void SubscribePostProcessingEvent<T>()
        {
            EventAggregator.GetEvent<PostProcessingDialogStartedEvent<T>>()
                .Unsubscribe(ShowPostProcessingDialog);
            EventAggregator.GetEvent<PostProcessingDialogStartedEvent<T>>()
                .Subscribe(ShowPostProcessingDialog);
        }

        public void ShowProcessingDialog(ExperimentBase value)
        {
            // Nothing happens for experiments that use their own dialog or when no project is
            // open.
            if (value.UsesCustomProcessingDialog) return;

            var projectContainer = DocumentManager.Project;
            if (projectContainer == null) return;

            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");

            var dialogViewModel = new ProcessingDialogViewModel(projectContainer, ServiceLocator);

            var dialog = new ProcessingDialogView(dialogViewModel)
            {
                Owner = Application.Current.MainWindow
            };
            // ShowDialog blocks until the window closes, and StartProcessing says whether the user
            // chose to run.
            dialog.ResetProcessingProperties();
            dialog.ShowDialog();
            if (dialog.StartProcessing)
            {
                // The finished event goes out before the work starts and carries the routine and
                // experiment the user picked.
                var payload = new ProcessingPayload(dialogViewModel.SelectedProcessingRoutineViewModel.ProcessingRoutine, dialogViewModel.SelectedExperiment);
                EventAggregator.GetEvent<ProcessingDialogFinishedEvent>().Publish(payload);

                EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing...");
                var progressDialog = new ProgressDialog("Processing")
                {
                    IsCancellingEnabled = true,
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // DoProcessingWork expects to read this view model back from
                // DoWorkEventArgs.Argument.
                progressDialog.RunWorkerThread(dialogViewModel, DoProcessingWork);
            }
        }

        public void ShowPostProcessingDialog<T>(OpenPostProcessingDialogEventArgs<T> args)
        {
            if (args.Experiment.UsesCustomProcessingDialog) return;

            var projectContainer = DocumentManager.Project;
            if (projectContainer == null) return;

            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Ready");

            var dialogViewModel = new PostProcessingDialogViewModel<T>(projectContainer, ServiceLocator, args.Data);

            var dialog = new ProcessingDialogView(dialogViewModel)
            {
                Owner = Application.Current.MainWindow
            };
            dialog.ResetProcessingProperties();
            dialog.ShowDialog();
            if (dialog.StartProcessing)
            {
                var payload = new PostProcessingPayload<T>(dialogViewModel.SelectedProcessingRoutineViewModel.ProcessingRoutine, dialogViewModel.SelectedExperiment, args.Data);
                EventAggregator.GetEvent<ProcessingDialogFinishedEvent>().Publish(payload);

                EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Post-Processing...");
                var progressDialog = new ProgressDialog("Post-Processing")
                {
                    IsCancellingEnabled = true,
                    Owner = System.Windows.Application.Current.MainWindow
                };
                // The flow matches ShowProcessingDialog, except that the view model holds
                // args.Data as the Result passed to the routine.
                progressDialog.RunWorkerThread(dialogViewModel, DoPostProcessingWork<T>);
            }
        }

        private void DoProcessingWork(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            // A PostProcessingDialogViewModel also passes this cast, because it derives from
            // ProcessingDialogViewModel.
            var dialogViewModel = e.Argument as ProcessingDialogViewModel
                ?? throw new Exception("No processing dialog VM provided");
            // Failures inside the routine are reported as an output line with the full exception
            // text and an Error status.
            try
            {
                dialogViewModel.SelectedProcessingRoutineViewModel.ProcessingRoutine.Execute(worker, dialogViewModel.SelectedExperiment);
            }
            catch (Exception ex)
            {
                EventAggregator.GetEvent<OutputEvent>().Publish("Error: " + ex);
                EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Error");
            }
        }

        private void DoPostProcessingWork<TResult>(object sender, DoWorkEventArgs e)
        {
            var worker = (BackgroundWorker)sender;
            var dialogViewModel = e.Argument as PostProcessingDialogViewModel<TResult>
                ?? throw new Exception("No post-processing dialog VM provided");

            try
            {
                // The selected routine must implement the post-processing interface for TResult.
                // Otherwise the exception thrown here is caught below and reported like any other
                // routine failure.
                var postProcessing = dialogViewModel.SelectedProcessingRoutineViewModel.ProcessingRoutine as IPostProcessingRoutine<TResult>
                    ?? throw new Exception("Post-processing routine not found");
                postProcessing.Execute(worker, dialogViewModel.SelectedExperiment, dialogViewModel.Result);
            }
            catch (Exception ex)
            {
                EventAggregator.GetEvent<OutputEvent>().Publish("Error: " + ex);
                EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Error");
            }
        }
    }
}
