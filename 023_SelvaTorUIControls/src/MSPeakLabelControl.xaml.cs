using System.Windows;
using System.Windows.Controls;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// The custom view MassSpecGraph creates for each <see cref="MSPeakLabel"/> (its CustomViewType).
    /// </summary>
    public partial class MSPeakLabelControl : UserControl
    {
        public MSPeakLabelControl(MSPeakLabel label)
        {
            InitializeComponent();
            DataContext = label;

            if (label.IsHighlighted)
            {
                border.BorderThickness = new Thickness(1);
            }

            if (label.HasMenuItems)
            {
                var menu = new ContextMenu();
                foreach (var key in label.MenuItems)
                {
                    // The key is the command parameter, so MenuCommand calls that key's handler.
                    menu.Items.Add(new MenuItem { Header = key, Command = label.MenuCommand, CommandParameter = key });
                }

                ContextMenu = menu;
            }
        }
    }
}
