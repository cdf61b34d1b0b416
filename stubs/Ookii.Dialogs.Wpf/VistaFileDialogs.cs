// Stand-in for the file dialogs of Ookii.Dialogs.Wpf, which is not served here; they hand on to the
// Microsoft.Win32 file dialogs of WPF.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// The settings shared by the open and save dialogs, copied to a WPF file dialog when shown.
    /// </summary>
    public abstract class VistaFileDialog
    {
        public string Filter { get; set; }

        public string FileName { get; set; }

        public string DefaultExt { get; set; }

        public bool AddExtension { get; set; } = true;

        protected abstract FileDialog CreateDialog();

        /// <summary>
        /// Shows the dialog; true when the user chose a file, which <see cref="FileName"/> then holds.
        /// </summary>
        public bool? ShowDialog()
        {
            var dialog = CreateDialog();
            dialog.Filter = Filter ?? string.Empty;
            dialog.FileName = FileName ?? string.Empty;
            dialog.DefaultExt = DefaultExt ?? string.Empty;
            dialog.AddExtension = AddExtension;
            var result = dialog.ShowDialog();
            if (result == true) FileName = dialog.FileName;
            return result;
        }
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        protected override FileDialog CreateDialog()
        {
            return new OpenFileDialog();
        }
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        protected override FileDialog CreateDialog()
        {
            return new SaveFileDialog();
        }
    }
}
