// Stand-in for the content classes (Xceed.Wpf.AvalonDock.Layout) of AvalonDock, part of the Extended
// WPF Toolkit, which is not served here.
using System;
using System.Windows;
using System.Windows.Markup;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A view shown as a tab of a pane, under <see cref="Title"/>.
    /// </summary>
    [ContentProperty(nameof(Content))]
    public abstract class LayoutContent : LayoutElement
    {
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
            nameof(Content), typeof(object), typeof(LayoutContent));

        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
            nameof(Title), typeof(string), typeof(LayoutContent));

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(LayoutContent));

        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            nameof(IsActive), typeof(bool), typeof(LayoutContent),
            new PropertyMetadata(false, (d, e) => ((LayoutContent)d).OnIsActiveChanged((bool)e.NewValue)));

        /// <summary>Raised when the content has been closed and taken out of its pane.</summary>
        public event EventHandler Closed;

        public object Content
        {
            get { return GetValue(ContentProperty); }
            set { SetValue(ContentProperty, value); }
        }

        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        /// <summary>Whether this is the shown tab of its pane.</summary>
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        /// <summary>Whether this is the one active content of the layout; activating selects it.</summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// Takes the content out of its pane and raises <see cref="Closed"/>; does nothing when it is
        /// in no pane.
        /// </summary>
        public void Close()
        {
            if (Container == null) return;
            IsActive = false;
            Container.RemoveChild(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private void OnIsActiveChanged(bool isActive)
        {
            var root = Root;
            if (isActive)
            {
                IsSelected = true;
                if (root != null) root.ActiveContent = this;
            }
            else if (root != null && root.ActiveContent == this)
            {
                root.ActiveContent = null;
            }
        }
    }

    /// <summary>A tool view, shown in a <see cref="LayoutAnchorablePane"/>.</summary>
    public class LayoutAnchorable : LayoutContent
    {
        /// <summary>
        /// Shows the anchorable: puts it back into the pane it was last in when it was closed, and
        /// selects it.
        /// </summary>
        public void Show()
        {
            if (Container == null && PreviousContainer is LayoutAnchorablePane pane) pane.Children.Add(this);
            IsSelected = true;
        }
    }

    /// <summary>A document view, shown in a <see cref="LayoutDocumentPane"/>.</summary>
    public class LayoutDocument : LayoutContent
    {
    }
}
