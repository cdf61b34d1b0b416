using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using SelvaTor.Core.Domain;
using CrossLink.Core.Domain;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Class for grouping RunResults into categories, generating q-values, and filtering via q-value
    /// See https://en.wikipedia.org/wiki/False_discovery_rate
    /// </summary>
    public interface IFDRReducer : IProcessingStep
    {
        /// <summary>
        /// Gets or sets the FDR by which to filter RunResults by
        /// </summary>
        double FalseDiscoveryRate { get; set; }

        /// <summary>
        /// Used to resolve dependencies at run time.
        /// </summary>
        Microsoft.Practices.ServiceLocation.IServiceLocator ServiceLocator { get; set; }

        /// <summary>
        /// Generates an ID for a RunResult
        /// </summary>
        /// <param name="rr">RunResult</param>
        int GetClassNumber(RunResult rr);

        /// <summary>
        /// Adds q-values to RunResults
        /// </summary>
        /// <param name="bw">BackgroundWorker (progress reporting)</param>
        /// <param name="rrs">List of RunResults to work on</param>
        void AddQValues(BackgroundWorker bw, IList<RunResult> rrs);

        /// <summary>
        /// Reduces based on specified FDR
        /// </summary>
        /// <param name="bw">BackgroundWorker (progress reporting)</param>
        /// <param name="runResults">List of RunResults to work on</param>
        IList<RunResult> Reduce(BackgroundWorker bw, IList<RunResult> runResults);

        /// <summary>
        /// Recomputes q-values for the subset using the scores of the full list.
        /// </summary>
        void UpdateSubsetQValues(List<RunResult> all, IEnumerable<RunResult> subset);

        /// <summary>
        /// Takes precomputed per-class score lists instead of the full list.
        /// </summary>
        void UpdateSubsetQValues(IEnumerable<RunResult> subset, Dictionary<int, (List<double> A, List<double> B, List<double> C)> scoreTuples);

        /// <summary>
        /// Groups scores by the class number from GetClassNumber, keeping each list sorted.
        /// </summary>
        Dictionary<int, (List<double> A, List<double> B, List<double> C)> MapSortedScoresToClass(IList<RunResult> rrs);
    }
}
