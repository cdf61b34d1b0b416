using System.Collections.Generic;
using CrossLink.Core.Domain;
using CrossLink.Core.Export;

namespace CrossLink.Core.Events
{
    /// <summary>
    /// Payload of ExportResultEvent / ExportResultFinishedEvent: which result goes where, through
    /// which formatter.
    /// </summary>
    public class ExportResultArgs
    {
        public Result Result { get; set; }
        public IExportFormatter Formatter { get; set; }
        public string Path { get; set; }
        public bool RemoveDecoys { get; set; }
        public bool RemoveRejects { get; set; }
        public double QThreshold { get; set; } = 1;
    }

    /// <summary>
    /// Payload of PreAggregatedExportEvent: records already aggregated, to be written as they are.
    /// </summary>
    public class PreAggregatedExportArgs<T>
    {
        public IEnumerable<T> Items { get; set; }
        public IExportFormatter<T> Formatter { get; set; }
        public string Path { get; set; }
    }
}
