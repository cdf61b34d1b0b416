using SelvaTor.Core;
using Proteomics.Core.Domain;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Proteomics.Modules.Results
{
	public class ProteinResultWrapper : ViewModelBase
	{
		public ProteinResultWrapper(ProteinResult runResult, List<PeptideIdentification> pids, List<PeptideSpectrumMatch> psms)
		{
			ProteinResult = runResult;

			SequenceCoverage = ProteinUtility.CalculateProteinSequenceCoverage(runResult.Protein,
				pids.SelectMany(pid => pid.PeptideSpectrumMatches.Select(psm => psm.Peptide)));

			// Each wrapper gets this instance as parent, so it can report selection changes back
			// through IdentificationChangedSelectedForExport.
			PeptideIdentifications = new ObservableCollection<PeptideIdentificationWrapper>(pids.Select(pid => new PeptideIdentificationWrapper(this, pid)));

			PeptideSpectrumMatches = psms;

			// LogScore grows as E shrinks. E of 0.001 gives about 6.9, E of 1 gives 0, and E of 0
			// gives positive infinity.
			Q = runResult.Q;

			// -ln(x) == ln(1/x) == ln(x^-1)
			LogScore = -Math.Log(runResult.E);

			IdentificationChangedSelectedForExport(pids.Any(p => p.SelectedForExport));


		}

		#region Properties
		public ProteinResult ProteinResult { get; }
		public List<PeptideSpectrumMatch> PeptideSpectrumMatches { get; }
		public ObservableCollection<PeptideIdentificationWrapper> PeptideIdentifications { get; }

		public IEnumerable<TransitionGroupMatch> Transitions
		{
			get
			{
				// Built anew from the wrappers on each read.
				return PeptideIdentifications.SelectMany(pid => pid.Transitions);
			}
		}

		public double SequenceCoverage { get; }
		public double Q { get; }
		public double LogScore { get; }

		public IEnumerable<SelvaTor.Core.Range> SequenceRanges
		{
			get
			{
				// One range per spectrum match, so the same peptide can yield repeated ranges.
				return PeptideSpectrumMatches.Select(psm => new SelvaTor.Core.Range(psm.Peptide.AminoAcidStart, psm.Peptide.AminoAcidStop));
			}
		}

		public string ProteinName
		{
			get
			{
				return ProteinResult?.Protein?.Name;
			}
		}

		public int SpectralCount
		{
			get
			{
				// Counts spectrum matches, not distinct peptides.
				return PeptideSpectrumMatches?.Count ?? 0;
			}
		}

		public int ProteinSequenceLength
		{
			get
			{
				// Can't be 0 for render
				return ProteinResult?.Protein?.Sequence?.Length ?? 1;
			}
		}

		public bool IsDecoy => ProteinResult?.IsDecoy ?? false;
		public bool SelectedForExport { get => ProteinResult.SelectedForExport;
			set {
				// Recurse to children
				foreach (var identificationWrapper in PeptideIdentifications)
					identificationWrapper.SetSelectedForExport(value);

				// Set after the children, because each child's change calls back into this wrapper
				// and recomputes the flag from them.
				ProteinResult.SelectedForExport = value;
				NotifyPropertyChanged(() => ProteinResult);
				NotifyPropertyChanged(() => PeptideIdentifications);
				NotifyPropertyChanged(() => SelectedForExport);
			} }
		#endregion Properties

		/// <summary>
		/// Ignores export; the protein is selected only while at least one wrapped identification
		/// is selected. Called from the constructor after PeptideIdentifications is built, so that
		/// collection must exist first.
		/// </summary>
		public void IdentificationChangedSelectedForExport(bool export)
		{
			// If any peptide is selected for export, then this protein is also selectedforexport
			ProteinResult.SelectedForExport = PeptideIdentifications.Any(item => item.SelectedForExport);

			// Sync against the protein result. Do not recurse to identifications.
			// To do so would cause an infinite loop since PeptideIdentificationWrapper informs its
			// parent of changes, so updating them directly results in double dispatch to the parent.
			NotifyPropertyChanged(() => ProteinResult);
			NotifyPropertyChanged(() => SelectedForExport);
		}

	}
}
