// Stand-in for the editors (Xceed.Wpf.Toolkit.PropertyGrid.Editors) of the Extended WPF Toolkit,
// which is not served here.
using System.Windows;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    /// <summary>
    /// Makes the control that edits one property; named by a System.ComponentModel.EditorAttribute
    /// on the property.
    /// </summary>
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }

    /// <summary>
    /// An editor made of one control of type <typeparamref name="T"/>, whose
    /// <see cref="ValueProperty"/> is bound to the property's value.
    /// </summary>
    public abstract class TypeEditor<T> : ITypeEditor where T : FrameworkElement, new()
    {
        protected T Editor { get; set; }

        protected DependencyProperty ValueProperty { get; set; }

        public virtual FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            Editor = CreateEditor();
            SetValueDependencyProperty();
            ResolveValueBinding(propertyItem);
            return Editor;
        }

        protected virtual T CreateEditor()
        {
            return new T();
        }

        protected abstract void SetValueDependencyProperty();

        protected virtual IValueConverter CreateValueConverter()
        {
            return null;
        }

        protected virtual void ResolveValueBinding(PropertyItem propertyItem)
        {
            BindingOperations.SetBinding(Editor, ValueProperty, new Binding(nameof(PropertyItem.Value))
            {
                Source = propertyItem,
                Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                Converter = CreateValueConverter(),
                ValidatesOnExceptions = true
            });
        }
    }
}
