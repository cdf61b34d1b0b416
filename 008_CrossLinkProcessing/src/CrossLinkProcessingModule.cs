using System.ComponentModel;
using CrossLink.Core.Domain;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing
{
    public class CrossLinkProcessingModule
    {
        public CrossLinkProcessingModule()
        {
        }
    }

    /// <summary>
    /// Adds re-run entry points; ReExecute returns an updated RunResult for one prior run, while
    /// ReExecuteAll reruns over the whole result.
    /// </summary>
    public abstract class CrossLinkRoutineBase : ProcessingRoutineBase
    {
        public abstract RunResult ReExecute(BackgroundWorker worker, Result result, RunResult runResult);
        public abstract void ReExecuteAll(BackgroundWorker worker, Result result);

        protected CrossLinkRoutineBase() { }
    }
}
