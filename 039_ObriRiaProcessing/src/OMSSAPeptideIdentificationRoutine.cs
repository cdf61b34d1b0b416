using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using SelvaTor.Console;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Domain.Parsers;
using SelvaTor.Utility;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core;
using ObriRia.Core.Domain;
using ObriRia.Processing;
using ObriRia.Core.Utility;

namespace ObriRia.Processing
{
	/// <summary>
	/// Exported through MEF as a processing routine, created fresh per import so each instance owns
	/// its own selectors and library manager.
	/// </summary>
	[Export(typeof(IProcessingRoutine))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
	public class OMSSAPeptideIdentificationRoutine : ProcessingRoutineBase
	{
		private readonly IProcessingStepSelector m_msExtractors;
		private readonly IProcessingStepSelector m_msSmoothers;
		private readonly IProcessingStepSelector m_msmsSmoothers;
		private readonly IProcessingStepSelector m_msPeakPickers;
		private readonly IProcessingStepSelector m_msmsPeakPickers;

		private readonly AccurateMassSelector m_parentAccurateMassSelector;
		private readonly AccurateMassSelector m_fragmentAccurateMassSelector;
		private readonly ObriRia.Processing.Steps.PeptideLibraryManager m_peptideLibraryManager;
		private readonly ElutionTimeSelector m_elutionTimeSelector;

		/// <summary>
		/// MEF supplies every argument; the two AccurateMassSelector parameters are named apart
		/// below so the parent and fragment tolerances appear as separate steps.
		/// </summary>
		[ImportingConstructor]
		public OMSSAPeptideIdentificationRoutine(
				   AccurateMassSelector parentAccurateMassSelector,
				   AccurateMassSelector fragmentAccurateMassSelector,
					ElutionTimeSelector elutionTimeSelector,
					ObriRia.Processing.Steps.PeptideLibraryManager libraryManager,
					   [ImportMany] IEnumerable<ISpectrumSelection> msExtractors,
					   [ImportMany] IEnumerable<ISmoothing> msSmoothers,
					   [ImportMany] IEnumerable<ISmoothing> msmsSmoothers,
					   [ImportMany] IEnumerable<ISpectralPeakDetection> msPeakPickers,
					   [ImportMany] IEnumerable<ISpectralPeakDetection> msmsPeakPickers)
		{
			// import the mass selectors
			m_parentAccurateMassSelector = parentAccurateMassSelector;
			m_parentAccurateMassSelector.Name = "MS Accurate Mass Selector";
			m_fragmentAccurateMassSelector = fragmentAccurateMassSelector;
			m_fragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";
			m_elutionTimeSelector = elutionTimeSelector;

			m_peptideLibraryManager = libraryManager;
			// The library manager is shared by reference, so this turns on reverse database search
			// for whoever else holds the same instance.
			libraryManager.ReverseDatabaseSearch = true;

			// The imported sequence is materialized once so the ratio set in the loop sits on the
			// same objects later handed to the step selector.
			IList<ISpectralPeakDetection> ms1PeakDetectionMethods = msPeakPickers as IList<ISpectralPeakDetection> ?? msPeakPickers.ToList();
			foreach (ISpectralPeakDetection ms1PeakPicker in ms1PeakDetectionMethods)
			{
				// Every MS peak picker gets a peak-to-background ratio of 1 before it is offered
				// as a choice.
				ms1PeakPicker.PeakToBackgroundRatio = 1;
			}
			IList<ISpectralPeakDetection> msmsPeakDetectionMethods = msmsPeakPickers as IList<ISpectralPeakDetection> ?? msmsPeakPickers.ToList();
			foreach (ISpectralPeakDetection msmsPeakPicker in msmsPeakDetectionMethods)
			{
				msmsPeakPicker.PeakToBackgroundRatio = 1;
			}

			// The smoothing selectors pass true as a third argument, which the extraction and
			// peak-picking selectors do not.
			m_msExtractors = new ProcessingStepSelector("MS Extraction", msExtractors);
			m_msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
			m_msPeakPickers = new ProcessingStepSelector("MS Peak Picking", ms1PeakDetectionMethods);
			m_msmsSmoothers = new ProcessingStepSelector("MS/MS Smoothing", msmsSmoothers, true);
			m_msmsPeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", msmsPeakDetectionMethods);

			ProcessingStepSelector peptideLibrarySelector = new ProcessingStepSelector("Peptide Library", m_peptideLibraryManager);
			ProcessingStepSelector parentAccurateMassSelectorSelector = new ProcessingStepSelector("MS Mass Accuracy", m_parentAccurateMassSelector);
			ProcessingStepSelector fragmentAccurateMassSelectorSelector = new ProcessingStepSelector("MS/MS Mass Accuracy", m_fragmentAccurateMassSelector);
			ProcessingStepSelector elutionTimeSelection = new ProcessingStepSelector("Peptide Elution Time", m_elutionTimeSelector);

			// Steps are registered in this order: library, mass accuracy, elution time,
			// extraction, smoothing, then peak picking.
			RegisterStep(peptideLibrarySelector);
			RegisterStep(parentAccurateMassSelectorSelector);
			RegisterStep(fragmentAccurateMassSelectorSelector);
			RegisterStep(elutionTimeSelection);
			RegisterStep(m_msExtractors);
			RegisterStep(m_msSmoothers);
			RegisterStep(m_msmsSmoothers);
			RegisterStep(m_msPeakPickers);
			RegisterStep(m_msmsPeakPickers);
		}

		public override bool IsActive
		{
			get
			{
				// Always inactive, so the routine is registered but reported as not active.
				return false;
			}
		}


		public override string Name
		{
			get
			{
				return "OMSSA Peptide ID";
			}
		}
		public override string Description
		{
			get
			{
				return "A peptide identification routine which uses OMSSA to identify peptides in a mass spec file, given a protein library.";
			}
		}
		public override string TypeId
		{
			get
			{
				// Fixed identifier for this routine; changing it changes the routine's TypeId.
				return "82045098-522b-4202-a026-f2b9cd184192";
			}
		}
		public override IList<Tag> Tags
		{
			get
			{
				return new List<Tag> { Constants.PeptideIdentificationTag };
			}
		}
	}
}
