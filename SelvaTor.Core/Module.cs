using System;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;

namespace SelvaTor.Core
{
    /// <summary>
    /// Base of every module: the shell's services come in through MEF before
    /// <see cref="Initialize"/> is called.
    /// </summary>
    public abstract class Module : IModule
    {
        [Import]
        protected IEventAggregator EventAggregator { get; set; }

        [Import]
        protected IRegionManager RegionManager { get; set; }

        [Import]
        protected IServiceLocator ServiceLocator { get; set; }

        [Import(AllowDefault = true)]
        protected IDocumentManager DocumentManager { get; set; }

        public abstract void Initialize();

        /// <summary>
        /// Shows the one shared view of <paramref name="viewType"/> in the region: the view already
        /// there is activated, else one is made by the service locator and added. A region that
        /// does not exist yet gets the view when it is created.
        /// </summary>
        protected void AdaptSharedView(Type viewType, string regionName)
        {
            if (!RegionManager.Regions.ContainsRegionWithName(regionName))
            {
                RegionManager.RegisterViewWithRegion(regionName, viewType);
                return;
            }

            var region = RegionManager.Regions[regionName];
            var view = region.Views.FirstOrDefault(v => v != null && v.GetType() == viewType);
            if (view == null)
            {
                view = ServiceLocator.GetInstance(viewType);
                region.Add(view);
            }

            region.Activate(view);
        }
    }
}
