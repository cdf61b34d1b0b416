namespace SelvaTor.Composition.Adapters
{
    using System;
    using System.Collections.Specialized;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using Microsoft.Practices.Prism.Regions;
    using Xceed.Wpf.AvalonDock.Layout;

    /// <summary>
    /// Prism adapter for an Avalon Dock Anchorable Pane.
    /// </summary>
    [Export]
    public class AnchorablePaneRegionAdapter : RegionAdapterBase<LayoutAnchorablePane>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AnchorablePaneRegionAdapter"/> class.
        /// </summary>
        /// <param name="regionBehaviorFactory">
        /// The region behavior factory.
        /// </param>
        [ImportingConstructor]
        public AnchorablePaneRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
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
        protected override void Adapt(IRegion region, LayoutAnchorablePane regionTarget)
        {
            region.Views.CollectionChanged += (sender, e) => this.OnViewsCollectionChanged(region, e, regionTarget);
        }

        /// <summary>
        /// Method for event of a change in the collection.
        /// </summary>
        /// <param name="region">
        /// The region.
        /// </param>
        /// <param name="e">The notified collection</param>
        /// <param name="regionTarget">
        /// The region target.
        /// </param>
        private void OnViewsCollectionChanged(IRegion region, NotifyCollectionChangedEventArgs e, LayoutAnchorablePane regionTarget)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        // A view that is already a LayoutAnchorable is used as it is. Any other
                        // view is wrapped in a new anchorable titled with its ToString().
                        var anchor = item is LayoutAnchorable ? item as LayoutAnchorable : new LayoutAnchorable { Content = item, Title = item.ToString() };

                        // The anchorable is added and the Closed handler attached only when no
                        // child already shows this content. Adding the same view again does not
                        // subscribe a second Closed handler.
                        if (regionTarget.Children.All(v => v.Content != item))
                        {
                            regionTarget.Children.Add(anchor);
                            // When the user closes the panel, the view is also taken out of the
                            // region, so the region and the panes stay in step.
                            anchor.Closed += (sender, eArgs) => this.AnchClosed(sender, eArgs, region);
                        }

                        anchor.IsActive = true;
                        anchor.Show();
                        // This runs even when the view was already shown, and the repository's Add
                        // throws on a key that is already present.
                        AvalonDockMovableViewRepository.Add(item, anchor);
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        var oldLayoutAnchorable = regionTarget.Children.FirstOrDefault(v => v.Content == item);

                        if (oldLayoutAnchorable != null)
                        {
                            regionTarget.Children.Remove(oldLayoutAnchorable);
                        }

                        // Whether or not a pane was found, this closes the view's tracked panel
                        // and forgets it.
                        AvalonDockMovableViewRepository.Remove(item);
                    }

                    break;
            }
        }

        /// <summary>
        /// Method for closed anchorables.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args</param>
        /// <param name="region">The region</param>
        private void AnchClosed(object sender, EventArgs e, IRegion region)
        {
            var sndr = sender as LayoutContent;
            // The Contains check stops a second removal when the Closed event is raised by a
            // removal that the region started itself.
            if (sndr != null && region.Views.Contains(sndr.Content))
            {
                region.Remove(sndr.Content);
            }
        }
    }

    /// <summary>
    /// Prism adapter for an Avalon Dock Document Pane.
    /// </summary>
    [Export]
    public class DocumentPaneRegionAdapter : RegionAdapterBase<LayoutDocumentPane>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentPaneRegionAdapter"/> class.
        /// </summary>
        /// <param name="regionBehaviorFactory">
        /// The region behavior factory.
        /// </param>
        [ImportingConstructor]
        public DocumentPaneRegionAdapter(IRegionBehaviorFactory regionBehaviorFactory)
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
        protected override void Adapt(IRegion region, LayoutDocumentPane regionTarget)
        {
            region.Views.CollectionChanged += (sender, e) => this.OnViewsCollectionChanged(region, e, regionTarget);
        }

        /// <summary>
        /// Method for event of a change in the collection.
        /// </summary>
        /// <param name="region">
        /// The region.
        /// </param>
        /// <param name="e">The notified collection</param>
        /// <param name="regionTarget">
        /// The region target.
        /// </param>
        private void OnViewsCollectionChanged(IRegion region, NotifyCollectionChangedEventArgs e, LayoutDocumentPane regionTarget)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (var item in e.NewItems)
                    {
                        // A view that is already LayoutContent is used directly; any other view is
                        // wrapped in a new LayoutDocument titled with its ToString().
                        var doc = item is LayoutContent ? item as LayoutContent : new LayoutDocument { Content = item, Title = item.ToString() };

                        if (regionTarget.Children.All(v => v.Content != item))
                        {
                            // New documents are inserted at index 0, so the newest tab comes first
                            // and is selected.
                            regionTarget.Children.Insert(0, doc);
                            doc.Closed += (sender, eArgs) => this.DocClosed(sender, eArgs, region);
                            doc.IsSelected = true;
                        }

                        doc.IsActive = true;
                        // As with anchorables, this runs even for content that is already shown,
                        // and the repository's Add throws on a duplicate key.
                        AvalonDockMovableViewRepository.Add(item, doc);
                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    foreach (var item in e.OldItems)
                    {
                        var oldLayoutContent = regionTarget.Children.FirstOrDefault(v => v.Content == item);

                        if (oldLayoutContent != null)
                        {
                            regionTarget.Children.Remove(oldLayoutContent);
                        }

                        AvalonDockMovableViewRepository.Remove(item);
                    }

                    break;
            }
        }

        /// <summary>
        /// Method for closed Documents.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The event args</param>
        /// <param name="region">The region</param>
        private void DocClosed(object sender, EventArgs e, IRegion region)
        {
            var sndr = sender as LayoutContent;
            // The Contains check avoids removing a view from the region a second time when the
            // region itself started the close.
            if (sndr != null && region.Views.Contains(sndr.Content))
            {
                region.Remove(sndr.Content);
            }
        }
    }
}
