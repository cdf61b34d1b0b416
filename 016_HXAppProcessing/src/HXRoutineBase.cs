/*
 * Abstract base for HX processing routines: a default ReExecute that returns the given run results
 * unchanged, and helpers that find, open and close a sample's data provider.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using HXApp.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace HXApp.Processing
{
    public abstract class HXRoutineBase : ProcessingRoutineBase
    {
        public virtual IList<RunResult> ReExecute(BackgroundWorker worker, Result result, IList<RunResult> runResults, bool silent = false)
        {
            return runResults;
        }

        protected virtual void OpenDataProvider(Sample run)
        {
            // Returns early when the provider is already open, so repeated calls are harmless.
            if (run.DataProviderIsOpen)
                return;

            if (run.DataProvider == null)
                run.DataProvider = ServiceLocator.GetAllInstances<IDataProvider>().First(item => item.TypeId == run.DataProviderType);

            run.OpenDataProvider();
        }

        protected virtual void CloseDataProvider(Sample run)
        {
            run.CloseDataProvider();
        }
    }
}
