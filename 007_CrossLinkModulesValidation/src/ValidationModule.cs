/*
 * Hooks the validation module into application events. On initialization it subscribes to the
 * manual-validation load event and the project-closed event, both delivered on the UI thread. When
 * a project closes, it finds the manual validation view and the run results view in their regions,
 * detaches each view's view model and removes the view, so afterward neither region holds these
 * views.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Events;
using CrossLink.Modules.Validation.Views;
using SelvaTor.Core;
using Microsoft.Practices.ServiceLocation;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using System;
using System.Collections.Generic;
using SelvaTor.UI.Controls;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Commands;
using System.Windows;
using SelvaTor.Core.Processing;

namespace CrossLink.Modules.Validation
{
	[ModuleExport("CrossLink.Modules.Validation.ValidationModule", typeof(ValidationModule))]
	public partial class ValidationModule : SelvaTor.Core.Module
	{
		public override void Initialize()
		{
			// Delivery on the UI thread lets the handlers work with region views directly.
			EventAggregator.GetEvent<LoadManualValidationEvent>().Subscribe(OnView, ThreadOption.UIThread);
			EventAggregator.GetEvent<SelvaTor.Core.Events.ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
		}

		private void OnClosed(object value)
		{
			var manVal = RegionManager.FindExistingView(_manualValidationRegion, typeof(ManualValidationView));
			if (manVal != null)
			{
				((ManualValidationView)manVal).UnsetViewModel();
				RegionManager.Regions[_manualValidationRegion].Remove(manVal);
			}

			var peptideView = RegionManager.FindExistingView(this._peptideViewRegion, typeof(RunResultsView));
			if (peptideView != null)
			{
				((RunResultsView)peptideView).UnsetViewModel();
				RegionManager.Regions[_peptideViewRegion].Remove(peptideView);
			}
		}


		/// <summary>
		/// Region names are the string forms of the enum members, and both the view lookups and the
		/// removals use them.
		/// </summary>
		private readonly string _manualValidationRegion = Regions.ManualValidationTreeRegion.ToString();

		private readonly string _peptideViewRegion = Regions.MoleculeViewerConnections.ToString();
	}
}
