// Stand-in for Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem of the Extended WPF Toolkit, which is not
// served here.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// One property of the object shown in a <see cref="PropertyGrid"/>. <see cref="Value"/> is bound
    /// two-way to the property, so editors bind to it.
    /// </summary>
    public class PropertyItem : DependencyObject
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(object), typeof(PropertyItem),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public PropertyItem(object instance, PropertyDescriptor propertyDescriptor)
        {
            Instance = instance;
            PropertyDescriptor = propertyDescriptor;
            BindingOperations.SetBinding(this, ValueProperty, new Binding
            {
                Source = instance,
                Path = new PropertyPath("(0)", propertyDescriptor),
                Mode = propertyDescriptor.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay
            });
        }

        public object Instance { get; }

        public PropertyDescriptor PropertyDescriptor { get; }

        public Type PropertyType => PropertyDescriptor.PropertyType;

        public string DisplayName => PropertyDescriptor.DisplayName;

        public string Description => PropertyDescriptor.Description;

        public string Category => PropertyDescriptor.Category;

        public bool IsReadOnly => PropertyDescriptor.IsReadOnly;

        public object Value
        {
            get { return GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
    }
}
