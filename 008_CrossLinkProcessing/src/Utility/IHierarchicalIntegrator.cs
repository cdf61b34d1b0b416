/*
 * Aggregates spectrum matches to an integration target. It either builds a final aggregator from a
 * starting list of run results or works on a whole Result and returns nothing.
 */
namespace CrossLink.Processing.Utility
{
    using CrossLink.Core.Domain;
    using SelvaTor.Core.Domain;
    using System.Collections.Generic;
    using System.ComponentModel;

    public interface IHierarchicalIntegrator
    {
        FinalAggregator AggregateSpectrumMatches(BackgroundWorker bw, List<RunResult> startingSet, IntegrationTarget target);
        void AggregateSpectrumMatches(BackgroundWorker bw, Result res, IntegrationTarget target);
    }
}
