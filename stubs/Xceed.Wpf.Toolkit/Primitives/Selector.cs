// Stand-in for Xceed.Wpf.Toolkit.Primitives.Selector of the Extended WPF Toolkit, which is not served
// here: an items control whose items are ticked on and off.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit.Primitives
{
    /// <summary>
    /// Shows each item as a check box. <see cref="SelectedValue"/> is the ticked items' text joined by
    /// <see cref="Delimiter"/>, in item order; setting it ticks the items whose text it names.
    /// </summary>
    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
            nameof(SelectedValue), typeof(string), typeof(Selector),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((Selector)d).OnSelectedValueChanged()));

        public static readonly DependencyProperty DelimiterProperty = DependencyProperty.Register(
            nameof(Delimiter), typeof(string), typeof(Selector), new PropertyMetadata(","));

        private bool _updating;

        public string SelectedValue
        {
            get { return (string)GetValue(SelectedValueProperty); }
            set { SetValue(SelectedValueProperty, value); }
        }

        public string Delimiter
        {
            get { return (string)GetValue(DelimiterProperty); }
            set { SetValue(DelimiterProperty, value); }
        }

        public IList SelectedItems { get; } = new List<object>();

        /// <summary>
        /// Each item gets a plain CheckBox as its container in this stub, while the toolkit's
        /// Selector wraps each item in its own SelectorItem.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new CheckBox();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is CheckBox;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var checkBox = (CheckBox)element;
            checkBox.IsChecked = SelectedItems.Contains(item);
            checkBox.Checked += (s, e) => OnTicked(item, true);
            checkBox.Unchecked += (s, e) => OnTicked(item, false);
        }

        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            base.OnItemsChanged(e);
            OnSelectedValueChanged();
        }

        private void OnTicked(object item, bool ticked)
        {
            if (_updating) return;
            if (ticked && !SelectedItems.Contains(item)) SelectedItems.Add(item);
            if (!ticked) SelectedItems.Remove(item);
            _updating = true;
            SelectedValue = string.Join(Delimiter, Items.Cast<object>().Where(SelectedItems.Contains));
            _updating = false;
        }

        private void OnSelectedValueChanged()
        {
            if (_updating) return;
            var names = (SelectedValue ?? string.Empty).Split(new[] { Delimiter }, System.StringSplitOptions.RemoveEmptyEntries);
            _updating = true;
            SelectedItems.Clear();
            foreach (var item in Items)
            {
                // Items are matched only by their ToString text in this stub, while the toolkit's
                // Selector reads each item's value through ValueMemberPath when that is set.
                var ticked = names.Contains(item?.ToString());
                if (ticked) SelectedItems.Add(item);
                if (ItemContainerGenerator.ContainerFromItem(item) is CheckBox checkBox) checkBox.IsChecked = ticked;
            }
            _updating = false;
        }
    }
}
