/*
 * Serves one row of the peptide list for an identification. Score and MS1 columns come from the
 * identification's best match, and are NaN when there is none. The export flag is stored on the
 * identification itself. Setting it notifies the view and then tells the parent protein row, which
 * recomputes its own selection. Every value is read on each get, so the row reflects later changes
 * to the identification.
 */
using System.Collections.Generic;
using SelvaTor.Core;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Results
{
    /// <summary>
    /// One row of the peptide list: an identification with the values of its best match, and its
    /// export selection, which it reports to the protein row it belongs to.
    /// </summary>
    public class PeptideIdentificationWrapper : ViewModelBase
    {
        /// <summary>
        /// May be null; a selection change then updates only this row.
        /// </summary>
        private readonly ProteinResultWrapper _parent;

        public PeptideIdentificationWrapper(ProteinResultWrapper parent, PeptideIdentification identification)
        {
            _parent = parent;
            Identification = identification;
        }

        public PeptideIdentification Identification { get; }

        public string PrimaryKey => Identification.PrimaryKey;

        public bool SelectedForExport
        {
            get => Identification.SelectedForExport;
            // Routed through SetSelectedForExport, so bindings and code that call the method take
            // the same path.
            set => SetSelectedForExport(value);
        }

        /// <summary>
        /// Sets the flag and lets the protein row recompute its own from its peptides.
        /// </summary>
        public void SetSelectedForExport(bool value)
        {
            // The flag is stored before the parent is told, so the parent reads the new value when
            // it recomputes its selection from its peptides.
            Identification.SelectedForExport = value;
            NotifyPropertyChanged(() => SelectedForExport);
            _parent?.IdentificationChangedSelectedForExport(value);
        }

        public List<TransitionGroupMatch> Transitions => Identification.Transitions;

        public string Sequence => Identification.Peptide.Sequence;

        public int Charge => Identification.Charge;

        public double MonoisotopicMass => Identification.MonoIsotopicMass;

        /// <summary>
        /// NaN rather than 0 when there is no best match, so a missing score is not taken for a
        /// real one.
        /// </summary>
        public double E => Identification.BestPeptideSpectrumMatch?.E ?? double.NaN;

        public double PPM => Identification.BestPeptideSpectrumMatch?.PPM ?? double.NaN;

        public double LogScore => Identification.BestPeptideSpectrumMatch?.LogScore ?? double.NaN;

        public double RT => Identification.RT;

        public double IndexedRT => Identification.IndexedRT;

        /// <summary>
        /// The inverse of IsAmbiguous, so true means the identification is not ambiguous.
        /// </summary>
        public bool NonAmbiguous => !Identification.IsAmbiguous;

        public string ProteinName => Identification.Peptide.Protein?.Name;

        public int Start => Identification.Peptide.AminoAcidStart;

        public int Stop => Identification.Peptide.AminoAcidStop;

        /// <summary>
        /// Null when the identification has no run or the run has no sample.
        /// </summary>
        public string FileName => Identification.Run?.Sample?.FileName;

        public double MS1PValue => Identification.BestPeptideSpectrumMatch?.MS1FitPValue ?? double.NaN;

        public double MS1ChiSquared => Identification.BestPeptideSpectrumMatch?.MS1ChiSquared ?? double.NaN;

        public double MS1PeakDensity => Identification.BestPeptideSpectrumMatch?.MS1Density ?? double.NaN;

        public double MS1SpectralComplexity => Identification.SpectralComplexity;

        public double MS1TotalIntensity => Identification.BestPeptideSpectrumMatch?.MS1TotalIntensity ?? double.NaN;
    }
}
