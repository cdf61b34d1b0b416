namespace Microsoft.Practices.Prism.Regions
{
    using System;
    using System.Windows;
    using Microsoft.Practices.ServiceLocation;

    /// <summary>
    /// Class for extension methods to <see cref="IRegionManager"/>
    /// </summary>
    public static partial class RegionManagerExtensions
    {
        /// <summary>
        /// Adds a view to the given region of a specific type.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of the target region to add view to.</param>
        /// <param name="viewType">Type of view to add.</param>
        /// <param name="serviceLocator">Makes the view when the region holds none of its type.</param>
        public static void Display(this IRegionManager regionManager, string regionName, Type viewType, IServiceLocator serviceLocator)
        {
            if (!typeof(UIElement).IsAssignableFrom(viewType))
            {
                throw new ArgumentException($"{viewType} is not a view.", nameof(viewType));
            }

            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                throw new ArgumentException($"The region manager does not contain the region '{regionName}'.", nameof(regionName));
            }

            // A view of this type already in the region is shown again rather than made twice.
            var region = regionManager.Regions[regionName];
            var view = regionManager.FindExistingView(regionName, viewType) ?? serviceLocator.GetInstance(viewType);
            if (!region.Views.Contains(view))
            {
                region.Add(view);
            }

            region.Activate(view);
        }
    }
}
