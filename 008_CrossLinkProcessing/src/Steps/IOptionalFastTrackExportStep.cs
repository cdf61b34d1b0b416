using Microsoft.Practices.Prism.PubSubEvents;
using CrossLink.Core.Domain;
using SelvaTor.Core.Processing;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// Defines whether a processing step is a valid tool for exporting FastTrack valid data.
    /// </summary>
    public interface IOptionalFastTrackExportStep : IProcessingStep
    {
        /// <summary>
        /// Should the export step be skipped when FastTrack data set does not exist
        /// </summary>
        bool SkipRawResultSave { get; set; }

        /// <summary>
        /// Writes the exports for the finished result and may publish events through the
        /// aggregator.
        /// </summary>
        void WriteExports(IEventAggregator ea, Result res);
    }
}
