// Stand-in for the PropertyGrid attributes of the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which is
// not served here. Only what the tree uses; no WPF type, so it loads under Mono.
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>
    /// Position of a property within its category in the property grid (lower comes first).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyOrderAttribute : Attribute
    {
        public PropertyOrderAttribute(int order)
        {
            Order = order;
        }

        public int Order { get; }
    }

    /// <summary>
    /// Marks a property whose value the property grid opens in place, showing its own properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class, AllowMultiple = false)]
    public class ExpandableObjectAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the <see cref="IItemsSource"/> type whose values the property grid offers as choices.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ItemsSourceAttribute : Attribute
    {
        public ItemsSourceAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    /// <summary>
    /// Position of a category in the property grid (lower comes first); one per category on a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CategoryOrderAttribute : Attribute
    {
        public CategoryOrderAttribute(string name, int order)
        {
            Name = name;
            Order = order;
        }

        public string Name { get; }

        public int Order { get; }

        // Several instances sit on one class; a distinct id keeps TypeDescriptor from merging them.
        public override object TypeId => this;
    }
}
