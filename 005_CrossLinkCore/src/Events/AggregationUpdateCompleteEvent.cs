using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Core.Events
{
	/// <summary>
	/// Payload for a finished aggregation, carrying the experiment, result, output directory and
	/// export options.
	/// </summary>
	public class UpdateAggregationEventParameters
	{
		/// <summary>
		/// If aggregation requires an update.
		/// </summary>
		public bool RequiresReAggregation { get; set; }

		/// <summary>
		/// The prefix to be used in naming the aggregation.
		/// </summary>
		public string NamePrefix { get; set; }

		/// <summary>
		/// The experiment containing the result.
		/// </summary>
		public ExperimentBase ExperimentBase { get; set; }

		/// <summary>
		/// The placeholder for the result
		/// </summary>
		public ResultPlaceholder ResultPlaceholder { get; set; }
		/// <summary>
		/// The aggregated result itself, alongside its placeholder.
		/// </summary>
		public Result Result { get; set; }

		/// <summary>
		/// If the result needs to be opened or not.
		/// </summary>
		public bool NeedsOpen { get; set; }

		/// <summary>
		/// Folder that exports are written to.
		/// </summary>
		public string Directory { get; set; }

		/// <summary>
		/// When set, decoys are kept in exports.
		/// </summary>
		public bool ExportDecoys { get; set; }

		/// <summary>
		/// When set, rejected entries are kept in exports.
		/// </summary>
		public bool ExportRejects { get; set; }
	}

	public class AggregationUpdateCompleteEvent : PubSubEvent<UpdateAggregationEventParameters>
	{
	}
}
