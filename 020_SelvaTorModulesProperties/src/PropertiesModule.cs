/*
 * MEF exports this class as a Prism module whose initialization ties the properties view type to
 * the shell's properties pane region.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Modules.Properties.Views;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.MefExtensions.Modularity;


namespace SelvaTor.Modules.Properties
{
    [ModuleExport(typeof(PropertiesModule))]
    [ExportMetadata("Title", "Properties Pane")]
    [ExportMetadata("Type", "Module")]
    [ExportMetadata("Author", "SelvaTor")]
    [ExportMetadata("Version", "1.0")]
    [ExportMetadata("Description", "This module provides a display and the ability " +
         "to edit any selected element within the project or experiment.")]

  
    public sealed class PropertiesModule : Core.Module
    {
        public override void Initialize()
        {
            // Registering by type lets the region manager resolve the view from the container
            // whenever the region is shown.
            RegionManager.RegisterViewWithRegion(Regions.PropertiesPane.ToString(),
                                                 typeof (PropertiesView));
        }
    }
}
