/*
 * Connects the results module to the event aggregator for viewing results, closing a project and
 * exporting a result. Closing removes the results view from its region, and an export request
 * writes the file and then announces it.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Modules.Results.Views;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;

namespace CrossLink.Modules.Results
{
	public partial class ResultsModule : Module
	{
		private readonly string _resultsRegion = Regions.RESULTS_REGION.ToString();

		public override void Initialize()
		{
			EventAggregator.GetEvent<ViewResultsEvent>().Subscribe(OnViewResults, ThreadOption.UIThread);
			EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
			// With no thread option, Prism's default runs the export on the publishing thread
			// rather than the UI thread.
			EventAggregator.GetEvent<ExportResultEvent>().Subscribe(OnExportResult);
		}

		/// <summary>
		/// Writes one export of a result, then tells that it is written.
		/// </summary>
		private void OnExportResult(ExportResultArgs args)
		{
			// Creating the target folder first, which does nothing if it exists, lets the
			// formatter write into a new location.
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(args.Path));
			args.Formatter.Export(args.Result, args.Path, args.RemoveDecoys, args.RemoveRejects, args.QThreshold);
			EventAggregator.GetEvent<OutputEvent>().Publish("Exported " + args.Formatter.Name + " to " + args.Path);
			EventAggregator.GetEvent<ExportResultFinishedEvent>().Publish(args);
		}

		private void OnClosed(object value)
		{
			// If no results view is present, nothing is removed.
			var view = RegionManager.FindExistingView(_resultsRegion, typeof(CrossLinkResultsView));
			if (view != null)
				RegionManager.Regions[_resultsRegion].Remove(view);
		}
	}
}
