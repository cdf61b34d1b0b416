/*
 * Declares Prism publish/subscribe event types for viewing and exporting results, pre-aggregated
 * export and signalling that processing has finished.
 */
using Microsoft.Practices.Prism.PubSubEvents;
using CrossLink.Core.Domain;

namespace CrossLink.Core.Events
{
    public class ViewResultsEvent : PubSubEvent<Result>
    {
    }
    public class ExportResultEvent : PubSubEvent<ExportResultArgs>
    {
    }
    public class ExportResultFinishedEvent : PubSubEvent<ExportResultArgs>
    {
    }
    /// <summary>
    /// The generic parameter lets one event class carry pre-aggregated export arguments of any item
    /// type.
    /// </summary>
    public class PreAggregatedExportEvent<T> : PubSubEvent<PreAggregatedExportArgs<T>>
    {
    }
}

namespace CrossLink.Core.Events.CrossLink.Core.Events
{
    /// <summary>
    /// The bool payload is passed to subscribers when processing finishes.
    /// </summary>
    public class ProcessingFinishedEvent : PubSubEvent<bool>
    {
    }
}
