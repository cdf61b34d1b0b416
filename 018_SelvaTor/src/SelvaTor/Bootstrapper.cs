using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.MefExtensions;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using SelvaTor.Composition.Adapters;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Modules.ExtensionManager;
using Xceed.Wpf.AvalonDock.Layout;

namespace SelvaTor
{
    /// <summary>
    /// Composes the shell's parts, the module assemblies beside it and those of the enabled
    /// components, maps the shell's region adapters and shows the shell.
    /// </summary>
    public class Bootstrapper : MefBootstrapper
    {
        /// <summary>
        /// Adds a catalog over every assembly in <paramref name="applicationFolder"/> and one over
        /// the current version folder of each enabled component that can be loaded.
        /// </summary>
        public static void AddModuleCatalogs(AggregateCatalog catalog, string applicationFolder, IEnumerable<ComponentInfo> components)
        {
            catalog.Catalogs.Add(new DirectoryCatalog(applicationFolder));
            foreach (var component in components.Where(c => c.Enabled && !c.HasError))
            {
                catalog.Catalogs.Add(new DirectoryCatalog(Path.Combine(component.AbsoluteVersionsPath, component.CurrentVersion.ToString())));
            }
        }

        protected override void ConfigureAggregateCatalog()
        {
            // The extension manager's developer mode decides whether unsigned components load.
            ComponentManager.DeveloperMode = new ExtensionManagerSettings().DeveloperMode;
            AggregateCatalog.Catalogs.Add(new AssemblyCatalog(typeof(Bootstrapper).Assembly));
            AddModuleCatalogs(AggregateCatalog, AppDomain.CurrentDomain.BaseDirectory, ComponentManager.GetComponents());
        }

        /// <summary>
        /// Also exports the document manager, which opens experiments with the exported experiment
        /// types.
        /// </summary>
        protected override void ConfigureContainer()
        {
            base.ConfigureContainer();
            var documentManager = new DocumentManager(Container.GetExportedValue<IEventAggregator>());
            foreach (var experimentType in Container.GetExportedValues<IExperimentType>())
            {
                documentManager.ExperimentTypes.Add(experimentType);
            }

            Container.ComposeExportedValue<IDocumentManager>(documentManager);
        }

        protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            var mappings = base.ConfigureRegionAdapterMappings();
            mappings.RegisterMapping(typeof(Menu), Container.GetExportedValue<MenuRegionAdapter>());
            mappings.RegisterMapping(typeof(MenuItem), Container.GetExportedValue<MenuItemRegionAdapter>());
            mappings.RegisterMapping(typeof(LayoutAnchorablePane), Container.GetExportedValue<AnchorablePaneRegionAdapter>());
            mappings.RegisterMapping(typeof(LayoutDocumentPane), Container.GetExportedValue<DocumentPaneRegionAdapter>());
            return mappings;
        }

        protected override DependencyObject CreateShell()
        {
            return Container.GetExportedValue<Shell>();
        }

        protected override void InitializeShell()
        {
            // Modules hand their shared resources (colours, brushes) to the application this way.
            foreach (var resources in Container.GetExportedValues<ResourceDictionary>("ApplicationResources"))
                Application.Current.Resources.MergedDictionaries.Add(resources);
            Application.Current.MainWindow = (Window)Shell;
            Application.Current.MainWindow.Show();
        }
    }
}
