// Stand-in for Xceed.Wpf.AvalonDock.DockingManager of AvalonDock, part of the Extended WPF Toolkit,
// which is not served here: shows a layout as split panels of tabbed panes.
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Layout;

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Hosts a <see cref="LayoutRoot"/>. Each <see cref="LayoutPanel"/> becomes a grid whose parts are
    /// sized by their DockWidth or DockHeight and parted by splitters; each pane becomes a tab control
    /// over its children (anchorables with tabs below, documents with tabs above), every tab with a
    /// close button. The panels and panes are read when <see cref="Layout"/> is set; the pane children
    /// may change at any time.
    /// </summary>
    [ContentProperty(nameof(Layout))]
    public class DockingManager : ContentControl
    {
        /// <summary>
        /// The layout starts as null in this stub, so nothing shows until one is set, unlike
        /// AvalonDock, whose DockingManager starts with a layout holding an empty document pane.
        /// </summary>
        public static readonly DependencyProperty LayoutProperty = DependencyProperty.Register(
            nameof(Layout), typeof(LayoutRoot), typeof(DockingManager),
            new PropertyMetadata(null, (d, e) => ((DockingManager)d).OnLayoutChanged((LayoutRoot)e.OldValue, (LayoutRoot)e.NewValue)));

        private static readonly DataTemplate TabHeaderTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
            " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<StackPanel Orientation='Horizontal'><TextBlock Text='{Binding Title}' VerticalAlignment='Center' />" +
            "<Button Content='×' Command='{x:Static ApplicationCommands.Close}' CommandParameter='{Binding}'" +
            " Margin='4,0,0,0' Padding='2,0' BorderThickness='0' Background='Transparent' /></StackPanel></DataTemplate>");

        private static readonly DataTemplate TabContentTemplate = (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<ContentPresenter Content='{Binding Content}' /></DataTemplate>");

        private static readonly Style TabItemStyle = (Style)XamlReader.Parse(
            "<Style TargetType='TabItem' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<Setter Property='IsSelected' Value='{Binding IsSelected, Mode=TwoWay}' /></Style>");

        public LayoutRoot Layout
        {
            get { return (LayoutRoot)GetValue(LayoutProperty); }
            set { SetValue(LayoutProperty, value); }
        }

        protected override IEnumerator LogicalChildren
        {
            get
            {
                var children = new List<object>();
                var inner = base.LogicalChildren;
                while (inner != null && inner.MoveNext()) children.Add(inner.Current);
                if (Layout != null) children.Add(Layout);
                return children.GetEnumerator();
            }
        }

        private void OnLayoutChanged(LayoutRoot oldLayout, LayoutRoot newLayout)
        {
            if (oldLayout != null) RemoveLogicalChild(oldLayout);
            if (newLayout != null) AddLogicalChild(newLayout);
            // AvalonDock keeps its view in step with later changes to the layout tree, while this
            // stub's view is fixed once built here. This stub also offers no floating windows,
            // auto-hide or drag-and-drop docking.
            Content = newLayout?.RootPanel == null ? null : CreateView(newLayout.RootPanel);
        }

        private static FrameworkElement CreateView(LayoutGroup group)
        {
            switch (group)
            {
                case LayoutAnchorablePane anchorablePane:
                    return CreatePaneView(anchorablePane.Children, Dock.Bottom);
                case LayoutDocumentPane documentPane:
                    return CreatePaneView(documentPane.Children, Dock.Top);
                default:
                    return CreatePanelView((LayoutPanel)group);
            }
        }

        private static FrameworkElement CreatePanelView(LayoutPanel panel)
        {
            var horizontal = panel.Orientation == Orientation.Horizontal;
            var grid = new Grid();
            foreach (var child in panel.Children)
            {
                if (grid.Children.Count > 0)
                {
                    AddPart(grid, horizontal, GridLength.Auto, new GridSplitter
                    {
                        Width = horizontal ? 4 : double.NaN,
                        Height = horizontal ? double.NaN : 4,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        ResizeBehavior = GridResizeBehavior.PreviousAndNext
                    });
                }

                AddPart(grid, horizontal, horizontal ? child.DockWidth : child.DockHeight, CreateView(child));
            }

            return grid;
        }

        private static void AddPart(Grid grid, bool horizontal, GridLength size, UIElement part)
        {
            if (horizontal)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                Grid.SetColumn(part, grid.ColumnDefinitions.Count - 1);
            }
            else
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = size });
                Grid.SetRow(part, grid.RowDefinitions.Count - 1);
            }

            grid.Children.Add(part);
        }

        private static FrameworkElement CreatePaneView(IEnumerable children, Dock tabPlacement)
        {
            var tabControl = new TabControl
            {
                ItemsSource = children,
                TabStripPlacement = tabPlacement,
                ItemTemplate = TabHeaderTemplate,
                ContentTemplate = TabContentTemplate,
                ItemContainerStyle = TabItemStyle
            };
            tabControl.CommandBindings.Add(new CommandBinding(ApplicationCommands.Close,
                (sender, e) => (e.Parameter as LayoutContent)?.Close(),
                (sender, e) => e.CanExecute = e.Parameter is LayoutContent));
            return tabControl;
        }
    }
}
