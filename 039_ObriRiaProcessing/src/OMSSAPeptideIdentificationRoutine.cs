/*
 * Registers, through MEF, a routine that runs an OMSSA-style peptide search. Execute gathers the
 * experiment's target peptides. It adds reversed decoys when the library manager's
 * ReverseDatabaseSearch flag is set, then sorts all peptides by monoisotopic mass. SearchSample
 * turns each MS/MS spectrum of a sample into peaks and collects the peptides inside the parent
 * mass window. ScoreSpectrum then scores those candidates by fragment matches into an E-value. The
 * best match of each spectrum flows back to Execute, which applies a target-decoy q-value cut and
 * writes the accepted hits as text. The step selectors built in the constructor supply the MS/MS
 * smoother, the peak picker and both mass tolerances during the search.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Domain;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core;
using ObriRia.Core.Domain;
using ObriRia.Processing;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;

namespace ObriRia.Processing
{
	/// <summary>
	/// MEF exports this as an IProcessingRoutine, and NonShared gives each importer a separate
	/// instance with its own step selectors.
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

		/// <summary>
		/// The parent selector sets the precursor window in SearchSample. The fragment selector
		/// sets the per-fragment windows and the fixed tolerance passed to the E-value in
		/// ScoreSpectrum.
		/// </summary>
		private readonly AccurateMassSelector m_parentAccurateMassSelector;
		private readonly AccurateMassSelector m_fragmentAccurateMassSelector;
		/// <summary>
		/// Supplies the ReverseDatabaseSearch flag and the FalseDiscoveryRate cut that Execute
		/// reads.
		/// </summary>
		private readonly ObriRia.Processing.Steps.PeptideLibraryManager m_peptideLibraryManager;
		private readonly ElutionTimeSelector m_elutionTimeSelector;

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
			// The two selectors are injected with the same type, so these names are what set them
			// apart.
			m_parentAccurateMassSelector.Name = "MS Accurate Mass Selector";
			m_fragmentAccurateMassSelector = fragmentAccurateMassSelector;
			m_fragmentAccurateMassSelector.Name = "MS/MS Accurate Mass Selector";
			m_elutionTimeSelector = elutionTimeSelector;

			m_peptideLibraryManager = libraryManager;
			// Turns decoy generation on, so Execute builds reversed decoys unless the flag is
			// cleared later.
			libraryManager.ReverseDatabaseSearch = true;

			// The imported sequence is materialized once, so the pickers whose ratio is set below
			// are the same objects handed to the MS peak picking selector.
			IList<ISpectralPeakDetection> ms1PeakDetectionMethods = msPeakPickers as IList<ISpectralPeakDetection> ?? msPeakPickers.ToList();
			foreach (ISpectralPeakDetection ms1PeakPicker in ms1PeakDetectionMethods)
			{
				ms1PeakPicker.PeakToBackgroundRatio = 1;
			}
			IList<ISpectralPeakDetection> msmsPeakDetectionMethods = msmsPeakPickers as IList<ISpectralPeakDetection> ?? msmsPeakPickers.ToList();
			foreach (ISpectralPeakDetection msmsPeakPicker in msmsPeakDetectionMethods)
			{
				msmsPeakPicker.PeakToBackgroundRatio = 1;
			}

			m_msExtractors = new ProcessingStepSelector("MS Extraction", msExtractors);
			m_msSmoothers = new ProcessingStepSelector("MS Smoothing", msSmoothers, true);
			m_msPeakPickers = new ProcessingStepSelector("MS Peak Picking", ms1PeakDetectionMethods);
			m_msmsSmoothers = new ProcessingStepSelector("MS/MS Smoothing", msmsSmoothers, true);
			m_msmsPeakPickers = new ProcessingStepSelector("MS/MS Peak Picking", msmsPeakDetectionMethods);

			ProcessingStepSelector peptideLibrarySelector = new ProcessingStepSelector("Peptide Library", m_peptideLibraryManager);
			ProcessingStepSelector parentAccurateMassSelectorSelector = new ProcessingStepSelector("MS Mass Accuracy", m_parentAccurateMassSelector);
			ProcessingStepSelector fragmentAccurateMassSelectorSelector = new ProcessingStepSelector("MS/MS Mass Accuracy", m_fragmentAccurateMassSelector);
			ProcessingStepSelector elutionTimeSelection = new ProcessingStepSelector("Peptide Elution Time", m_elutionTimeSelector);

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

		/// <summary>
		/// Reports the routine as inactive; Execute does not check this flag.
		/// </summary>
		public override bool IsActive
		{
			get
			{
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
				return "82045098-522b-4202-a026-f2b9cd184192";
			}
		}
		public override IList<Tag> Tags
		{
			get
			{
				// A new list is built on each read, so a caller changing it does not affect later
				// reads.
				return new List<Tag> { ObriRia.Core.Constants.PeptideIdentificationTag };
			}
		}

		/// <summary>
		/// Searches every MS/MS spectrum of the experiment's samples against its peptides (plus
		/// reversed decoys when the library manager asks for them), scores each candidate with the
		/// OMSSA E-value, keeps the best candidate per spectrum and reports the target matches whose
		/// target-decoy FDR is within the library manager's rate.
		/// </summary>
		public override void Execute(BackgroundWorker worker, ExperimentBase experimentBase)
		{
			// Any other experiment type is reported and skipped before progress is reset.
			if (!(experimentBase is ObriRiaExperimentBase experiment))
			{
				OutputText("------ ERROR: Cannot process the selected experiment type using '" + Name + "' (" + DateTime.Now + ") ------ ");
				return;
			}

			OutputText("------ Processing Started (" + DateTime.Now + ") ------ ");
			ResetProgress(worker);
			var timer = Stopwatch.StartNew();
			try
			{
				// Only targets are taken, so decoys already in the collection are not reused;
				// fresh decoys are built from these targets below.
				var peptides = experiment.MoleculeCollection.OfType<Peptide>().Where(p => !p.IsDecoy).ToList();
				if (m_peptideLibraryManager.ReverseDatabaseSearch)
				{
					// One decoy protein per target protein, so decoy peptides keep their grouping.
					var decoyProteins = new Dictionary<Protein, Protein>();
					// Iterates a copy because decoys are appended to the same list inside the
					// loop.
					foreach (var peptide in peptides.ToList())
					{
						// A peptide without a protein gets a new Protein built from its own
						// sequence. Whether such peptides share a decoy protein therefore depends
						// on how Protein defines equality.
						var protein = peptide.Protein ?? new Protein("Protein", peptide.Sequence);
						if (!decoyProteins.TryGetValue(protein, out var decoyProtein))
						{
							decoyProteins[protein] = decoyProtein = ProteinUtility.CreateDecoy(protein);
						}
						var decoy = PeptideUtility.CreateDecoyPeptide(peptide, decoyProtein);
						// CreateDecoyPeptide may return null, and that target then has no decoy.
						if (decoy != null)
						{
							peptides.Add(decoy);
						}
					}
				}
				// The binary search in SearchSample needs this ascending mass order; targets and
				// decoys end up interleaved by mass.
				peptides.Sort((a, b) => a.MonoIsotopicMass.CompareTo(b.MonoIsotopicMass));

				var matches = new List<OMSSAMatch>();
				foreach (var sample in experiment.Samples)
				{
					if (worker.CancellationPending)
					{
						// Cancelling returns without the FDR pass or the completion message, and
						// the matches of samples already searched are dropped.
						return;
					}
					ReportProgress(worker, "Searching " + sample.FileName + "...");
					matches.AddRange(SearchSample(worker, sample, peptides));
				}

				// Target-decoy FDR over the best match of each spectrum, best E first.
				var decoys = 0;
				var targets = 0;
				var accepted = new List<(OMSSAMatch match, double fdr)>();
				// Sorted ascending because a lower E is better. Decoys raise the count but are
				// never reported. Example: the order T, D, T, T, T gives the four targets FDRs of
				// 0, 1/2, 1/3 and 1/4.
				foreach (var match in matches.OrderBy(m => m.E))
				{
					if (match.Peptide.IsDecoy)
					{
						decoys++;
						continue;
					}
					targets++;
					accepted.Add((match, decoys / (double)targets));
				}
				// The q-value of a match is the lowest FDR among it and the matches of higher E.
				var minFdr = double.MaxValue;
				// Walking back from the worst E carries the smallest FDR toward the better
				// matches. The example above becomes q = 0, 0.25, 0.25, 0.25, so no target gets a
				// higher q than a worse-scoring one.
				for (var i = accepted.Count - 1; i >= 0; i--)
				{
					minFdr = Math.Min(minFdr, accepted[i].fdr);
					accepted[i] = (accepted[i].match, minFdr);
				}

				// After the backward pass the fdr slot holds the q-value, so this keeps the
				// targets whose q is at or below the library manager's rate.
				foreach (var (match, q) in accepted.Where(a => a.fdr <= m_peptideLibraryManager.FalseDiscoveryRate))
				{
					// Writes one tab-separated line per accepted target: sample, retention time,
					// modified sequence, charge, E in scientific notation, and q.
					OutputText(string.Format("{0}\tRT {1:0.000}\t{2}\t+{3}\tE {4:E3}\tq {5:0.000}", match.SampleName, match.RT, match.Peptide.ModifiedSequence, match.Peptide.Charge, match.E, q));
				}
				OutputText("------ Processing Completed (" + DateTime.Now + ") - Duration = " + timer.Elapsed + " ------");
			}
			catch (Exception ex)
			{
				// An exception stops the run and is reported with the time spent so far; no
				// matches are printed.
				ReportError(ex, timer.Elapsed);
			}
		}

		/// <summary>
		/// The best-scoring candidate (lowest E under the OMSSA threshold) of every MS/MS spectrum of
		/// the sample. Peptides must be sorted by m/z.
		/// </summary>
		protected virtual IList<OMSSAMatch> SearchSample(BackgroundWorker worker, Sample sample, List<Peptide> peptides)
		{
			var results = new List<OMSSAMatch>();
			var smoother = m_msmsSmoothers.SelectedProcessingStep as ISmoothing;
			var peakPicker = m_msmsPeakPickers.SelectedProcessingStep as ISpectralPeakDetection;
			// Fragment lists are cached per peptide for one sample's search, so a peptide that is
			// a candidate in many spectra is fragmented only once.
			var fragmentCache = new Dictionary<Peptide, List<double>>();
			// Parallel to peptides, this gives BinarySearch a sorted mass list. It is only sorted
			// if peptides arrive in ascending MonoIsotopicMass order.
			var masses = peptides.Select(p => p.MonoIsotopicMass).ToList();
			using (sample.UseDataProvider())
			{
				// Fragments are generated for each distinct method the sample reports, with CID
				// used when it reports none.
				var methods = sample.MS2FragmentationMethods.Distinct().ToList();
				if (methods.Count == 0)
				{
					methods.Add(FragmentationMethod.Cid);
				}
				// An unbounded precursor tolerance asks for every MS2 retention time, not only
				// those near one precursor.
				var rts = sample.GetRetentionTimes(new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance = double.MaxValue });
				foreach (var rt in rts)
				{
					if (worker.CancellationPending)
					{
						// Uses break rather than return, so the matches found before cancellation
						// are still returned.
						break;
					}
					var precursorMZ = sample.GetSpectrumInfo(rt, 0.0).PrecursorMass;
					var spectrum = sample.GetSpectrum(rt, null);
					if (smoother != null && smoother.Enabled)
					{
						var smoothed = smoother.Execute(spectrum);
						// The smoothed values replace the spectrum's points, and the original
						// spectrum is passed along as the third argument.
						spectrum = new MassSpectrum(smoothed.XValues, smoothed.YValues, spectrum);
					}
					IList<MSPeak> peaks;
					if (spectrum.IsCentroid)
					{
						// Centroid data is used as it is: each point with positive intensity
						// becomes a peak, and zero points are dropped.
						peaks = Enumerable.Range(0, spectrum.Count).Where(i => spectrum.YValues[i] > 0).Select(i => new MSPeak(spectrum.XValues[i], spectrum.YValues[i], 0, 0, 0)).ToList();
					}
					else if (peakPicker != null)
					{
						peaks = peakPicker.Execute(spectrum);
					}
					else
					{
						// Profile spectra need a peak picker; without one the spectrum is skipped.
						continue;
					}
					if (peaks.Count == 0)
					{
						continue;
					}

					// Candidates are peptides whose mass lies within the precursor value plus or
					// minus the one-sided tolerance. Example: 800.4 with a tolerance of 0.01
					// admits masses from 800.39 to 800.41.
					var delta = m_parentAccurateMassSelector.GetMZToleranceForMassOneSide(precursorMZ);
					var lower = masses.BinarySearch(precursorMZ - delta);
					// A miss returns the bitwise complement of the insertion index, and flipping
					// it gives the first mass above the lower bound.
					lower = lower < 0 ? ~lower : lower;
					var candidates = new List<Peptide>();
					for (var i = lower; i < peptides.Count && masses[i] <= precursorMZ + delta; i++)
					{
						candidates.Add(peptides[i]);
					}
					if (candidates.Count == 0)
					{
						continue;
					}

					// ScoreSpectrum returns null when no candidate beats the threshold, and the
					// spectrum then adds nothing.
					var match = ScoreSpectrum(peaks, precursorMZ, candidates, methods, fragmentCache);
					if (match != null)
					{
						match.SampleName = sample.FileName;
						match.RT = rt;
						results.Add(match);
					}
				}
			}
			return results;
		}

		/// <summary>
		/// Scores every candidate against the peaks above the OMSSA intensity cutoff: y is the number
		/// of singly charged theoretical fragments within the MS/MS tolerance of a peak, and the
		/// E-value is taken over all candidates of the spectrum. Returns the best match below the
		/// OMSSA E threshold, or null.
		/// </summary>
		protected virtual OMSSAMatch ScoreSpectrum(IList<MSPeak> peaks, double precursorMZ, IList<Peptide> candidates, IList<FragmentationMethod> methods, IDictionary<Peptide, List<double>> fragmentCache)
		{
			// SearchSample skips empty peak lists, so peaks is never empty here and Max does not
			// throw.
			var maxIntensity = peaks.Max(p => p.Intensity);
			// Drops peaks below the given percentage of the tallest one, then sorts the rest by
			// m/z for the binary search below.
			var filtered = peaks.Where(p => p.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100 * maxIntensity).OrderBy(p => p.MZ).ToList();
			// The N most intense filtered peaks. A candidate that hits any of them sets inTopPeaks
			// for the E-value.
			var topPeaks = new HashSet<MSPeak>(filtered.OrderByDescending(p => p.Intensity).Take(OMSSAAlgorithm.DefaultTopNPeaks));
			var filteredMZs = filtered.Select(p => p.MZ).ToList();
			// A single tolerance, taken at mass 1000, goes to the E-value for every candidate,
			// while the matching itself uses a window per fragment.
			var tolerance = m_fragmentAccurateMassSelector.GetMZToleranceForMass(1000);

			OMSSAMatch best = null;
			foreach (var peptide in candidates)
			{
				if (!fragmentCache.TryGetValue(peptide, out var fragments))
				{
					// Keeps only singly charged, non-internal fragments and collapses equal
					// masses, so fragments.Count is the number of distinct fragment masses.
					fragments = peptide.GenerateFragmentIons(methods).Where(f => f.Charge == 1 && !f.IsInternalIon).Select(f => f.MonoIsotopicMass).Distinct().ToList();
					fragmentCache[peptide] = fragments;
				}
				var matched = 0;
				var inTopPeaks = false;
				foreach (var fragment in fragments)
				{
					var window = m_fragmentAccurateMassSelector.GetMZToleranceForMassOneSide(fragment);
					// Only the first filtered peak at or above the window's lower edge is checked,
					// and it matches if it also lies within the upper edge. Each fragment counts
					// at most once, though two fragments may hit the same peak.
					var index = filteredMZs.BinarySearch(fragment - window);
					index = index < 0 ? ~index : index;
					if (index < filtered.Count && filtered[index].MZ <= fragment + window)
					{
						matched++;
						inTopPeaks |= topPeaks.Contains(filtered[index]);
					}
				}
				// Candidates with fewer than two matched fragments are not scored.
				if (matched < 2)
				{
					continue;
				}
				// The number of candidates feeds the E-value, so a wider parent window raises E
				// for the same fit. The precursor m/z times the charge (at least 1) is passed as
				// the mass argument.
				var e = OMSSAAlgorithm.EScore(inTopPeaks, candidates.Count, matched, fragments.Count, OMSSAAlgorithm.DefaultTopNPeaks, filtered.Count, tolerance, precursorMZ * Math.Max(1, peptide.Charge));
				// Strict comparisons keep the earlier candidate on a tie and reject an E equal to
				// the threshold.
				if (e < OMSSAAlgorithm.DefaultEScoreThreshold && (best == null || e < best.E))
				{
					best = new OMSSAMatch { Peptide = peptide, E = e, MatchedFragments = matched };
				}
			}
			return best;
		}

		/// <summary>
		/// The best candidate of one spectrum.
		/// </summary>
		public class OMSSAMatch
		{
			/// <summary>
			/// ScoreSpectrum sets Peptide, E and MatchedFragments; SearchSample fills in SampleName
			/// and RT afterward.
			/// </summary>
			public Peptide Peptide { get; set; }

			public string SampleName { get; set; }

			public double RT { get; set; }

			public double E { get; set; }

			public int MatchedFragments { get; set; }
		}
	}
}
