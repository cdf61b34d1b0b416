// Stand-in for Xceed.Wpf.Toolkit.PropertyGrid.PropertyGrid of the Extended WPF Toolkit, which is not
// served here: lists the browsable properties of SelectedObject by category and edits them.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// Shows the browsable properties of <see cref="SelectedObject"/>, one expander per category
    /// (ordered by <see cref="CategoryOrderAttribute"/>, then by name) with the properties ordered by
    /// <see cref="PropertyOrderAttribute"/>, then by display name. The editor of a property is, in
    /// turn: the <see cref="ITypeEditor"/> its EditorAttribute names, a choice list for
    /// <see cref="ItemsSourceAttribute"/>, a nested grid for <see cref="ExpandableObjectAttribute"/>,
    /// text for read-only values, a check box for booleans, a choice list for enums, else a text box.
    /// </summary>
    public class PropertyGrid : ContentControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, e) => ((PropertyGrid)d).Build()));

        private bool _nested;

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        /// <summary>
        /// Only a list of category expanders is built here, while the toolkit's PropertyGrid also
        /// has a search box, sort buttons, a header naming the selected object and a summary pane.
        /// </summary>
        private void Build()
        {
            var instance = SelectedObject;
            if (instance == null)
            {
                Content = null;
                return;
            }

            var panel = new StackPanel();
            Grid.SetIsSharedSizeScope(panel, true);
            var categoryOrders = instance.GetType().GetCustomAttributes(typeof(CategoryOrderAttribute), true)
                .Cast<CategoryOrderAttribute>()
                .GroupBy(a => a.Name)
                .ToDictionary(g => g.Key, g => g.First().Order);
            var items = TypeDescriptor.GetProperties(instance, new Attribute[] { BrowsableAttribute.Yes })
                .Cast<PropertyDescriptor>()
                .Select(d => new PropertyItem(instance, d));

            foreach (var category in items.GroupBy(i => i.Category)
                .OrderBy(g => categoryOrders.TryGetValue(g.Key ?? string.Empty, out var order) ? order : int.MaxValue)
                .ThenBy(g => g.Key))
            {
                var grid = new Grid();
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "Name" });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                foreach (var item in category.OrderBy(i => (i.PropertyDescriptor.Attributes[typeof(PropertyOrderAttribute)] as PropertyOrderAttribute)?.Order ?? int.MaxValue)
                    .ThenBy(i => i.DisplayName))
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var label = new TextBlock { Text = item.DisplayName, Margin = new Thickness(2, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
                    if (!string.IsNullOrEmpty(item.Description))
                        label.ToolTip = item.Description;
                    var editor = CreateEditor(item);
                    editor.Margin = new Thickness(2);
                    Grid.SetRow(label, grid.RowDefinitions.Count - 1);
                    Grid.SetRow(editor, grid.RowDefinitions.Count - 1);
                    Grid.SetColumn(editor, 1);
                    grid.Children.Add(label);
                    grid.Children.Add(editor);
                }

                panel.Children.Add(new Expander { Header = category.Key, IsExpanded = true, Content = grid });
            }

            Content = _nested ? (object)panel : new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        }

        private static FrameworkElement CreateEditor(PropertyItem item)
        {
            var attributes = item.PropertyDescriptor.Attributes;
            var editorType = (attributes[typeof(EditorAttribute)] as EditorAttribute)?.EditorTypeName;
            var typeEditor = editorType == null ? null : Type.GetType(editorType);
            if (typeEditor != null && typeof(ITypeEditor).IsAssignableFrom(typeEditor))
                return ((ITypeEditor)Activator.CreateInstance(typeEditor)).ResolveEditor(item);

            if (attributes[typeof(ItemsSourceAttribute)] is ItemsSourceAttribute itemsSource)
            {
                var comboBox = new ComboBox
                {
                    ItemsSource = ((IItemsSource)Activator.CreateInstance(itemsSource.Type)).GetValues(),
                    DisplayMemberPath = nameof(Item.DisplayName),
                    SelectedValuePath = nameof(Item.Value),
                    IsEnabled = !item.IsReadOnly
                };
                return Bind(comboBox, Selector.SelectedValueProperty, item);
            }

            if (attributes[typeof(ExpandableObjectAttribute)] != null)
            {
                // An expandable property opens a whole nested PropertyGrid inside an expander
                // headed by the value's text, while the toolkit lists the sub-properties as
                // indented rows of the same grid.
                var nested = new PropertyGrid { _nested = true, Margin = new Thickness(8, 0, 0, 0) };
                var expander = new Expander { Content = nested };
                BindingOperations.SetBinding(expander, HeaderedContentControl.HeaderProperty, new Binding(nameof(PropertyItem.Value)) { Source = item });
                Bind(nested, SelectedObjectProperty, item);
                return expander;
            }

            var type = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
            if (item.IsReadOnly)
                return Bind(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, item);
            if (type == typeof(bool))
                return Bind(new CheckBox { IsThreeState = type != item.PropertyType }, ToggleButton.IsCheckedProperty, item);
            if (type.IsEnum)
                return Bind(new ComboBox { ItemsSource = Enum.GetValues(type) }, Selector.SelectedItemProperty, item);

            // Bound to the property itself, so the text converts to the property's type and a value
            // that does not convert is shown as an error.
            var textBox = new TextBox();
            BindingOperations.SetBinding(textBox, TextBox.TextProperty, new Binding
            {
                Source = item.Instance,
                Path = new PropertyPath("(0)", item.PropertyDescriptor),
                ValidatesOnExceptions = true
            });
            return textBox;
        }

        private static FrameworkElement Bind(FrameworkElement editor, DependencyProperty property, PropertyItem item)
        {
            BindingOperations.SetBinding(editor, property, new Binding(nameof(PropertyItem.Value))
            {
                Source = item,
                Mode = item.IsReadOnly || property == SelectedObjectProperty ? BindingMode.OneWay : BindingMode.TwoWay
            });
            return editor;
        }
    }
}
