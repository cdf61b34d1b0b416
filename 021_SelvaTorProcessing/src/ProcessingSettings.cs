/*
 * Exposes the processing module's user settings to a settings editor, which finds them through a
 * MEF export. The header and category are hidden from property grids. The one editable option
 * writes straight through to the application settings, which are saved to disk only when
 * OnSaveEvent runs.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Processing.Properties;

namespace SelvaTor.Processing
{
    [Export(typeof(Core.Settings.ISettings))]
    public class ProcessingSettings : Core.Settings.ISettings
    {
        [Browsable(false)]
        public string ComponentHeader
        {
            get { return "SelvaTor.Processing"; }
        }
        [Browsable(false)]
        public string Category
        {
            get { return "Processing"; }
        }

        [Category("Processing Display Window")]
        [DisplayName("Display Incompatible Routines")]
        public bool DisplayIncompatibleRoutines
        {
            get { return Properties.Settings.Default.DisplayIncompatibleRoutines; }
            set { Properties.Settings.Default.DisplayIncompatibleRoutines = value; }
        }

        public void OnSaveEvent()
        {
            Properties.Settings.Default.Save();
        }
    }
}
