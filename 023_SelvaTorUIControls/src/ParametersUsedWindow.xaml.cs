using System.Windows;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// Shows the processing parameters a result was made with. The view model is the DataContext.
    /// </summary>
    public partial class ParametersUsedWindow : Window
    {
        public ParametersUsedWindow(ParametersUsedWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
