using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Regions;
using SelvaTor.Core;

namespace HXApp.Modules.Project
{
    /// <summary>
    /// Offers the Gothenburg export of the HX result being viewed in the Tools menu.
    /// </summary>
    [ModuleExport("HXApp.Modules.Project.ExportModule", typeof(ExportModule))]
    public class ExportModule : Module
    {
        public override void Initialize()
        {
            RegionManager.RegisterViewWithRegion(Regions.Tools.ToString(), typeof(ExportMenuItem));
        }
    }
}
