using HXApp.Core.Domain;
using SelvaTor.Core;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// ViewModel of a run result.
    /// </summary>
    public class RunResultViewModel : ViewModelBase
    {
        /// <summary>
        /// Creates the view model from a RunResult.
        /// </summary>
        /// <param name="runResult">the RunResult</param>
        public RunResultViewModel(RunResult runResult)
        {
            // Every getter below uses null propagation, so a null run result or run yields null
            // text rather than an exception.
            RunResult = runResult;
        }

        /// <summary>
        /// Gets the RunResult.
        /// </summary>
        public RunResult RunResult { get; }

        /// <summary>
        /// Gets the filename of the run.
        /// </summary>
        public string FileName => RunResult?.Run?.FileName;

        /// <summary>
        /// Gets the protein labeling of the run.
        /// </summary>
        public string Labeling => RunResult?.Run?.Labeling?.Name;

        /// <summary>
        /// Gets the protein state of the run.
        /// </summary>
        public string ProteinState => RunResult?.Run?.ProteinState?.Name;
    }
}
