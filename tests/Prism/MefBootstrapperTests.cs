/*
 * Runs a MefBootstrapper over a catalog of three test parts and checks that the exported module is
 * initialized with the shared region manager and event aggregator, and that the view it registers
 * for region "Main" ends up both in that region and on the shell. The shell is a plain
 * DependencyObject whose region is created and registered in CreateShell through a custom region
 * adapter.
 */
namespace SelvaTor.Tests.Prism
{
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Linq;
    using System.Windows;
    using Microsoft.Practices.Prism.MefExtensions;
    using Microsoft.Practices.Prism.MefExtensions.Modularity;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.ServiceLocation;
    using Xunit;

    public class MefBootstrapperTests
    {
        public class Shell : DependencyObject
        {
            /// <summary>
            /// Collects the views the adapter reports as added to its region.
            /// </summary>
            public readonly List<object> Shown = new List<object>();
        }

        [Export]
        public class View
        {
        }

        [Export]
        public class ShellAdapter : RegionAdapterBase<Shell>
        {
            [ImportingConstructor]
            public ShellAdapter(IRegionBehaviorFactory regionBehaviorFactory)
                : base(regionBehaviorFactory)
            {
            }

            protected override IRegion CreateRegion()
            {
                return new Region();
            }

            protected override void Adapt(IRegion region, Shell regionTarget)
            {
                // Each change's new items are appended, so Shown mirrors the views added to the
                // region.
                region.Views.CollectionChanged += (sender, e) => regionTarget.Shown.AddRange(e.NewItems.Cast<object>());
            }
        }

        [ModuleExport(typeof(StartModule))]
        public class StartModule : IModule
        {
            [Import]
            public IRegionManager RegionManager { get; set; }

            [Import]
            public IEventAggregator EventAggregator { get; set; }

            public void Initialize()
            {
                // View is registered by type and is itself exported, so it can be resolved when
                // "Main" is populated.
                RegionManager.RegisterViewWithRegion("Main", typeof(View));
            }
        }

        private sealed class Bootstrapper : MefBootstrapper
        {
            public Shell TheShell;

            protected override void ConfigureAggregateCatalog()
            {
                // The catalog holds only these three types; the region manager and event
                // aggregator the module imports come from the bootstrapper's own defaults.
                AggregateCatalog.Catalogs.Add(new TypeCatalog(typeof(View), typeof(ShellAdapter), typeof(StartModule)));
            }

            protected override RegionAdapterMappings ConfigureRegionAdapterMappings()
            {
                var mappings = base.ConfigureRegionAdapterMappings();
                // Maps Shell to the exported adapter, which CreateShell looks up again through the
                // mappings.
                mappings.RegisterMapping(typeof(Shell), Container.GetExportedValue<ShellAdapter>());
                return mappings;
            }

            protected override DependencyObject CreateShell()
            {
                // Made in code, as the attached RegionName needs WPF's property system.
                TheShell = new Shell();
                var adapter = Container.GetExportedValue<RegionAdapterMappings>().GetMapping(typeof(Shell));
                // The region is initialized on the shell and added to the region manager under
                // "Main" directly.
                Container.GetExportedValue<IRegionManager>().Regions.Add(adapter.Initialize(TheShell, "Main"));
                return TheShell;
            }
        }

        [Fact]
        public void RunInitializesExportedModulesWhoseViewsReachTheShellRegion()
        {
            var bootstrapper = new Bootstrapper();
            // Run creates the shell before it initializes modules, so "Main" already exists when
            // StartModule registers View.
            bootstrapper.Run();

            var locator = ServiceLocator.Current;
            var module = locator.GetAllInstances<IModule>().OfType<StartModule>().Single();
            // Assert.Same shows the module's imports are the container's shared instances.
            Assert.Same(locator.GetInstance<IEventAggregator>(), module.EventAggregator);
            Assert.Same(locator.GetInstance<IRegionManager>(), module.RegionManager);
            Assert.IsType<View>(module.RegionManager.Regions["Main"].Views.Single());
            Assert.IsType<View>(bootstrapper.TheShell.Shown.Single());
        }
    }
}
