/*
 * Runs a covalent-labelling peptide analysis on an experiment and can later re-process its result.
 * Execute accepts only the CL experiment type, builds a Result, attaches it to the experiment,
 * then runs Identify followed by ProcessAll. On success it stores a snapshot of this routine on
 * the result and publishes events so the result gets listed and shown. ReExecute and ReExecuteAll
 * rerun processing on an existing result, for one run or for all of it. Each failure path reports
 * the error and elapsed time, then returns before any success event is published.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using SelvaTor.Core.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;
using CLApp.Core.Domain;
using CLApp.Core.Events;
using CLApp.Processing.Steps;
using ObriRia.Core.Domain;

namespace CLApp.Processing
{
    [Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class CLDefaultProcessingRoutine : CLRoutineBase
    {
        /// <summary>
        /// Constant identifier that TypeId also returns, so it can be read without creating an
        /// instance.
        /// </summary>
        public static String StaticTypeId
        {
            get { return "92e8ba14-535c-490f-a640-aa179626204f"; }
        }

        public override String Name
        {
            get { return "Default Peptide Analysis"; }
        }

        public override String Description
        {
            get { return "A routine for finding (modified OMSSA) and quantifying covalent labelled peptides."; }
        }

        public override String TypeId
        {
            get { return StaticTypeId; }
        }

        public override Boolean IsActive
        {
            get { return false; }
        }

        /// <summary>
        /// A new list is built on each read, so changes a caller makes to it do not carry over to
        /// later reads.
        /// </summary>
        public override IList<SelvaTor.Core.Domain.Tag> Tags => new List<SelvaTor.Core.Domain.Tag>() { CLApp.Core.Constants.CovalentLabelingTag };

        private readonly MSGFPlusIdentificationStep _identificationStep;
        /// <summary>
        /// Supplies the PercentInterpolationThreshold that is copied onto each new result.
        /// </summary>
        private readonly AdditionalParameters _additionalParameters;

        /// <summary>
        /// The steps are registered under their names, which is how a saved result finds them again.
        /// </summary>
        [ImportingConstructor]
        public CLDefaultProcessingRoutine(MSGFPlusIdentificationStep identificationStep, AdditionalParameters additionalParameters)
        {
            _identificationStep = identificationStep;
            _additionalParameters = additionalParameters;
            // Each step is registered under its own Name, so two steps with the same name would
            // share a key.
            RegisterStep(new ProcessingStepSelector(identificationStep.Name, identificationStep));
            RegisterStep(new ProcessingStepSelector(additionalParameters.Name, additionalParameters));
        }

        public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
        {
            // Any other experiment type gets a single error line, and no result is created or
            // added.
            if (!(experimentBase is CLApp.Core.Domain.Experiment))
            {
                EventAggregator.GetEvent<OutputEvent>().Publish("------ ERROR: Cannot process the selected experiment type using '" + this.Name + "' (" + DateTime.Now.ToString() + ") ------ ");
                return;
            }

            // Output is cleared only after the type check passes, so a rejected call leaves
            // earlier output visible.
            EventAggregator.GetEvent<ClearOutputEvent>().Publish(null);
            EventAggregator.GetEvent<OutputEvent>().Publish("------ Processing Started (" + DateTime.Now.ToString() + ") ------ ");
            this.ResetProgress(worker);

            CLApp.Core.Domain.Experiment experiment = (CLApp.Core.Domain.Experiment)experimentBase;

            // Add result to experiment
            CLApp.Core.Domain.Result result = new CLApp.Core.Domain.Result(this.Name + " Result (" + DateTime.Now.ToString() + ")", experiment);
            ReportProgress(worker, "Initializing");

            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // The result joins the experiment before identification runs, and the catch does
                // not remove it, so a failed run leaves a partial result in experiment.Results.
                experiment.Results.Add(result);
                // Set before Identify and ProcessAll are called.
                result.PercentInterpolationThreshold = _additionalParameters.PercentInterpolationThreshold;
                Identify(worker, experiment, result);
                ProcessAll(worker, result);

                // The timer is stopped here, so the reported duration leaves out persisting the
                // routine and publishing events.
                timer.Stop();
                this.OutputText("------ Processing Completed (" + DateTime.Now.ToString() + ") - Duration = " + timer.Elapsed.ToString() + " ------");
            }
            catch (Exception ex)
            {
                // Returning here skips persisting the routine and every success event.
                this.ReportError(ex, timer.Elapsed);
                return;  
            }

            // The snapshot is kept on the result and also written to the saved routines.
            result.ProcessingRoutine = new PersistedProcessingRoutine(this);
            SavedRoutines.Write(result.ProcessingRoutine, PersistedProcessingRoutineType.ProcessingRoutine);

            // This should trigger the result to be shown when it is ready
            EventAggregator.GetEvent<ResultAddedEvent>().Publish(result);
            // Added is published before View, so the result is listed before it is asked to be
            // shown.
            EventAggregator.GetEvent<ViewResultEvent>().Publish(result);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Processing Succeeded");
        }

        public override CLApp.Core.Domain.RunResult ReExecute(BackgroundWorker worker, CLApp.Core.Domain.Result result, CLApp.Core.Domain.RunResult runResult)
        {
            this.ResetProgress(worker);
            var timer = Stopwatch.StartNew();
            try
            {
                Process(result, runResult);
                // First throws if no labelling result contains this run result; the catch then
                // turns that into a null return.
                UpdateLabellingResult(result.LabellingResults.First(item => item.RunResults.Contains(runResult)));
                this.OutputText("------ Re-Processing Completed (" + DateTime.Now.ToString() + ") - Duration = " + timer.Elapsed.ToString() + " ------");
            }
            catch (Exception ex)
            {
                this.ReportError(ex, timer.Elapsed);
                // Null tells the caller that re-processing failed; on success the same runResult
                // instance is returned.
                return null;
            }

            EventAggregator.GetEvent<RunResultUpdatedEvent>().Publish(runResult);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Re-processing Succeeded");
            return runResult;
        }

        /// <summary>
        /// Re-processes the run results that are flagged for it and updates every peptide result.
        /// </summary>
        public override void ReExecuteAll(BackgroundWorker worker, CLApp.Core.Domain.Result result)
        {
            this.ResetProgress(worker);
            var timer = Stopwatch.StartNew();
            try
            {
                ProcessAll(worker, result);
                this.OutputText("------ Re-Processing Completed (" + DateTime.Now.ToString() + ") - Duration = " + timer.Elapsed.ToString() + " ------");
            }
            catch (Exception ex)
            {
                this.ReportError(ex, timer.Elapsed);
                return;
            }

            // The result already exists, so an update event is sent instead of an added event.
            EventAggregator.GetEvent<ResultUpdatedEvent>().Publish(result);
            EventAggregator.GetEvent<StatusUpdateEvent>().Publish("Re-processing Succeeded");
        }
    }
}
