using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Events;

namespace SelvaTor.Core.Processing
{
    /// <summary>
    /// A processing routine: a named sequence of step choices run over an experiment. Routines are
    /// exported to MEF as IProcessingRoutine.
    /// </summary>
    public interface IProcessingRoutine
    {
        string TypeId { get; }
        string Name { get; }
        string Description { get; }
        bool IsActive { get; }
        IList<Tag> Tags { get; }
        IList<IProcessingStepSelector> ProcessingSteps { get; }
        void Execute(BackgroundWorker worker, ExperimentBase experiment);
        void SetParameters(PersistedProcessingRoutine routine);
    }

    /// <summary>
    /// A routine that works on data the user picked in a results view.
    /// </summary>
    public interface IPostProcessingRoutine<in T> : IProcessingRoutine
    {
        void Execute(BackgroundWorker worker, ExperimentBase experiment, T data);
    }

    public abstract class ProcessingRoutineBase : ViewModelBase, IProcessingRoutine
    {
        private readonly List<IProcessingStepSelector> _processingSteps = new List<IProcessingStepSelector>();
        private int _progress;
        private int _progressFinish;
        private int _lastPercent;

        [Import(AllowDefault = true)]
        public IEventAggregator EventAggregator { get; set; }

        [Import(AllowDefault = true)]
        public IServiceLocator ServiceLocator { get; set; }

        public abstract string TypeId { get; }
        public abstract string Name { get; }
        public virtual string Description => string.Empty;
        public virtual bool IsActive => true;
        public virtual IList<Tag> Tags => new List<Tag>();

        public IList<IProcessingStepSelector> ProcessingSteps => _processingSteps;

        public abstract void Execute(BackgroundWorker worker, ExperimentBase experiment);

        protected void RegisterStep(IProcessingStepSelector selector)
        {
            _processingSteps.Add(selector);
        }

        /// <summary>
        /// Puts the selector at <paramref name="index"/> (at the end when the index is past it).
        /// </summary>
        protected void RegisterStep(int index, IProcessingStepSelector selector)
        {
            _processingSteps.Insert(Math.Max(0, Math.Min(index, _processingSteps.Count)), selector);
        }

        protected void DeregisterStep(IProcessingStepSelector selector)
        {
            _processingSteps.Remove(selector);
        }

        /// <summary>
        /// Restores a saved state: in each selector (matched by key) the saved step (matched by type)
        /// is selected and gets its saved parameters; a selector that allows null and was saved
        /// empty is emptied.
        /// </summary>
        public virtual void SetParameters(PersistedProcessingRoutine routine)
        {
            if (routine?.ProcessingSteps == null) return;
            foreach (var selector in _processingSteps)
            {
                if (!routine.ProcessingSteps.TryGetValue(selector.Key, out var saved) || saved == null) continue;
                if (saved.TypeName == null)
                {
                    if (selector.IsOptional)
                        selector.SelectedProcessingStep = null;
                    continue;
                }

                var step = selector.ProcessingSteps.FirstOrDefault(s => s.GetType().FullName == saved.TypeName);
                if (step == null) continue;
                saved.RefreshInstance(step);
                selector.SelectedProcessingStep = step;
            }
        }

        #region Progress and output

        protected void SetProgressFinish(int finish)
        {
            _progressFinish = finish;
        }

        protected void ResetProgress(BackgroundWorker worker)
        {
            _progress = 0;
            _lastPercent = 0;
            ReportProgress(worker, string.Empty, 0);
        }

        /// <summary>
        /// Reports the text at the last percentage.
        /// </summary>
        protected void ReportProgress(BackgroundWorker worker, string text)
        {
            ReportProgress(worker, text, _lastPercent);
        }

        protected void ReportProgress(BackgroundWorker worker, string text, long percent)
        {
            _lastPercent = (int)Math.Max(0, Math.Min(100, percent));
            if (worker != null && worker.WorkerReportsProgress)
                worker.ReportProgress(_lastPercent, text);
        }

        /// <summary>
        /// Counts one more of the steps set by <see cref="SetProgressFinish"/> and reports the text
        /// at the resulting percentage.
        /// </summary>
        protected void ReportProgressAndIncrement(BackgroundWorker worker, string text)
        {
            IncrementProgress();
            ReportProgress(worker, text);
        }

        /// <summary>
        /// Counts one more of the steps set by <see cref="SetProgressFinish"/> (safe across
        /// threads), moves the percentage the next report shows, and returns the count so far.
        /// </summary>
        protected long IncrementProgress()
        {
            var done = System.Threading.Interlocked.Increment(ref _progress);
            if (_progressFinish > 0)
                _lastPercent = (int)Math.Max(0, Math.Min(100, 100L * done / _progressFinish));
            return done;
        }

        protected void OutputText(string text)
        {
            EventAggregator?.GetEvent<OutputEvent>().Publish(text);
        }

        protected void OutputDetailedText(string text)
        {
            EventAggregator?.GetEvent<OutputDetailedEvent>().Publish(text);
        }

        /// <summary>
        /// Writes the failure and how long the run took to the output, and sets the status.
        /// </summary>
        protected void ReportError(Exception exception, TimeSpan elapsed)
        {
            OutputText("------ ERROR: " + exception.Message + " ------");
            OutputDetailedText(exception.ToString());
            OutputText("------ Processing Failed (" + DateTime.Now + ") - Duration = " + elapsed + " ------");
            EventAggregator?.GetEvent<StatusUpdateEvent>().Publish("Processing Failed");
        }

        #endregion

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Base of post-processing routines: the data a run works on is kept in <see cref="Data"/>.
    /// </summary>
    public abstract class PostProcessingRoutineBase<T> : ProcessingRoutineBase, IPostProcessingRoutine<T>
    {
        /// <summary>
        /// The data of the current run.
        /// </summary>
        protected T Data { get; set; }

        public abstract void Execute(BackgroundWorker worker, ExperimentBase experiment, T data);

        /// <summary>
        /// Runs on the data of the last run.
        /// </summary>
        public override void Execute(BackgroundWorker worker, ExperimentBase experiment)
        {
            Execute(worker, experiment, Data);
        }
    }
}
