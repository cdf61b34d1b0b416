/*
 * Exports the per-residue colouring as a Chimera command script after two dialogs, one for the
 * default colour and starting residue, one for the file. Each residue's average value is mapped
 * through the start, mid and stop colour scale, and residue numbers are shifted to the structure's
 * numbering.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Ookii.Dialogs.Wpf;
using ObriRia.UI.Controls.Helpers;

namespace HXApp.Modules.Results.Views
{
    public partial class SequenceCoverageViewModel
    {
        /// <summary>
        /// Writes a Chimera command script that colours each residue by its average value, the
        /// same colours and residue numbering as the PyMOL export.
        /// </summary>
        private void OnExportChimera()
        {
            var vm = new PymolExportDialogViewModel()
            {
                FASTAStartResidue = SelectedProtein.PDBResidue1SequenceLocation
            };
            var dialog = new PymolExportDialog(vm);
            var result = dialog.ShowDialog();

            // Cancelling either dialog, or leaving the file name empty, ends the export without
            // writing a file.
            if (result.GetValueOrDefault() != true) return;

            var saveFileDialog = new VistaSaveFileDialog()
            {
                Filter = @"Chimera Command Script (*.cmd)|*.cmd|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".cmd"
            };

            result = saveFileDialog.ShowDialog();

            if (result.GetValueOrDefault() != true || string.IsNullOrEmpty(saveFileDialog.FileName)) return;

            // With FASTAStartResidue 5 the offset is -4, so sequence residue 5 is written as :1
            // and residue 12 as :8.
            var offset = 1 - vm.FASTAStartResidue;

            var definitions = new StringBuilder();
            var commands = new StringBuilder();

            // Chimera takes colour components from 0 to 1.
            definitions.AppendLine(string.Format(CultureInfo.InvariantCulture, "colordef defaultColor {0:F3} {1:F3} {2:F3}", vm.Color.R / 255f, vm.Color.G / 255f, vm.Color.B / 255f));
            definitions.AppendLine("color defaultColor");

            // Residues of equal colour share one colordef name, c0, c1 and so on in order of first
            // use, so each colour is defined once.
            var distinctColorsDict = new Dictionary<(float r, float g, float b), string>();
            foreach (var item in GetAveragePerResidueLabeling())
            {
                var color = ColorHelper.GetInterpolatedColorForValue(item.Value, StartValue, MidValue, StopValue,
                    StartColor, MidColor, StopColor);
                var key = (r: color.R / 255f, g: color.G / 255f, b: color.B / 255f);
                if (!distinctColorsDict.TryGetValue(key, out var name))
                {
                    name = $"c{distinctColorsDict.Count}";
                    distinctColorsDict.Add(key, name);
                    definitions.AppendLine(string.Format(CultureInfo.InvariantCulture, "colordef {0} {1:F3} {2:F3} {3:F3}", name, key.r, key.g, key.b));
                }

                commands.AppendLine($"color {name} :{item.Key + offset}");
            }

            // All colordef lines come before the first color command, so each name is defined
            // before it is used.
            File.WriteAllText(saveFileDialog.FileName, definitions.ToString() + commands.ToString());
        }
    }
}
