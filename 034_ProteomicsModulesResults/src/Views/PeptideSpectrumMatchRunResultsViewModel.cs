/*
 * Builds a filtered list of peptide-spectrum matches for one result and exports it as CSV. The
 * constructor and the FDRCuttoff and ShowDecoys setters each run FilterRunResults. It derives an
 * E-value cutoff from the matches of every run result, decoy runs included, then rebuilds Peptides
 * from matches under that cutoff, leaving out decoy runs unless ShowDecoys is set, and raises
 * ItemsUpdated and property-change notifications. OnExportPeptides, bound to ExportPeptides, reads
 * the current Peptides list, keeps one lowest-E match per hash key and writes the rows to a file
 * picked in a save dialog.
 */
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using Microsoft.Practices.Prism.Commands;
using Ookii.Dialogs.Wpf;
using Proteomics.Core.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Proteomics.Modules.Results.Views
{
    public class PeptideSpectrumMatchRunResultsViewModel : ViewModelBase
    {
        private bool _showDecoys;
        private double _fdrCutoff;

        public PeptideSpectrumMatchRunResultsViewModel(Proteomics.Core.Domain.Result result)
        {
            Result = result;
            Peptides = new List<PeptideSpectrumMatchWrapper>();

            //configuration
            _showDecoys = false;
            // Default value handed to ScoreHelper.GetECutoff on the first filter run.
            _fdrCutoff = 0.05;

            ExportPeptides = new DelegateCommand(OnExportPeptides);

            // Runs before any handler can attach, so Peptides and both cutoffs are filled when
            // bindings first read them.
            FilterRunResults();
        }

        public DelegateCommand ExportPeptides { get; set; }

        public event EventHandler ItemsUpdated;

        public IList<PeptideSpectrumMatchWrapper> Peptides { get; private set; }

        public int NumberOfPeptides
        {
            get { return Peptides.Count; }
        }

        public Proteomics.Core.Domain.Result Result { get; }

        public double ECutoff { get; private set; }

        public double LogScoreCutoff { get; private set; }

        public PeptideSpectrumMatchWrapper SelectedPeptide
        {
            get; set;
        }

        public double FDRCuttoff
        {
            get { return _fdrCutoff; }
            set
            {
                _fdrCutoff = value;
                NotifyPropertyChanged(() => FDRCuttoff);
                // Every assignment rebuilds the list at once, even when the value is unchanged.
                FilterRunResults();
            }
        }

        public bool ShowDecoys
        {
            get { return _showDecoys; }
            set
            {
                _showDecoys = value;
                NotifyPropertyChanged(() => ShowDecoys);
                FilterRunResults();
            }
        }

        private void FilterRunResults()
        {
            // calculate e cutoff
            ECutoff = ScoreHelper.GetECutoff(Result.RunResults.SelectMany(runResult => runResult.PeptideSpectrumMatches), _fdrCutoff);
            // Natural log of the cutoff, negated; an ECutoff of 0.01 gives about 4.605.
            LogScoreCutoff = -Math.Log(ECutoff);

            // get peptides below cutoff
            Peptides = new List<PeptideSpectrumMatchWrapper>();
            // Keeps only matches with E strictly below the cutoff. Sorting by E happens inside
            // each run result, so the list is ordered run by run, not globally.
            foreach (var psm in Result.RunResults.Where(runResult => _showDecoys || !runResult.IsDecoy).SelectMany(runResult => runResult.PeptideSpectrumMatches.Where(psm => psm.E < ECutoff).OrderBy(psm => psm.E)))
                Peptides.Add(new PeptideSpectrumMatchWrapper(psm));

            // notify new items and new properties
            ItemsUpdated?.Invoke(this, null);
            NotifyPropertyChanged(() => Peptides);
            NotifyPropertyChanged(() => NumberOfPeptides);
            NotifyPropertyChanged(() => ECutoff);
            NotifyPropertyChanged(() => LogScoreCutoff);
        }

        private string GetPeptideHash(Proteomics.Core.Domain.PeptideSpectrumMatch psm)
        {
            // The key concatenates fields as text. The mass is rounded to four decimals in the
            // current culture, so two matches differing only past that digit share one key.
            return
                CryptoUtility.Sha256(psm.Peptide.Protein.Name +
                psm.Peptide.Sequence +
                psm.Peptide.AminoAcidStart +
                psm.Peptide.AminoAcidStop +
                psm.Charge +
                psm.MonoIsotopicMass.ToString("F4") +
                psm.Peptide.ElementalModification +
                psm.IsDecoy);
        }

        private void OnExportPeptides()
        {
            // ############# generate output #################
            var result = new StringBuilder();
            var header = new List<string>() { "ID", "Protein", "Start", "Stop", "Sequence", "z", "m/z", "RT", "E", "MS1 p-value", "MS1 Density", "MS1 Total Intensity" };
            result.Append(string.Join(",", header) + Environment.NewLine);

            // in case of duplications filter over min E-value per peptide
            var dict = new Dictionary<string, Proteomics.Core.Domain.PeptideSpectrumMatch>();
            // Decoy matches are skipped, so the export holds only target matches.
            foreach (var psm in Peptides.Where(item => !item.IsDecoy))
            {
                string key = GetPeptideHash(psm.PSM);
                if (dict.TryGetValue(key, out var currentPSM))
                {
                    // Strictly less, so on a tie the match met first in Peptides order is kept.
                    if (psm.PSM.E < currentPSM.E)
                        dict[key] = psm.PSM;
                }
                else
                {
                    dict.Add(key, psm.PSM);
                }
            }

            var i = 0;
            // Rows are numbered from 1 in ascending E order.
            foreach (var psm in dict.Values.Where(item => !item.IsDecoy).OrderBy(item => item.E))
            {
                i++;
                // Decimal fields use the invariant culture so a comma decimal separator cannot
                // split a CSV column; fields are not quoted.
                var elm = new List<string>() { i.ToString(), psm.Peptide.Protein.Name, psm.Peptide.AminoAcidStart.ToString(), psm.Peptide.AminoAcidStop.ToString(), psm.Peptide.Sequence, psm.Charge.ToString(), psm.MonoIsotopicMass.ToString(CultureInfo.InvariantCulture), psm.RT.ToString(CultureInfo.InvariantCulture), psm.E.ToString(CultureInfo.InvariantCulture), psm.MS1FitPValue.ToString(CultureInfo.InvariantCulture), psm.MS1Density.ToString(CultureInfo.InvariantCulture), psm.MS1TotalIntensity.ToString(CultureInfo.InvariantCulture) };
                result.Append(string.Join(",", elm) + Environment.NewLine);
            }

            // ask for file name and write
            var saveFileDialog = new VistaSaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".csv"
            };

            // ShowDialog returns a nullable bool; on cancel the built text is discarded and
            // nothing is written.
            if (saveFileDialog.ShowDialog() == true)
                File.WriteAllText(saveFileDialog.FileName, result.ToString());
        }
    }
}
