/*
 * Narrows a peptide list to the peptides whose fragment masses match peaks in each MS2 spectrum of
 * a run, using a mass-binned fragment index instead of scoring every peptide against every
 * spectrum. BuildLibraryFragmentIndex first fills a HashMassIndex with the fragment ion masses of
 * all peptides, keyed by peptide Id, along with a Dictionary<int,int> keyed the same way.
 * ReduceCandidatesInMemoryByFragIndex then processes spectra in parallel. For each spectrum it
 * extracts and intensity-filters the peaks, turns each peak's tolerance window into index bins,
 * and counts bin hits per peptide. Peptides at or above FragmentCountThreshold go to ScorePSMs.
 * Results collect in a concurrent reduction map shared by all spectrum threads and are joined to
 * their Peptide objects only after the parallel loop ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using CrossLink.Processing.Steps;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Store;
using Microsoft.Practices.ServiceLocation;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using ObriRia.Processing.Algorithms;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators.Legacy
{
    /// <summary>
    /// Replaces the base class's in-memory candidate reduction with an index lookup; both
    /// constructors only set the display name and leave everything else to the base.
    /// </summary>
    public class IndexedLinearPeptideFragmentSearch : LinearPeptideFragmentSearch
    {
        [ImportingConstructor]
        public IndexedLinearPeptideFragmentSearch(IServiceLocator serviceLocator)
            : base(serviceLocator)
        {
            Name = "Indexed Linear Peptide Search";
        }

        /// <summary>
        /// Takes its settings from an existing LinearPeptideFragmentSearch through the base
        /// constructor, so a configured search can be turned into the indexed variant.
        /// </summary>
        public IndexedLinearPeptideFragmentSearch(LinearPeptideFragmentSearch evg)
            : base(evg)
        {
            Name = "Indexed Linear Peptide Search";
        }

        public override IDictionary<int, (Peptide, List<(double, double)>)> ReduceCandidatesInMemory(BackgroundWorker worker, IRun run, AccurateMassSelector msmsMassSelector, ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, IList<Peptide> peptides)
        {
            return ReduceCandidatesInMemoryByFragIndex(worker, run, msmsMassSelector, msmsSmoother, msmsPeakDetector, peptides);
        }

        public virtual IDictionary<int, (Peptide, List<(double, double)>)> ReduceCandidatesInMemoryByFragIndex(BackgroundWorker worker, IRun run, AccurateMassSelector msmsMassSelector, ISmoothing msmsSmoother, ISpectralPeakDetection msmsPeakDetector, IList<Peptide> peptides)
        {
            // The index is built once per call from all peptides before any spectrum is read, so
            // every spectrum thread looks up the same finished index.
            var indexes = BuildLibraryFragmentIndex(worker, run, peptides);
            var fragIndex = indexes.FragIndex;
            var fragCountIndex = indexes.FragCountIndex;
            var mzRangeXLink = 1200;
            // One tolerance, taken at mass 1000, goes to every ScorePSMs call, while the bin
            // lookups below use a tolerance computed for each peak.
            var mzToleranceOMSSA = msmsMassSelector.GetMZToleranceForMass(1000);
            var msmsRts = run.Source.GetRetentionTimes(MS2ExtractionSettings);
            // All spectrum threads read and write this map at once, so it is touched only through
            // TryGetValue/TryAdd and per-list locks.
            var reductionMap = StorageFactory.NewReductionMap();
            int msIndex = 0;

            Parallel.ForEach(msmsRts, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (rt, state) =>
            {
                msIndex++;

                IMassSpectrum msmsSpectrum = run.Source.GetSpectrum(rt);
                // Smoothing is optional; the smoothed X/Y values are wrapped in a new MassSpectrum
                // built from the original, so the code below handles one spectrum type either way.
                if (msmsSmoother != null && msmsSmoother.Enabled)
                {
                    var smoothed = msmsSmoother.Execute(msmsSpectrum);
                    msmsSpectrum = new MassSpectrum(smoothed.XValues, smoothed.YValues, msmsSpectrum);
                }

                IList<MSPeak> msmsPeaks = null;
                // Centroid data already holds one point per peak, so each point with positive
                // intensity becomes a peak; profile data needs the peak detector instead. Both
                // paths sort by m/z.
                if (msmsSpectrum.IsCentroid)
                {
                    msmsPeaks = new List<MSPeak>();
                    for (int i = 0; i < msmsSpectrum.Count; i++)
                    {
                        if (msmsSpectrum.YValues[i] > 0)
                        {
                            msmsPeaks.Add(new MSPeak(msmsSpectrum.XValues[i], msmsSpectrum.YValues[i], 0, 0, 0));
                        }
                    }
                    msmsPeaks = msmsPeaks.OrderBy(item => item.MZ).ToList();
                }
                else if (msmsPeakDetector != null)
                {
                    msmsPeaks = msmsPeakDetector.Execute(msmsSpectrum).OrderBy(item => item.MZ).ToList();
                }

                // A profile spectrum with no detector leaves msmsPeaks null, and a detector that
                // finds nothing leaves it empty; either way the spectrum adds nothing and reports
                // no progress.
                if (msmsPeaks == null || msmsPeaks.Count == 0)
                {
                    return;
                }

                var maxIntensity = msmsPeaks.Count > 0 ? msmsPeaks.Max(item => item.Intensity) : 0;
                // Drops peaks below a percentage of the spectrum's tallest peak; for example, with
                // a maximum of 2000 and a cutoff percentage p, any peak under 20·p is removed.
                msmsPeaks = msmsPeaks.Where(item => item.Intensity >= OMSSAAlgorithm.DefaultPercentIntensityCutoff / 100.0 * maxIntensity).ToList();
                var highestIntensityPeaks = new List<MSPeak>();
                // Of the surviving peaks, at most DefaultTopNPeaks of the most intense form the
                // filtered set; if fewer survive, all of them do.
                if (msmsPeaks.Count > OMSSAAlgorithm.DefaultTopNPeaks)
                {
                    highestIntensityPeaks = msmsPeaks.OrderByDescending(item => item.Intensity).Take(OMSSAAlgorithm.DefaultTopNPeaks).ToList();
                }
                else
                {
                    highestIntensityPeaks = msmsPeaks.ToList();
                }

                // find candidates
                var candidateScores = new Dictionary<int, (int, int)>();
                // These are sets, so a bin reached by the windows of two nearby peaks counts only
                // once for each peptide found in it.
                var unfilteredMinMassBins = new HashSet<int>();
                var filteredMinMassBins = new HashSet<int>();
                foreach (var peak in msmsPeaks)
                {
                    // Membership in the top-N list decides whether this peak's bins also go into
                    // the filtered set.
                    var filteredPeak = highestIntensityPeaks.Contains(peak);

                    // add m/z values of fragments of interest (+ tolerance)
                    var tolerance = msmsMassSelector.GetMZToleranceForMassOneSide(peak.MZ);
                    var minMass = peak.MZ - tolerance;
                    var maxMass = peak.MZ + tolerance;
                    // The tolerance window maps to an inclusive run of bins, and each bin in that
                    // run is looked up separately below.
                    var minMassBin = fragIndex.GetBin(minMass);
                    var maxMassBin = fragIndex.GetBin(maxMass);
                    for (int massBin = minMassBin; massBin <= maxMassBin; massBin++)
                    {
                        if (filteredPeak)
                        {
                            filteredMinMassBins.Add(massBin);
                        }
                        // Include all the frag peaks
                        unfilteredMinMassBins.Add(massBin);
                    }
                }

                foreach (var massBin in unfilteredMinMassBins)
                {
                    var isFilteredBin = filteredMinMassBins.Contains(massBin);

                    // go find the peptides that have fragments that match
                    var peptideIndices = fragIndex.GetValues(massBin);
                    if (peptideIndices != null)
                    {
                        foreach (var index in peptideIndices)
                        {
                            (int, int) fragMatchCount;
                            // Item1 counts every bin that hit this peptide and Item2 only the bins
                            // from top-N peaks; for example, a peptide seen in 3 bins, one of them
                            // from a top-N peak, ends at (3, 1).
                            if (!candidateScores.TryGetValue(index, out fragMatchCount))
                            {
                                fragMatchCount = (1, 0);
                            }
                            else
                            {
                                // Tuples are values, so the changed copy must be written back into
                                // the dictionary below.
                                fragMatchCount.Item1 += 1;
                            }
                            // Also collect just the number that matches the filtered (more intense) peaks
                            if (isFilteredBin)
                            {
                                fragMatchCount.Item2 += 1;
                            }
                            candidateScores[index] = fragMatchCount;
                        }
                    }
                }

                foreach (var index in candidateScores.Keys)
                {
                    // if the count of matching fragment ions is below the threshold, filter it out candidte set
                    if (candidateScores[index].Item1 >= FragmentCountThreshold)
                    {
                        // Holds the integers 0 to n-1, where n is the bin hit count, and is passed
                        // to ScorePSMs as this spectrum's fragment list.
                        var fragments = new List<double>();
                        for (int i = 0; i < candidateScores[index].Item1; i++)
                        {
                            fragments.Add(i);
                        }

                        // Collect only the precursor values if this candidate has fragments in the more intense filtered bins
                        var ms1Rts = new HashSet<double>();
                        if (candidateScores[index].Item2 > 0)
                        {
                            ms1Rts.Add(rt);
                        }

                        // Scores a single spectrum: the peak count and the fragment list are both
                        // keyed by this retention time, and fragCountIndex supplies the peptide's
                        // indexed entry.
                        var psms = ScorePSMs(ms1Rts, new Dictionary<double, int> { { rt, msmsPeaks.Count } }, new Dictionary<double, List<double>> { { rt, fragments } }, peptides.Count, mzToleranceOMSSA, mzRangeXLink, fragCountIndex[index], PercentEThreshold);

                        if (psms.Count > 0)
                        {
                            (Peptide, List<(double, double)>) value;
                            // The get-then-TryAdd pair can race between threads; when TryAdd
                            // loses, this thread reads back the list that is kept in the
                            // map.
                            if (!reductionMap.TryGetValue(index, out value))
                            {
                                value = (null, new List<(double, double)>());
                                if (!reductionMap.TryAdd(index, value))
                                {
                                    reductionMap.TryGetValue(index, out value);
                                }
                            }

                            // Every thread that finds this peptide adds to the same list in the
                            // map, so additions lock on the list itself; the tuple copy in value
                            // still refers to that list.
                            lock (value.Item2)
                            {
                                value.Item2.AddRange(psms);
                            }
                        }
                    }
                }

                // The percentage comes from the shared spectrum counter, so the reported count
                // follows how many spectra have started.
                worker.ReportProgress((int)(100.0 * msIndex / msmsRts.Count), "Analyzing data file (" + msIndex + "/" + msmsRts.Count + ")");
            });

            // Runs after all spectrum threads finish. Map keys are peptide Ids because the index
            // stores Ids, so each entry's null placeholder is replaced here by its Peptide.
            foreach (var peptide in peptides)
            {
                (Peptide, List<(double, double)>) value;
                if (reductionMap.TryGetValue(peptide.Id, out value))
                {
                    // The new tuple keeps the collected PSM list and only fills in the peptide.
                    reductionMap[peptide.Id] = (peptide, value.Item2);
                }
            }

            return reductionMap;
        }

        protected virtual ReductionFragmentIndexes BuildLibraryFragmentIndex(BackgroundWorker worker, IRun run, IList<Peptide> peptides)
        {
            // The fragment index and the Id-keyed dictionary that later serves as fragCountIndex
            // are both filled concurrently through AddFragmentsToIndex.
            var indexes = new ReductionFragmentIndexes(new HashMassIndex<int>(0.0001), new Dictionary<int, int>());
            var progress = 0;
            var oldProgress = 0;
            worker.ReportProgress(0, "Building Fragment Index (0/" + peptides.Count + ")");

            Parallel.ForEach(peptides, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (peptide, state) =>
            {
                // The percentage uses integer division, so a report goes out only when the whole
                // percent rises; with 400 peptides, that is about every fourth peptide.
                Interlocked.Increment(ref progress);
                var progressPercent = 100 * progress / peptides.Count;
                if (progressPercent > oldProgress)
                {
                    oldProgress = progressPercent;

                    worker.ReportProgress((int)(100.0 * progress / peptides.Count), "Building Fragment Index (" + progress + "/" + peptides.Count + ")");
                }

                // Fragment masses of exactly zero are dropped, while negative masses pass the
                // Math.Abs test. The remaining fragments are indexed under the peptide Id, with
                // ChargeStates passed along.
                var fragments = peptide.GenerateFragmentIonMasses(run.Source.MS2FragmentationMethods).Where(item => Math.Abs(item.Item1) > 0).ToList();
                indexes.AddFragmentsToIndex(peptide.Id, fragments, ChargeStates);
            });

            return indexes;
        }
    }
}
