namespace SelvaTor.Composition.Adapters
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// Repository for storing active Avalon dock views.
    /// </summary>
    internal static class AvalonDockMovableViewRepository
    {
        /// <summary>
        /// The thread Lock
        /// </summary>
        private static readonly object threadLock = new object();

        /// <summary>
        /// The views
        /// </summary>
        private static readonly Dictionary<object, ILayoutElement> views = new Dictionary<object, ILayoutElement>();

        /// <summary>
        /// Adds the specified content.
        /// </summary>
        /// <param name="view">The view.</param>
        /// <param name="element">The element.</param>
        public static void Add(object view, ILayoutElement element)
        {
            lock (threadLock)
            {
                // Dictionary.Add throws if the view is already present, so the same view object
                // must not be added through an adapter twice without being removed in between.
                views.Add(view, element);
            }
        }

        /// <summary>
        /// Removes the specified view content.
        /// </summary>
        /// <param name="view">The view content.</param>
        public static void Remove(object view)
        {
            lock (threadLock)
            {
                if (views.ContainsKey(view))
                {
                    var layoutContent = views[view] as LayoutContent;

                    // A NullReferenceException thrown while closing is swallowed, so the entry
                    // below is still removed from the map.
                    try
                    {
                        if (layoutContent != null)
                        {
                            // The content is detached before the panel closes, so the view is no
                            // longer parented to the panel and can be placed somewhere else later.
                            layoutContent.Content = null;

                            layoutContent.Close();
                        }
                    }
                    catch (NullReferenceException)
                    {
                        // Known Issue in AvalonDock 
                        // (http://www.codeproject.com/Bugs/778870/a-bug-in-avalondock-NET-controls#xx4235196xx).
                    }

                    views.Remove(view);
                }
            }
        }

        /// <summary>
        /// Get the views.
        /// </summary>
        /// <typeparam name="T">The type</typeparam>
        /// <returns>Returns all of the views of the specified type</returns>
        public static IEnumerable<object> GetViews<T>()
        {
            // This reads the dictionary under the lock and returns a snapshot, so the caller may
            // enumerate it while views are added or removed.
            lock (threadLock)
            {
                return views.Keys.Where(view => view is T).ToList();
            }
        }
    }
}
