/*
 * Provides an attached property that makes a bound property push its value to its source when
 * Enter is pressed, rather than waiting for the binding's own update trigger. The attached value
 * names which dependency property of the element to update. Setting it hooks PreviewKeyDown on the
 * element, and the key handler then reads the value back from the event source to find the binding
 * to update.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Practices.Prism.Commands;
using Proteomics.Core.Domain;
using SelvaTor.Core;

namespace Proteomics.Modules.Results.Views
{
     public static class 
        InputBindingsManager
    { 
        /// <summary>
        /// Holds a DependencyProperty identifier, e.g. TextBox.TextProperty. Null, the default,
        /// means no Enter handling.
        /// </summary>
        public static readonly DependencyProperty UpdatePropertySourceOnEnterProperty = 
            DependencyProperty.RegisterAttached(
                "UpdatePropertySourceOnEnter",
                typeof(DependencyProperty), 
                typeof(InputBindingsManager), 
                new PropertyMetadata(null, 
                    UpdatePropertySourceOnEnterPropertyChanged));

        public static void SetUpdatePropertySourceOnEnter(
            DependencyObject dp, DependencyProperty value)
        {
            dp.SetValue(UpdatePropertySourceOnEnterProperty, value);
        }

        public static DependencyProperty 
            GetUpdatePropertySourceOnEnter(DependencyObject dp)
        {
            return (DependencyProperty)dp.GetValue(
                UpdatePropertySourceOnEnterProperty);
        }

        static void UpdatePropertySourceOnEnterPropertyChanged(
            DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            var uie = dp as UIElement;
            // Only UIElements raise PreviewKeyDown, so other objects are ignored.
            if (uie == null) { return; }

            // Removing before adding means replacing one non-null value with another leaves
            // exactly one handler attached, and setting null detaches it.
            if (e.OldValue != null)
            {
                uie.PreviewKeyDown -= HandlePreviewKeyDown;
            }

            if (e.NewValue != null)
            {
                uie.PreviewKeyDown += HandlePreviewKeyDown;
            }
        }

        /// <summary>
        /// The key event is not marked handled, so Enter still reaches the element and its parents.
        /// </summary>
        static void HandlePreviewKeyDown(
            object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                DoUpdateSource(e.Source);
            }
        }

        static void DoUpdateSource(object source)
        {
            DependencyProperty prop = 
                GetUpdatePropertySourceOnEnter(
                    source as DependencyObject);
            if (prop == null) { return; }

            UIElement elem = source as UIElement;
            if (elem == null) { return; }

            // If the element has no binding on the named property, nothing is updated.
            BindingExpression binding = 
                BindingOperations.GetBindingExpression(elem, prop);

            if (binding != null) { binding.UpdateSource(); }
        }
    }
}
