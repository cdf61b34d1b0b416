// Stand-in for the PropertyGrid item sources of the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which
// is not served here. Only what the tree uses; no WPF type, so it loads under Mono.
using System.Collections.Generic;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>
    /// Supplies the choices of a property marked with <see cref="ItemsSourceAttribute"/>.
    /// </summary>
    public interface IItemsSource
    {
        ItemCollection GetValues();
    }

    /// <summary>
    /// One choice: the value stored in the property and the text shown for it.
    /// </summary>
    public class Item
    {
        public object Value { get; set; }

        public string DisplayName { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// The choices of an <see cref="IItemsSource"/>, in the order they are shown.
    /// </summary>
    public class ItemCollection : List<Item>
    {
        /// <summary>
        /// Adds a value shown as its own text.
        /// </summary>
        public void Add(object value)
        {
            Add(value, value?.ToString());
        }

        public void Add(object value, string displayName)
        {
            // base.Add: a plain Add here would pick Add(object) and wrap the item again.
            base.Add(new Item { Value = value, DisplayName = displayName });
        }
    }
}
