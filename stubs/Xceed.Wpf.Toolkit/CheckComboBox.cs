// Stand-in for Xceed.Wpf.Toolkit.CheckComboBox of the Extended WPF Toolkit, which is not served here.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A drop-down of check boxes: the button shows <see cref="Selector.SelectedValue"/>, the list under
    /// it ticks the items.
    /// </summary>
    public class CheckComboBox : Selector
    {
        private static readonly ControlTemplate DropDownTemplate = (ControlTemplate)XamlReader.Parse(
            "<ControlTemplate TargetType='ItemsControl' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'" +
            " xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<Grid><ToggleButton x:Name='Toggle' HorizontalContentAlignment='Left'" +
            " Content='{Binding SelectedValue, RelativeSource={RelativeSource TemplatedParent}}' />" +
            "<Popup IsOpen='{Binding IsChecked, ElementName=Toggle, Mode=TwoWay}' StaysOpen='False' Placement='Bottom'" +
            " MinWidth='{Binding ActualWidth, ElementName=Toggle}'>" +
            "<Border Background='{DynamicResource {x:Static SystemColors.WindowBrushKey}}' BorderBrush='Gray' BorderThickness='1'>" +
            "<ScrollViewer MaxHeight='300' VerticalScrollBarVisibility='Auto'><ItemsPresenter Margin='2' /></ScrollViewer>" +
            "</Border></Popup></Grid></ControlTemplate>");

        public CheckComboBox()
        {
            Template = DropDownTemplate;
        }
    }
}
