// Stands in for the outside library Prism 5 MefExtensions (Microsoft.Practices.Prism.MefExtensions):
// only the members the tree calls.
namespace Microsoft.Practices.Prism.MefExtensions
{
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.Windows;
    using Microsoft.Practices.Prism.Modularity;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>
    /// Starts a MEF-composed application. <see cref="Run"/> composes the catalogs
    /// (<see cref="ConfigureAggregateCatalog"/> adds the application's parts), exports the event
    /// aggregator, region manager, region adapter mappings and service locator, sets
    /// <see cref="ServiceLocator.Current"/>, makes the shell and initializes every exported
    /// <see cref="IModule"/>.
    /// </summary>
    public abstract class MefBootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }

        protected CompositionContainer Container { get; set; }

        protected DependencyObject Shell { get; set; }

        public void Run()
        {
            this.AggregateCatalog = this.CreateAggregateCatalog();
            this.ConfigureAggregateCatalog();
            this.Container = this.CreateContainer();
            this.ConfigureContainer();
            this.ConfigureServiceLocator();
            this.ConfigureRegionAdapterMappings();

            // The shell is made once the locator is set, so the regions named in its markup can
            // find the region manager and their adapters.
            this.Shell = this.CreateShell();
            if (this.Shell != null)
            {
                this.InitializeShell();
            }

            this.InitializeModules();
        }

        protected virtual AggregateCatalog CreateAggregateCatalog()
        {
            return new AggregateCatalog();
        }

        /// <summary>
        /// Adds the catalogs that hold the application's parts and modules.
        /// </summary>
        protected virtual void ConfigureAggregateCatalog()
        {
        }

        protected virtual CompositionContainer CreateContainer()
        {
            return new CompositionContainer(this.AggregateCatalog);
        }

        /// <summary>
        /// Exports the shared services.
        /// </summary>
        protected virtual void ConfigureContainer()
        {
            this.Container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            this.Container.ComposeExportedValue<IRegionManager>(new RegionManager());
            this.Container.ComposeExportedValue<IRegionBehaviorFactory>(new RegionBehaviorFactory());
            this.Container.ComposeExportedValue<RegionAdapterMappings>(new RegionAdapterMappings());
            this.Container.ComposeExportedValue<IServiceLocator>(new MefServiceLocatorAdapter(this.Container));
        }

        protected virtual void ConfigureServiceLocator()
        {
            var locator = this.Container.GetExportedValue<IServiceLocator>();
            ServiceLocator.SetLocatorProvider(() => locator);
        }

        /// <summary>
        /// Returns the exported mappings; an override registers the adapters of the shell's
        /// controls on them.
        /// </summary>
        protected virtual RegionAdapterMappings ConfigureRegionAdapterMappings()
        {
            return this.Container.GetExportedValue<RegionAdapterMappings>();
        }

        /// <summary>
        /// Makes the shell (null when there is none).
        /// </summary>
        protected abstract DependencyObject CreateShell();

        /// <summary>
        /// Shows the shell; called only when <see cref="CreateShell"/> made one.
        /// </summary>
        protected virtual void InitializeShell()
        {
        }

        /// <summary>
        /// Calls <see cref="IModule.Initialize"/> on every module the container exports.
        /// </summary>
        protected virtual void InitializeModules()
        {
            foreach (var module in this.Container.GetExportedValues<IModule>())
            {
                module.Initialize();
            }
        }
    }
}
