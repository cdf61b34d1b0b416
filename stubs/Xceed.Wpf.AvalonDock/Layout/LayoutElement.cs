// Stand-in for the layout model (Xceed.Wpf.AvalonDock.Layout) of AvalonDock, part of the Extended WPF
// Toolkit, which is not served here.
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A node of the dock layout: the root, a panel, a pane or a piece of content.
    /// </summary>
    public interface ILayoutElement
    {
    }

    /// <summary>
    /// Base of the layout nodes. Each node is the logical child of the node holding it, so a region
    /// manager set on the window is found from a pane.
    /// </summary>
    public abstract class LayoutElement : FrameworkContentElement, ILayoutElement
    {
        /// <summary>The node that holds this one, or null.</summary>
        internal LayoutElement Container { get; private set; }

        /// <summary>The node that last held this one.</summary>
        internal LayoutElement PreviousContainer { get; private set; }

        internal LayoutRoot Root
        {
            get
            {
                var element = this;
                while (element != null && !(element is LayoutRoot)) element = element.Container;
                return (LayoutRoot)element;
            }
        }

        internal void Adopt(LayoutElement child)
        {
            // A node moves: it leaves the node that held it before.
            if (child.Container != null && child.Container != this) child.Container.RemoveChild(child);
            AddLogicalChild(child);
            child.Container = this;
        }

        internal void Release(LayoutElement child)
        {
            if (child.Container != this) return;
            RemoveLogicalChild(child);
            child.Container = null;
            child.PreviousContainer = this;
        }

        internal virtual void RemoveChild(LayoutElement child)
        {
        }
    }

    /// <summary>
    /// The children of a layout node; adding one makes this node its container.
    /// </summary>
    internal sealed class LayoutChildren<T> : ObservableCollection<T> where T : LayoutElement
    {
        private readonly LayoutElement _owner;

        public LayoutChildren(LayoutElement owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            _owner.Adopt(item);
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _owner.Release(item);
        }

        protected override void SetItem(int index, T item)
        {
            var old = this[index];
            _owner.Adopt(item);
            base.SetItem(index, item);
            _owner.Release(old);
        }

        protected override void ClearItems()
        {
            var old = this.ToList();
            base.ClearItems();
            foreach (var item in old) _owner.Release(item);
        }
    }

    /// <summary>
    /// A panel or pane; its size along the parent panel's orientation is DockWidth or DockHeight.
    /// </summary>
    public abstract class LayoutGroup : LayoutElement
    {
        public static readonly DependencyProperty DockWidthProperty = DependencyProperty.Register(
            nameof(DockWidth), typeof(GridLength), typeof(LayoutGroup), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public static readonly DependencyProperty DockHeightProperty = DependencyProperty.Register(
            nameof(DockHeight), typeof(GridLength), typeof(LayoutGroup), new PropertyMetadata(new GridLength(1, GridUnitType.Star)));

        public GridLength DockWidth
        {
            get { return (GridLength)GetValue(DockWidthProperty); }
            set { SetValue(DockWidthProperty, value); }
        }

        public GridLength DockHeight
        {
            get { return (GridLength)GetValue(DockHeightProperty); }
            set { SetValue(DockHeightProperty, value); }
        }
    }
}
