using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Core.Export;
using CrossLink.Modules.Results.Views;
using Microsoft.Practices.Prism.MefExtensions.Modularity;

namespace CrossLink.Modules.Results
{
	[ModuleExport("CrossLink.Modules.Results.ResultsModule", typeof(ResultsModule))]
	public partial class ResultsModule
	{
		/// <summary>
		/// Shows the result in the shared results view, then hands it to manual validation, which
		/// nothing else in the tree opens.
		/// </summary>
		private void OnViewResults(Result result)
		{
			AdaptSharedView(typeof(CrossLinkResultsView), _resultsRegion);

			var view = (CrossLinkResultsView)ServiceLocator.GetInstance(typeof(CrossLinkResultsView));
			view.ViewModel = new CrossLinkResultsViewModel(result, EventAggregator)
			{
				ExportFormatters = ServiceLocator.GetAllInstances<IExportFormatter>().ToList()
			};

			EventAggregator.GetEvent<LoadManualValidationEvent>().Publish(result);
		}
	}
}
