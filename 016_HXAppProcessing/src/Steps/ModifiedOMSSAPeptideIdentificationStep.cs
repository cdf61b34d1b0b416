/*
 * Finds which candidate peptides are supported by MS2 spectra in a sample, and at which retention
 * times. GetPeptideMap runs two parallel passes. The first pass takes every spectrum that has a
 * precursor, optionally smooths it, turns it into peaks sorted by m/z and drops weak peaks, keyed
 * by retention time. The second pass reads those peak lists, so it can only start once the first
 * pass has finished. For each peptide, it builds singly charged fragment masses and walks them
 * against each spectrum whose precursor lies within 1 Da, then scores the matches with
 * OMSSAAlgorithm. Peptides whose E-value is below EvalueThreshold are returned, keyed by peptide
 * Id, with the retention times of the spectra that passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Steps;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Encapsulates the steps of psm to peptide assignment.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ModifiedOMSSAPeptideIdentificationStep : ProcessingStepBase
    {
        /// <summary>
        /// With the default of 1, a spectrum counts only when its E-value is strictly below 1.
        /// </summary>
        private double _evalueThreshold = 1d;

        public ModifiedOMSSAPeptideIdentificationStep()
        {
            Name = "OMSSA MS2 Detector";
        }

        #region Parameters

        [DisplayName("E Value")]
        public double EvalueThreshold
        {
            get => _evalueThreshold;
            set
            {
                _evalueThreshold = value;
                NotifyPropertyChanged(() => EvalueThreshold);
            }
        }

        #endregion

        #region Overrides of ProcessingStepBase
  
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep step = base.BuildSerializableParameterList();
            // The threshold is stored under its property name, so it can be restored with the rest
            // of the step's parameters.
            step.AddParameter(nameof(EvalueThreshold), EvalueThreshold);
            return step;
        }

        #endregion

        /// <summary>
        /// Returns a map from peptide Id to the peptide and the retention times of its passing
        /// spectra. A peptide with no passing spectrum has no entry. The smoother may be null. If
        /// the peak detector is null, profile spectra yield no peaks and are skipped.
        /// </summary>
        public IDictionary<int, Tuple<Peptide, List<double>>> GetPeptideMap(BackgroundWorker worker,
            Sample run, AccurateMassSelector msmsMassSelector, ISmoothing msmsSmoother,
            ISpectralPeakDetection msmsPeakDetector, ICollection<Peptide> peptides)
        {
            var rts = new List<double>();
            // Only scans with a positive precursor mass are kept, so spectra without a precursor
            // never enter the search.
            foreach (double rt in run.GetRetentionTimes(null))
                if (run.GetSpectrumInfo(rt, 0d).PrecursorMass > 0d) rts.Add(rt);

            var msmsRts = rts.ToList();

            List<double> peptideMasses =
                peptides.Select(item => item.MonoIsotopicMass).OrderBy(item => item).ToList();

            var rtPeaksDict = new ConcurrentDictionary<double, IList<MSPeak>>();
            var rtTopnPeaksDict = new ConcurrentDictionary<double, double[]>();
            int numberOfTopOMSSAPeaks = OMSSAAlgorithm.DefaultTopNPeaks;
            double mzToleranceOMSSA = msmsMassSelector.GetMZToleranceForMass(1000d);

            int msIndex = 0;
            Parallel.ForEach(msmsRts,
                new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (rt, state) =>
                {
                    // The counter is shared across threads, so the reported number counts spectra
                    // started, not spectra finished.
                    Interlocked.Increment(ref msIndex);
                    worker.ReportProgress((int)(100d * msIndex / msmsRts.Count), "Analyzing data file (" + msIndex + "/" + msmsRts.Count + ")");

                    IMassSpectrum spectrum = run.GetSpectrum(rt, null);
                    // If we want to perform smoothing, do it now.
                    if (msmsSmoother != null && msmsSmoother.Enabled)
                    {
                        IXYData newValues = msmsSmoother.Execute(spectrum);
                        // The smoothed values replace the spectrum, so the peak steps below work
                        // on smoothed data.
                        spectrum = new MassSpectrum(newValues.XValues, newValues.YValues, spectrum);
                    }

                    IList<MSPeak> filteredPeaks = null;
                    // Centroid data is used point by point: each point becomes a peak, with zero
                    // in its other three fields.
                    if (spectrum.IsCentroid)
                    {
                        filteredPeaks = new List<MSPeak>();
                        for (int i = 0; i < spectrum.Count; i++)
                        {
                            filteredPeaks.Add(new MSPeak(spectrum.XValues[i], spectrum.YValues[i], 0d, 0d, 0d));
                        }

                        // Ascending m/z order is needed by the merge walk in the second pass. The
                        // intensity filter below keeps this order.
                        filteredPeaks = filteredPeaks.OrderBy(item => item.MZ).ToList();
                    }
                    else if (msmsPeakDetector != null)
                    {
                        var peaks = msmsPeakDetector.Execute(spectrum);
                        filteredPeaks = peaks.OrderBy(item => item.MZ).ToList();
                    }

                    // Spectra that end up with no peaks get no entry, so the peptide pass never
                    // considers them.
                    if (filteredPeaks == null || filteredPeaks.Count == 0) return;

                    double maxIntensity = filteredPeaks.Count > 0 ? filteredPeaks.Max(item => item.Intensity) : 0d;
                    // Keeps peaks at or above a percentage of the base peak. For example, with a
                    // cutoff of 5 and a maximum of 2000, peaks with intensity 100 or more survive.
                    filteredPeaks = filteredPeaks
                        .Where(item => item.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100d * maxIntensity).ToList();

                    // If a retention time occurs twice, only the first stored peak list is kept.
                    rtPeaksDict.TryAdd(rt, filteredPeaks);

                    // Stores the m/z of the N most intense peaks, or of all peaks when there are N
                    // or fewer.
                    if (filteredPeaks.Count > numberOfTopOMSSAPeaks)
                        rtTopnPeaksDict.TryAdd(rt,
                            filteredPeaks.OrderByDescending(item => item.Intensity).Take(numberOfTopOMSSAPeaks).Select(item => item.MZ)
                                .ToArray());
                    else
                        rtTopnPeaksDict.TryAdd(rt, filteredPeaks.Select(item => item.MZ).ToArray());
                });

            #region Filter peaks to computed peptides

            var peptideDictionary = new ConcurrentDictionary<int, Tuple<Peptide, List<double>>>();
            int peptideIndex = 0;

            Parallel.ForEach(peptides,
                new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable },
                (peptide, state) =>
                {
                    // Break stops new iterations from being scheduled, but the current iteration
                    // still runs to its end.
                    if (worker.CancellationPending) state.Break();

                    Interlocked.Increment(ref peptideIndex);
                    worker.ReportProgress((int)(100d * peptideIndex / peptides.Count),
                        "MS2 Peptide Search (" + peptideIndex + "/" + peptides.Count + ")");

                    // Methods are de-duplicated because Dictionary.Add below throws on a repeated
                    // key.
                    List<FragmentationMethod> fragMethods = run.MS2FragmentationMethods.Distinct().ToList();
                    var fragMassesDict = new Dictionary<FragmentationMethod, List<Tuple<double, int, FragmentIon>>>();
                    var fragmentDict = new Dictionary<FragmentationMethod, List<FragmentIon>>();
                    foreach (var fragMethod in fragMethods)
                    {
                        var newFrags = new List<FragmentIon>();
                        // Fragment ions of type NonStandardFragment are dropped, and the loop
                        // below keeps only charge 1. Each tuple holds the fragment's mass, its
                        // charge and the ion itself.
                        List<FragmentIon> frags = PeptideUtility.GenerateFragmentIons(peptide, fragMethod,
                            false, false).Where(item => item.Type != IonType.NonStandardFragment).ToList();
                        var newFragMassesDict = new List<Tuple<double, int, FragmentIon>>();

                        foreach (FragmentIon frag in frags.Where(item => item.Charge == 1))
                        {
                            newFrags.Add(frag);
                            newFragMassesDict.Add(new Tuple<double, int, FragmentIon>(frag.MonoIsotopicMass,
                                frag.Charge, frag));
                        }

                        fragMassesDict.Add(fragMethod, newFragMassesDict);
                        fragmentDict.Add(fragMethod, newFrags);
                    }

                    // Only retention times that have stored peaks are searched.
                    foreach (double rt in rtPeaksDict.Keys)
                    {
                        IMassSpectrum spectrumInfo = run.GetSpectrumInfo(rt, 0d);
                        // Keeps spectra whose precursor is within 1 Da. For a peptide of 1500.70,
                        // a precursor of 1501.50 (difference 0.80) is searched, while 1501.80
                        // (difference 1.10) is skipped.
                        if (Math.Abs(peptide.MonoIsotopicMass - spectrumInfo.PrecursorMass) > 1d) continue;

                        IList<MSPeak> peaks = rtPeaksDict[rt];

                        // These lists use the run's methods without de-duplication, so a method
                        // listed twice contributes its fragments twice to the count and to the
                        // mass list.
                        List<FragmentIon> possibleFrags = run.MS2FragmentationMethods.SelectMany(method =>
                            fragmentDict[method]).ToList();
                        List<Tuple<double, int, FragmentIon>> possibleFragMasses = run.MS2FragmentationMethods
                            .SelectMany(method => fragMassesDict[method]).ToList();
                        // Ascending fragment masses are needed by the two-pointer walk, which
                        // assumes both lists are sorted.
                        possibleFragMasses.Sort((first, second) => first.Item1.CompareTo(second.Item1));

                        int N = 0;
                        var uniqueMatches = new HashSet<FragmentIon>();
                        bool matchedSpectrum = false;

                        var possibleFragMassIndex = 0;
                        var experimentalDataPointIndex = 0;

                        // Walks both sorted lists together. A fragment below the peak's window
                        // advances the fragment, and one above it advances the peak. A match
                        // advances only the fragment, so one peak can match several fragments. For
                        // example, fragment 500.00 against peak 500.01 with a tolerance of 0.02
                        // counts as a match.
                        while (possibleFragMassIndex < possibleFragMasses.Count &&
                               experimentalDataPointIndex < peaks.Count)
                        {
                            Tuple<double, int, FragmentIon> fragTuple = possibleFragMasses[possibleFragMassIndex];
                            MSPeak peak = peaks[experimentalDataPointIndex];
                            double fragMass = fragTuple.Item1;
                            double peakMzTolerance =
                                msmsMassSelector.GetMZToleranceForMassOneSide(fragMass);

                            if (fragMass < peak.MZ - peakMzTolerance)
                            {
                                possibleFragMassIndex++;
                            }
                            else if (fragMass > peak.MZ + peakMzTolerance)
                            {
                                experimentalDataPointIndex++;
                            }
                            else
                            {
                                // N counts every match, while the set counts each fragment ion
                                // once. A duplicated fragment therefore raises N but not k.
                                N++;
                                matchedSpectrum = true;
                                if (!uniqueMatches.Contains(fragTuple.Item3))
                                    uniqueMatches.Add(fragTuple.Item3);
                                possibleFragMassIndex++;
                            }
                        }

                        // Now compute E-value.
                        if (uniqueMatches.Count >= 1 && N >= 1)
                        {
                            // Counts the candidate peptide masses within 1 Da of this peptide,
                            // using the list sorted once at the start. The count includes the
                            // peptide itself.
                            int massIntersectionCount = SearchUtility.GetRange(peptideMasses, peptide.MonoIsotopicMass - 1d,
                                peptide.MonoIsotopicMass + 1d).Count();
                            // k is the number of distinct matched ions, n the number of candidate
                            // fragments, and m the number of peaks in the spectrum.
                            int k = uniqueMatches.Count;
                            int n = possibleFrags.Count;
                            int m = peaks.Count;
                            double mzTolerance = mzToleranceOMSSA;
                            int scoringTableSize = 1200;

                            // If scoring throws ArgumentException, the value stays at MaxValue and
                            // the spectrum is rejected.
                            double eValue = double.MaxValue;
                            try
                            {
                                eValue = OMSSAAlgorithm.EScoreWithPrecalcq(matchedSpectrum, massIntersectionCount,
                                    k, n, m, 1d, mzTolerance, scoringTableSize);
                            }
                            catch (ArgumentException)
                            {
                            }

                            // The negated comparison also rejects NaN.
                            if (!(eValue < EvalueThreshold)) continue;

                            // The first passing spectrum creates the entry, and later passing
                            // spectra append their retention times to the same list.
                            if (!peptideDictionary.TryGetValue(peptide.Id, out Tuple<Peptide, List<double>> peptideRts))
                            {
                                peptideRts = new Tuple<Peptide, List<double>>(peptide, new List<double>());
                                peptideDictionary.AddOrUpdate(peptide.Id, peptideRts, (key, oldValue) => peptideRts);
                            }

                            peptideRts.Item2.Add(rt);
                        }
                    }
                });

            #endregion

            return peptideDictionary;
        }
    }
}
