namespace Microsoft.Practices.Prism.Regions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using Microsoft.Practices.ServiceLocation;
    using SelvaTor.Composition.Adapters;

    /// <summary>
    /// Class for extension methods to <see cref="IRegionManager"/>
    /// </summary>
    public static partial class RegionManagerExtensions
    {
        /// <summary>
        /// Adds a view to the given region of a specific type.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of the target region to add view to.</param>
        public static void Display<T>(this IRegionManager regionManager, string regionName, IServiceLocator serviceLocator) where T : UIElement
        {
            // Forwards to the non-generic overload taking a Type, so the checks on the region name
            // and view type happen there.
            Display(regionManager, regionName, typeof(T), serviceLocator);
        }

        /// <summary>
        /// Removes all instances of a given type of view from the given region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of the target region to add view to.</param>
        /// <param name="viewType">Type of view to remove from the region.</param>
        public static void RemoveAllFromRegion(this IRegionManager regionManager, string regionName, Type viewType)
        {
            // An unknown region name makes this a silent no-op rather than an error.
            if (regionManager.Regions.ContainsRegionWithName(regionName))
            {
                // The matches are copied with ToList first, because removing from the region
                // changes its Views collection, and enumerating a live collection while it changes
                // would throw.
                foreach (var view in regionManager.Regions[regionName].Views.Where(view => view.GetType() == viewType).ToList())
                {
                    regionManager.Regions[regionName].Remove(view);
                    // The repository entry is dropped as well, so the docking panel that held this
                    // view is cleared and closed instead of staying on screen with no region
                    // behind it.
                    AvalonDockMovableViewRepository.Remove(view);
                }
            }
        }

        /// <summary>
        /// Removes all instances of a given type of view from the given region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of the target region to add view to.</param>
        public static void RemoveAllFromRegion<T>(this IRegionManager regionManager, string regionName) where T : UIElement
        {
            RemoveAllFromRegion(regionManager, regionName, typeof(T));
        }

        /// <summary>
        /// Removes all instances of a given type of view from arbitrary region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="viewType">Type of view to remove from the region.</param>
        public static void RemoveAll(this IRegionManager regionManager, Type viewType)
        {
            // Walks every registered region, so a view of this type is removed wherever it was
            // placed.
            foreach (IRegion region in regionManager.Regions)
            {
                // ToList takes a snapshot of the matches before any removal; the comparison is on
                // the exact runtime type, so instances of subclasses are left in place.
                foreach (var view in region.Views.Where(view => view.GetType() == viewType).ToList())
                {
                    region.Remove(view);
                    AvalonDockMovableViewRepository.Remove(view);
                }
            }
        }

        /// <summary>
        /// Removes all instances of a given type of view from arbitrary region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        public static void RemoveAll<T>(this IRegionManager regionManager) where T : UIElement
        {
            RemoveAll(regionManager, typeof(T));
        }

        /// <summary>
        /// Find an existing view in a specific region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="viewType">Type of view to find.</param>
        /// <param name="title">Window title of the view to find.</param>
        /// <returns>First instance of a matching view in the region, or <see langword="null"/> if none is found.</returns>
        public static UIElement FindExistingView(this IRegionManager regionManager, string regionName, Type viewType, string title)
        {
            var result = regionManager.FindAllExistingViews(regionName, viewType, title);

            // The lookup returns null, not an empty sequence, when the region name is unknown, so
            // that case has to be checked before FirstOrDefault.
            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Find an existing view in a specific region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="title">Window title of the view to find.</param>
        /// <returns>First instance of a matching view in the region, or <see langword="null"/> if none is found.</returns>
        public static T FindExistingView<T>(this IRegionManager regionManager, string regionName, string title) where T : UIElement
        {
            // Checked here because the generic title lookup also returns null for an unknown
            // region, and FirstOrDefault would then throw on it.
            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                return null;
            }

            return FindAllExistingViews<T>(regionManager, regionName, title).FirstOrDefault();
        }

        /// <summary>
        /// Find an existing view in a specific region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="viewType">Type of view to find.</param>
        /// <returns>First instance of a matching view in the region, or <see langword="null"/> if none is found.</returns>
        public static UIElement FindExistingView(this IRegionManager regionManager, string regionName, Type viewType)
        {
            var result = regionManager.FindAllExistingViews(regionName, viewType);

            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Find an existing view in a specific region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <returns>First instance of a matching view in the region, or <see langword="null"/> if none is found.</returns>
        public static T FindExistingView<T>(this IRegionManager regionManager, string regionName) where T : UIElement
        {
            var result = regionManager.FindAllExistingViews<T>(regionName);

            if (result == null)
            {
                return null;
            }

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Find all existing views of a particular type in a specific region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="viewType">Type of view to find.</param>
        /// <returns>List of all instances of the type in the region.</returns>
        public static IEnumerable<UIElement> FindAllExistingViews(this IRegionManager regionManager, string regionName, Type viewType)
        {
            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                return null;
            }

            // Matching is on the exact runtime type, so subclasses of viewType are not found. The
            // query is lazy and is evaluated against the region's views only when it is
            // enumerated.
            return
                regionManager.Regions[regionName].Views.Where(item => item.GetType() == viewType)
                    .Cast<UIElement>();
        }

        /// <summary>
        /// Find all existing views of a particular type in a specific region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <returns>List of all instances of the type in the region.</returns>
        public static IEnumerable<T> FindAllExistingViews<T>(this IRegionManager regionManager, string regionName) where T : UIElement
        {
            var result = regionManager.FindAllExistingViews(regionName, typeof(T));

            // A null result here means the region does not exist; that null is passed through to
            // the caller rather than turned into an empty sequence.
            if (result == null)
            {
                return null;
            }

            return result.Cast<T>();
        }

        /// <summary>
        /// Find one or all existing views of a particular type in a specific region.
        /// </summary>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="viewType">Type of view to find.</param>
        /// <param name="title">Window title of the view to find.</param>
        /// <returns>List of all instances of the type in the region.</returns>
        public static IEnumerable<UIElement> FindAllExistingViews(this IRegionManager regionManager, string regionName, Type viewType, string title)
        {
            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                return null;
            }

            // The title is compared with the view's ToString(). Views whose ToString() does not
            // return their title will never match.
            return
                regionManager.Regions[regionName].Views.Where(item => item.GetType() == viewType && item.ToString() == title)
                    .Cast<UIElement>();
        }

        /// <summary>
        /// Find one or all existing views of a particular type in a specific region.
        /// </summary>
        /// <typeparam name="T">View type</typeparam>
        /// <param name="regionManager">Instance of <see cref="IRegionManager"/></param>
        /// <param name="regionName">Name of region.</param>
        /// <param name="title">Window title of the view to find.</param>
        /// <returns>List of all instances of the type in the region.</returns>
        public static IEnumerable<T> FindAllExistingViews<T>(this IRegionManager regionManager, string regionName, string title) where T : UIElement
        {
            if (!regionManager.Regions.ContainsRegionWithName(regionName))
            {
                return null;
            }

            // Unlike the non-generic overloads, "is T" also matches subclasses of T. Two otherwise
            // identical calls can therefore find different views.
            return
                regionManager.Regions[regionName].Views.Where(item => item is T && item.ToString() == title)
                    .Cast<T>();
        }
    }
}
