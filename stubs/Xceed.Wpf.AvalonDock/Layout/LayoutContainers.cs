// Stand-in for the container classes (Xceed.Wpf.AvalonDock.Layout) of AvalonDock, part of the Extended
// WPF Toolkit, which is not served here.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>The top of a layout; holds the root panel and knows the active content.</summary>
    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootPanel;
        private LayoutContent _activeContent;

        public LayoutPanel RootPanel
        {
            get { return _rootPanel; }
            set
            {
                if (_rootPanel != null) Release(_rootPanel);
                _rootPanel = value;
                if (value != null) Adopt(value);
            }
        }

        /// <summary>The active content; making another one active deactivates this one.</summary>
        public LayoutContent ActiveContent
        {
            get { return _activeContent; }
            set
            {
                if (_activeContent == value) return;
                var previous = _activeContent;
                _activeContent = value;
                if (previous != null) previous.IsActive = false;
                if (value != null) value.IsActive = true;
            }
        }

        internal override void RemoveChild(LayoutElement child)
        {
            if (child == _rootPanel) RootPanel = null;
        }
    }

    /// <summary>Panes and panels side by side (Horizontal) or stacked (Vertical).</summary>
    [ContentProperty(nameof(Children))]
    public class LayoutPanel : LayoutGroup
    {
        public LayoutPanel()
        {
            Children = new LayoutChildren<LayoutGroup>(this);
        }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;

        public ObservableCollection<LayoutGroup> Children { get; }

        internal override void RemoveChild(LayoutElement child)
        {
            Children.Remove((LayoutGroup)child);
        }
    }

    /// <summary>A pane of tool views (anchorables), one tab each.</summary>
    [ContentProperty(nameof(Children))]
    public class LayoutAnchorablePane : LayoutGroup
    {
        public LayoutAnchorablePane()
        {
            Children = new LayoutChildren<LayoutAnchorable>(this);
        }

        public ObservableCollection<LayoutAnchorable> Children { get; }

        internal override void RemoveChild(LayoutElement child)
        {
            Children.Remove((LayoutAnchorable)child);
        }
    }

    /// <summary>A pane of documents, one tab each.</summary>
    [ContentProperty(nameof(Children))]
    public class LayoutDocumentPane : LayoutGroup
    {
        public LayoutDocumentPane()
        {
            Children = new LayoutChildren<LayoutContent>(this);
        }

        public ObservableCollection<LayoutContent> Children { get; }

        internal override void RemoveChild(LayoutElement child)
        {
            Children.Remove((LayoutContent)child);
        }
    }
}
