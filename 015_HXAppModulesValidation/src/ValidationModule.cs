using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Modules.Validation.Views;
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using SelvaTor.Core.Events;

namespace HXApp.Modules.Validation
{
    /// <summary>
    /// Shows the manual validation view for every viewed HX result.
    /// </summary>
    [ModuleExport("HXApp.Modules.Validation.ValidationModule", typeof(ValidationModule))]
    public class ValidationModule : Module
    {
        private readonly string _manualValidationRegion = Regions.ManualValidationRegion.ToString();

        public override void Initialize()
        {
            // The view model listens for results itself, so it is made now: one made while a result
            // is being published would miss that result.
            ServiceLocator.GetInstance<ManualValidationViewModel>();
            EventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread);
            EventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed, ThreadOption.UIThread);
        }

        private void OnViewResult(Result result)
        {
            AdaptSharedView(typeof(ManualValidationView), _manualValidationRegion);
        }

        private void OnClosed(object value)
        {
            if (!RegionManager.Regions.ContainsRegionWithName(_manualValidationRegion))
            {
                return;
            }

            var region = RegionManager.Regions[_manualValidationRegion];
            foreach (var view in new System.Collections.Generic.List<object>(region.Views))
            {
                if (view is ManualValidationView)
                {
                    region.Remove(view);
                }
            }
        }
    }
}
