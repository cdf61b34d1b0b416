namespace SelvaTor.Composition.Adapters
{
    using System.Collections.Specialized;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;

    using Microsoft.Practices.Prism.Regions;

    /// <summary>
    /// Prism region adapted for a WPF Menu
    /// </summary>
    [Export]
    public class MenuRegionAdapter : RegionAdapterBase<Menu>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MenuRegionAdapter"/> class.
        /// </summary>
        /// <param name="regionBehaviorFactory">
        /// The region behavior factory.
        /// </param>
        [ImportingConstructor]
        public MenuRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        /// <summary>
        /// Creates the region.
        /// </summary>
        /// <returns>
        /// A new Region instance.
        /// </returns>
        protected override IRegion CreateRegion()
        {
            return new Region();
        }

        /// <summary>
        /// Adapts the specified region.
        /// </summary>
        /// <param name="region">
        /// The region.
        /// </param>
        /// <param name="regionTarget">
        /// The region target.
        /// </param>
        protected override void Adapt(IRegion region, Menu regionTarget)
        {
            region.Views.CollectionChanged += (sender, e) => OnViewsCollectionChanged(e, regionTarget);
        }

        private static void OnViewsCollectionChanged(NotifyCollectionChangedEventArgs e, Menu regionTarget)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        if (newItem is MenuItem)
                        {
                            // Each new entry is inserted before the last two existing items, so
                            // those two always stay at the end. The menu must already hold at
                            // least two items, or the index goes negative and Insert throws. For
                            // example, with 5 items present the new entry goes in at index 3.
                            regionTarget.Items.Insert(regionTarget.Items.Count - 2, newItem);
                        }
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        // Views that were skipped when added are never found here, so removing
                        // them does nothing.
                        if (regionTarget.Items.Contains(oldItem))
                        {
                            regionTarget.Items.Remove(oldItem);
                        }
                    }

                    break;
            }
        }
    }
}
