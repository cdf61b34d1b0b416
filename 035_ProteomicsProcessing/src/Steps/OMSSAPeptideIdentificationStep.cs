/*
 * Matches the MS/MS spectra of a run against peptides digested from a protein list, and scores
 * each candidate with an OMSSA E value. Execute adds reversed or shuffled decoys when the input
 * has none and digests through Digest, which is configured from this step's properties. It then
 * expands each peptide into several isotope masses held in one sorted list and walks every MS2
 * retention time in parallel. For each spectrum, peaks are filtered by intensity and joined
 * against singly charged theoretical fragments from PrepareFragments. Candidates whose E value is
 * below the threshold become matches, collected in a concurrent bag.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using SelvaTor.Processing.Steps;
using Proteomics.Core.Domain;
using ObriRia.Core.Domain;
using SelvaTor.Core.Processing;
using System.Threading.Tasks;
using SelvaTor.Core.Performance;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;
using ObriRia.Processing.Steps;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Practices.ServiceLocation;
using SelvaTor.Core.Utility;
using SelvaTor.Core.Extensions;
using ObriRia.Processing.Converters;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace Proteomics.Processing.Steps
{
	[Export]
	[Export(typeof(IPeptideIdentificationStep))]
	[PartCreationPolicy(CreationPolicy.NonShared)]
	public class OMSSAPeptideIdentificationStep : ProcessingStepBase, IPeptideIdentificationStep
	{
		/// <summary>
		/// Comes from the service locator's Digestion instances; while it is null, Digest returns
		/// an empty list.
		/// </summary>
		private Digestion _digestion = null;
		/// <summary>
		/// Holds both the unit and the value, and PrecursorMassToleranceOption and
		/// PrecursorMassTolerance read and write through it, so it must exist before those
		/// properties are used.
		/// </summary>
		private MassTolerance _precursorMassTolerance = null;

		private DecoyDatabaseGenerationType _decoyDatabaseGenerationType = DecoyDatabaseGenerationType.Reverse;
		/// <summary>
		/// Execute keeps a match only when its E value is strictly below this.
		/// </summary>
		private double _evalueThreshold = 1.0;
		private int _minPeptideLength = 5;
		private int _maxPeptideLength = 20;
		/// <summary>
		/// Written into the digestion's MinMassCharge and MaxMassCharge by Digest.
		/// </summary>
		private double _minMassRange = 300.0;
		private double _maxMassRange = 1500.0;

		/// <summary>
		/// Written into the digestion's peptide charge bounds by Digest.
		/// </summary>
		private int _minCharge = 1;
		private int _maxCharge = 5;

		public OMSSAPeptideIdentificationStep()
			: base()
		{
			Name = "OMSSA+ Peptide Identification";
			// Defaults to 20 ppm; if no registered Digestion is a TrypsinDigestion, _digestion
			// stays null.
			_precursorMassTolerance = new MassTolerance { Option = MassToleranceOption.PPM, Value = 20.0 };
			_digestion = ServiceLocator.Current.GetAllInstances<Digestion>().FirstOrDefault(item => item is TrypsinDigestion);
		}

		#region Properties
		[PersistentParameter]
		[Category("Search")]
		[DisplayName("E Value")]
		public double EvalueThreshold
		{
			get
			{
				return _evalueThreshold;
			}
			set
			{
				_evalueThreshold = value;
				NotifyPropertyChanged(() => EvalueThreshold);
			}
		}

		[PersistentParameter]
		[Category("Search")]
		[DisplayName("Decoy Generation")]
		public DecoyDatabaseGenerationType DecoyDatabaseGenerationType
		{
			get
			{
				return _decoyDatabaseGenerationType;
			}
			set
			{
				_decoyDatabaseGenerationType = value;
				NotifyPropertyChanged(() => DecoyDatabaseGenerationType);
			}
		}

		[PersistentParameter]
		[Category("Precursor m/z")]
		[DisplayName("Units")]
		public MassToleranceOption PrecursorMassToleranceOption
		{
			get
			{
				return _precursorMassTolerance.Option;
			}
			set
			{
				_precursorMassTolerance.Option = value;
				NotifyPropertyChanged(() => PrecursorMassToleranceOption);
			}
		}

		[PersistentParameter]
		[Category("Precursor m/z")]
		[DisplayName("Tolerance")]
		public double PrecursorMassTolerance
		{
			get
			{
				return _precursorMassTolerance.Value;
			}
			set
			{
				_precursorMassTolerance.Value = value;
				NotifyPropertyChanged(() => PrecursorMassTolerance);
			}
		}

		[Browsable(false)]
		[PersistentParameter]
		public string DigestionClassType
		{
			get
			{
				return _digestion == null ? null : _digestion.GetType().ToString();
			}
			set
			{
				// Restores the digestion from its full type name; a name that matches no
				// registered instance leaves _digestion null. Both properties are notified because
				// they expose the same field.
				_digestion = ServiceLocator.Current.GetAllInstances<Digestion>().FirstOrDefault(item => item.GetType().ToString() == value);
				NotifyPropertyChanged(() => DigestionClassType);
				NotifyPropertyChanged(() => Digestion);
			}
		}

		[Category("Digestion")]
		[DisplayName("Digestion Method")]
		[ItemsSource(typeof(DigestionItemsSource))]
		[TypeConverter(typeof(DigestionToStringTypeConverter))]
		[PropertyOrder(1)]
		public Digestion Digestion
		{
			get
			{
				return _digestion;
			}
			set
			{
				// Stores the registered instance whose type equals the given object's type, not
				// the object itself.
				_digestion = ServiceLocator.Current.GetAllInstances<Digestion>().FirstOrDefault(item => item.GetType() == value.GetType());
				NotifyPropertyChanged(() => Digestion);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Length Minimum")]
		[PropertyOrder(2)]
		public int MinPeptideLength
		{
			get
			{
				return _minPeptideLength;
			}
			set
			{
				_minPeptideLength = value;
				// Values below 1 are stored as 1, so 0 or -3 becomes 1; the same clamp applies to
				// the maximum and to both charge bounds.
				if (_minPeptideLength < 1)
				{
					_minPeptideLength = 1;
				}
				NotifyPropertyChanged(() => MinPeptideLength);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Length Maximum")]
		[PropertyOrder(3)]
		public int MaxPeptideLength
		{
			get
			{
				return _maxPeptideLength;
			}
			set
			{
				_maxPeptideLength = value;
				if (_maxPeptideLength < 1)
				{
					_maxPeptideLength = 1;
				}
				NotifyPropertyChanged(() => MaxPeptideLength);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Mass Mininum")]
		[PropertyOrder(4)]
		public double MinMassRange
		{
			get
			{
				return _minMassRange;
			}
			set
			{
				_minMassRange = value;
				// Negative masses are stored as 0, and the maximum is clamped the same way.
				if (_minMassRange < 0)
				{
					_minMassRange = 0;
				}
				NotifyPropertyChanged(() => MinMassRange);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Mass Maximum")]
		[PropertyOrder(5)]
		public double MaxMassRange
		{
			get
			{
				return _maxMassRange;
			}
			set
			{
				_maxMassRange = value;
				if (_maxMassRange < 0)
				{
					_maxMassRange = 0;
				}
				NotifyPropertyChanged(() => MaxMassRange);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Charge Minimum")]
		[PropertyOrder(6)]
		public int MinCharge
		{
			get
			{
				return _minCharge;
			}
			set
			{
				_minCharge = value;
				if (_minCharge < 1)
				{
					_minCharge = 1;
				}
				NotifyPropertyChanged(() => MinCharge);
			}
		}

		[PersistentParameter]
		[Category("Digestion")]
		[DisplayName("Charge Maximum")]
		[PropertyOrder(7)]
		public int MaxCharge
		{
			get
			{
				return _maxCharge;
			}
			set
			{
				_maxCharge = value;
				if (_maxCharge < 1)
				{
					_maxCharge = 1;
				}
				NotifyPropertyChanged(() => MaxCharge);
			}
		}
		#endregion //Properties

		public override PersistedProcessingStep BuildSerializableParameterList()
		{
			return new PersistedProcessingStep(this, false);
		}

		public virtual IList<PeptideSpectrumMatch> Execute(BackgroundWorker bw, Run run, AccurateMassSelector msMassSelector, AccurateMassSelector ms2MassSelector, ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, ICollection<Protein> proteins)
		{
			// Copies the input so that decoys can be appended without changing the caller's
			// collection.
			List<Protein> allProteins = proteins.ToList();

			//if the fasta database is clean of decoys then add some
			if (!proteins.Any(p => p.IsDecoy))
			{
				// Decoys are named with a "DECOY_" prefix and flagged IsDecoy. Any generation type
				// other than Reverse or Shuffle adds none.
				if (this.DecoyDatabaseGenerationType == DecoyDatabaseGenerationType.Reverse)
				{
					allProteins.AddRange(proteins.Select(item => new Protein("DECOY_" + item.Name, item.Sequence.ReverseString()) { IsDecoy = true }));
				}
				else if (this.DecoyDatabaseGenerationType == DecoyDatabaseGenerationType.Shuffle)
				{
					allProteins.AddRange(proteins.Select(item => new Protein("DECOY_" + item.Name, item.Sequence.ScrambleString()) { IsDecoy = true }));
				}
			}

			// Digest uses the amino acid modifications of the run's experiment.
			var allPeptides = Digest(allProteins, run.Experiment.AminoAcidModifications).FilterDecoys().ToList();

			//get all peptide masses
			var peptideMonoisotopicMasses = allPeptides.Select(item => item.MonoIsotopicMass).OrderBy(item => item).ToList();

			//pair every isotope mass of each peptide with the peptide
			var allPeptideMasses = new List<Tuple<double, Peptide>>();

			// Each peptide's sorted mass list is used later to count conflicting peptides.
			foreach (var peptide in allPeptides)
			{
				// Isotopes 0 through highest+2 are added, each offset by the average isotope
				// spacing divided by the charge. For example, a highest index of 1 at charge 2
				// gives four entries: the mass plus 0, 0.5, 1 and 1.5 spacings.
				var highestIsotopeIndex = PeptideUtility.ApproximateIndexOfHighestIsotope(peptide.MonoIsotopicMass, peptide.Charge);
				for (var isotope = 0; isotope <= highestIsotopeIndex + 2; isotope++)
				{
					var mass = peptide.MonoIsotopicMass + (isotope * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes) / peptide.Charge;
					allPeptideMasses.Add(new Tuple<double, Peptide>(mass, peptide));
				}
			}

			// Sorted by mass only, so that SearchUtility.GetRange can select the precursor window.
			allPeptideMasses.Sort(_massPeptidePairComparer);

			int numberOfTopOMSSAPeaks = OMSSAAlgorithm.DefaultTopNPeaks;
			//The MS/MS tolerance depends on the mass, so the tolerance for 1000 Da is calculated once here
			//and used for the parameters of the algorithm that depend on the MS/MS ion tolerance.
			double mzToleranceOMSSA = ms2MassSelector.GetMZToleranceForMass(1000);

			// Iterations add results concurrently, so the final order does not follow retention
			// time.
			ConcurrentBag<PeptideSpectrumMatch> results = new ConcurrentBag<PeptideSpectrumMatch>();

			// Shared by all iterations and incremented with Interlocked; the value shown in the
			// progress text can already include other threads' increments.
			var msIndex = 0;

			var ms2Rts = run.Sample.GetRetentionTimes(new DataExtractionSettings { MSLevel = "2", PrecursorMassTolerance  = double.MaxValue });

			Parallel.ForEach(ms2Rts, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (rt, state) =>
			{
				if (bw.CancellationPending)
				{
					// Break does not leave this iteration; it only keeps iterations with higher
					// indices from starting.
					state.Break();
				}

				Interlocked.Increment(ref msIndex);

				bw.ReportProgress((int)(msIndex * 100.0 / ms2Rts.Count), "Searching (" + msIndex + "/" + ms2Rts.Count + ")");

				var spectrumInfo = run.Sample.GetSpectrumInfo(rt, 0.0);

				var spectrumData = run.Sample.GetSpectrum(rt, null);

				IXYData smoothedSpectrumData;

				// Smoothing is applied only when a smoother is given and enabled.
				if (msmsSmoother != null && msmsSmoother.Enabled)
				{
					smoothedSpectrumData = msmsSmoother.Execute(spectrumData);
					spectrumData = new MassSpectrum(smoothedSpectrumData.XValues, smoothedSpectrumData.YValues, spectrumData);
				}

				IList<MSPeak> peaks = null;

				// If spectrum data is centroid data, use its non-zero points as peaks.
				if (spectrumData.IsCentroid)
				{
					// Zero-intensity points are skipped, and the peaks are sorted by m/z because
					// the fragment join below needs ascending order.
					peaks = new List<MSPeak>();
					for (var i = 0; i < spectrumData.Count; i++)
					{
						if (spectrumData.YValues[i] != 0.0)
						{
							peaks.Add(new MSPeak(spectrumData.XValues[i], spectrumData.YValues[i], 0, 0, 0));
						}
					}
					peaks = peaks.OrderBy(item => item.MZ).ToList();
				}
				// If spectrum data is profile data, and the user did provide a peak detector, use the peak detector to convert to peaks.
				else if (msmsPeakDetector != null)
				{
					peaks = msmsPeakDetector.Execute(spectrumData).OrderBy(item => item.MZ).ToList();
				}

				// A profile spectrum with no peak detector, or a spectrum with no peaks, is
				// skipped.
				if (peaks == null || peaks.Count == 0) return;

				var maxIntensity = peaks.Count > 0 ? peaks.Max(item => item.Intensity) : 0.0;

				// Keep the peaks above a percentage of the base peak, then take the top N of those by intensity.
				var filteredPeaks = peaks.Where(item => item.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100 * maxIntensity).ToList();
				// Where keeps the m/z order of filteredPeaks. topNPeaks only decides whether a
				// match lands on one of the most intense peaks.
				var topNPeaks = filteredPeaks.OrderByDescending(item => item.Intensity).Take(numberOfTopOMSSAPeaks).ToList();

				// If GetDeltaMZ returns 0.02 for a precursor at 1000.0, candidates between 999.98
				// and 1000.02 are searched.
				var precursorDeltaMZ = _precursorMassTolerance.GetDeltaMZ(spectrumInfo.PrecursorMass);

				// A peptide with several isotope masses inside the window is scored once per mass,
				// so it can yield several matches for one spectrum.
				foreach (var peptidePair in SearchUtility.GetRange(allPeptideMasses,
					new Tuple<double, Peptide>(spectrumInfo.PrecursorMass - precursorDeltaMZ, null),
					new Tuple<double, Peptide>(spectrumInfo.PrecursorMass + precursorDeltaMZ, null)).ToList())
				{
					var pep = peptidePair.Item2;

					// The ppm gap between the precursor and the matched isotope mass. For example,
					// 1000.01 against 1000.00 gives 10 ppm.
					var perfectMSMSDiff = 1e6 * (spectrumInfo.PrecursorMass - peptidePair.Item1) / peptidePair.Item1;

					// The distinct list also keeps PrepareFragments from adding the same method
					// key twice.
					var distinctFragmentationMethods = run.Sample.MS2FragmentationMethods.Distinct().ToList();

					var fragments = PrepareFragments(pep, distinctFragmentationMethods);

					var fragMassesDict = fragments.Item1;
					var fragmentDict = fragments.Item2;

					var allFragments = distinctFragmentationMethods.SelectMany(method => fragmentDict[method]).ToList();

					var allFragMasses = distinctFragmentationMethods.SelectMany(method => fragMassesDict[method]).ToList();

					// Sort allFragMasses, to create a reference in the same order as the filtered peaks.
					allFragMasses.Sort((first, second) => first.Item1.CompareTo(second.Item1));

					// Each theoretical entry matches at most once, because index advances on every
					// match, but one experimental peak can match several fragments.
					var numConsecutiveFragHitsInOrder = 0;
					double errorTotal = 0;

					// Collects the distinct theoretical FragmentIon objects that matched, so its
					// count can be lower than numConsecutiveFragHitsInOrder.
					var experimentalPeaksSet = new HashSet<FragmentIon>();

					var peakInTopNPeaks = false;

					var index = 0;
					var experimentalIndex = 0;

					// Do a non-exhaustive quick join between theoretical peaks and experimental peaks.
					// Break when the target peak masses are outside of the search tolerance.
					while (index < allFragMasses.Count && experimentalIndex < filteredPeaks.Count)
					{
						var td = allFragMasses[index];
						var experimentalPeak = filteredPeaks[experimentalIndex];

						var targetMass = td.Item1;

						// The tolerance comes from the theoretical mass. With a tolerance of 0.01,
						// a target at 500.0 matches a peak at 500.005.
						var targetMassTolerance = ms2MassSelector.GetMZToleranceForMassOneSide(targetMass);

						// A target below the peak's window advances the theoretical list, and one
						// above it advances the peaks; otherwise it is a match.
						if (targetMass < experimentalPeak.MZ - targetMassTolerance)
						{
							index++;
						}
						else if (targetMass > experimentalPeak.MZ + targetMassTolerance)
						{
							experimentalIndex++;
						}
						else
						{
							// Contains depends on how MSPeak defines equality, since topNPeaks
							// holds the same instances as filteredPeaks.
							if (topNPeaks.Contains(experimentalPeak))
							{
								peakInTopNPeaks = true;
							}
							numConsecutiveFragHitsInOrder++;
							// Adds the ppm error of the match; a peak at 500.005 against a target
							// of 500.0 adds 10 ppm.
							errorTotal += 1e6 * Math.Abs(experimentalPeak.MZ - targetMass) / targetMass;

							if (!experimentalPeaksSet.Contains(td.Item3))
							{
								// The item 3 in td is the fragment ion.
								experimentalPeaksSet.Add(td.Item3);
							}

							index++;
						}
					}

					// A candidate needs at least two distinct fragment ions and two hits to be
					// scored.
					if (experimentalPeaksSet.Count < 2 || numConsecutiveFragHitsInOrder < 2) continue;

					// The mean ppm error per hit; the division is safe because there are at least
					// two hits here.
					var errorPartial = errorTotal / numConsecutiveFragHitsInOrder;
					// Counts the digested peptides whose monoisotopic mass lies within ±1 of this
					// peptide's mass.
					var numConflicts = SearchUtility.GetRange(peptideMonoisotopicMasses, pep.MonoIsotopicMass - 1, pep.MonoIsotopicMass + 1).Count();
					var fragHits = experimentalPeaksSet.Count;
					var numPossibleFragHits = allFragments.Count;
					var numPeaksInSpectrum = filteredPeaks.Count;
					// Uses the fragment tolerance computed once at 1000 Da for the whole search.
					var massOfS = mzToleranceOMSSA;
					var numeberOfTopNPeaks = numberOfTopOMSSAPeaks;
					var eScoreMassParameter = 1200;

					// If EScore throws, this stays at MaxValue, and the threshold check then drops
					// the candidate.
					double eVal = double.MaxValue;

					try
					{
						eVal = OMSSAAlgorithm.EScore(peakInTopNPeaks, numConflicts, fragHits, numPossibleFragHits, numeberOfTopNPeaks, numPeaksInSpectrum, massOfS, eScoreMassParameter);
					}
					catch (ArgumentException)
					{
						// The E value could not be calculated, so no PSM is created.
					}

					// With the default threshold of 1.0, an E value of exactly 1.0 is dropped.
					if (eVal >= EvalueThreshold) continue;

					// TotalNumberOfFragmentHits records every join hit, while FragmentHits records
					// the distinct ions.
					var psm = new PeptideSpectrumMatch(pep, pep.Charge, run, pep.IsDecoy)
					{
						E = eVal,
						TotalNumberOfFragmentHits = numConsecutiveFragHitsInOrder,
						NumTheoreticalFragments = numPossibleFragHits,
						NumConflictingResults = numConflicts,
						FragmentHits = fragHits,
						NumPeaksInSpectrum = numPeaksInSpectrum,
						TotalFragmentPPMError = errorPartial,
						ExperimentalMass = spectrumInfo.PrecursorMass,
						PeakInTopN = peakInTopNPeaks,
						RT = rt,
						PPM = perfectMSMSDiff,
						Scan = spectrumInfo.StartScanNumber,
						FragmentMZTolerance = new MassTolerance { Option = ms2MassSelector.MassToleranceOption, Value = ms2MassSelector.MassTolerance }
					};

					results.Add(psm);
				}
			});

			// Copies the bag into a list.
			return results.ToList();
		}

		/// <summary>
		/// For each method, generates the fragment ions, drops X ions and keeps only charge 1 ions.
		/// Both dictionaries hold the same ions in the same order; the mass tuples add the
		/// monoisotopic mass and the charge. A repeated method makes Dictionary.Add throw.
		/// </summary>
		public Tuple<Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>>, Dictionary<FragmentationMethod, List<FragmentIon>>> PrepareFragments(Peptide peptide, IEnumerable<FragmentationMethod> fragMethods)
		{
			// Create the fragments for the theomass dictionary.
			var fragMassesDictionary = new Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>>();
			var fragmentDictionary = new Dictionary<FragmentationMethod, List<FragmentIon>>();
			foreach (var fragMethod in fragMethods)
			{
				var fragmentCandidates = new List<FragmentIon>();

				// Generate the fragments.
				var frags = PeptideUtility.GenerateFragmentIons(peptide, fragMethod, false, false).Where(item => item.Type != FragmentType.X).ToList();

				// Prepare the fragments dictionary with the singly charged fragments.
				var fragMasses = new List<Tuple<double, int, FragmentIon>>();
				foreach (var fragment in frags.Where(item => item.Charge == 1))
				{
					fragmentCandidates.Add(fragment);
					fragMasses.Add(new Tuple<double, int, FragmentIon>(fragment.MonoIsotopicMass, fragment.Charge, fragment));
				}

				fragMassesDictionary.Add(fragMethod, fragMasses);
				fragmentDictionary.Add(fragMethod, fragmentCandidates);
			}

			return new Tuple<Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>>, Dictionary<FragmentationMethod, List<FragmentIon>>>(fragMassesDictionary, fragmentDictionary);
		}

		protected virtual IEnumerable<Peptide> Digest(IEnumerable<Protein> proteins, IEnumerable<AminoAcidModificationRule> modifications)
		{
			// Without a digestion method, no peptides are produced.
			if (Digestion == null)
			{
				return new List<Peptide>();
			}

			// Writes the step's current bounds into the digestion object before each digest, so
			// property changes take effect on the next Execute.
			Digestion.MaxMassCharge = MaxMassRange;
			Digestion.MinMassCharge = MinMassRange;
			Digestion.MaxPeptideSize = MaxPeptideLength;
			Digestion.MinPeptideSize = MinPeptideLength;
			Digestion.MaxPeptideCharge = MaxCharge;
			Digestion.MinPeptideCharge = MinCharge;

			return ProteinUtility.DigestProteinsAndAssignModifications(proteins, modifications, Digestion, int.MaxValue, int.MaxValue);
		}

		/// <summary>
		/// Orders the mass and peptide pairs by mass alone and ignores the peptide.
		/// </summary>
		private static readonly IComparer<Tuple<double, Peptide>> _massPeptidePairComparer = Comparer<Tuple<double, Peptide>>.Create((a, b) => a.Item1.CompareTo(b.Item1));
	}
}
