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
    public class MenuItemRegionAdapter : RegionAdapterBase<MenuItem>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MenuItemRegionAdapter"/> class.
        /// </summary>
        /// <param name="regionBehaviorFactory">
        /// The region behavior factory.
        /// </param>
        [ImportingConstructor]
        public MenuItemRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
            : base(regionBehaviorFactory)
        {
        }

        #endregion

        #region Public Methods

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

        #endregion

        #region Methods

        /// <summary>
        /// Adapts the specified region.
        /// </summary>
        /// <param name="region">
        /// The region.
        /// </param>
        /// <param name="regionTarget">
        /// The region target.
        /// </param>
        protected override void Adapt(IRegion region, MenuItem regionTarget)
        {
            // The target MenuItem is captured in the handler, so every later change to the
            // region's views is mirrored into this one menu item.
            region.Views.CollectionChanged += (sender, e) => OnViewsCollectionChanged(e, regionTarget);
        }

        /// <summary>
        /// Handles changes to the Views collections of the adapted region.
        /// </summary>
        /// <param name="e">The notify collection changed event data.</param>
        /// <param name="regionTarget">
        /// The region target.
        /// </param>
        private static void OnViewsCollectionChanged(NotifyCollectionChangedEventArgs e, MenuItem regionTarget)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var newItem in e.NewItems)
                    {
                        // Only MenuItem views are added; a view of any other type stays in the
                        // region but never appears in the menu.
                        if (newItem is MenuItem)
                        {
                            regionTarget.Items.Add(newItem);
                        }
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var oldItem in e.OldItems)
                    {
                        // The Contains check keeps removal harmless for items that were skipped
                        // when added, because they were not MenuItems.
                        if (regionTarget.Items.Contains(oldItem))
                        {
                            regionTarget.Items.Remove(oldItem);
                        }
                    }

                    break;
            }
        }

        #endregion
    }
}
