/*
 * Extends the shared routine contract with re-processing, either of one run result within a result
 * or of a whole result.
 */
using System.ComponentModel;
using CLApp.Core.Domain;
using SelvaTor.Core.Processing;

namespace CLApp.Processing
{
    public abstract class CLRoutineBase : ProcessingRoutineBase
    {
        public abstract RunResult ReExecute(BackgroundWorker worker, Result result, RunResult runResult);
        public abstract void ReExecuteAll(BackgroundWorker worker, Result result);
    }
}
