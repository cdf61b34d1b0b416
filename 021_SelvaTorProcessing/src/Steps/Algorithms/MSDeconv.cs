// MS-Deconv, an algorithm that simultaneously deconvolves isotopic and charge state distributions in a given mass spectrum.

// Dictionaries used in this implementation are hash tables, guaranteeing a O(1) lookup time for peaks or envelopes when indexing.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Utility;

namespace SelvaTor.Processing.Steps.Algorithms
{
    /// <summary>
    /// An implementation of the MS-Deconv deconvolution algorithm
    /// </summary>
    public class MSDeconv
    {
        /// <summary>
        /// This property is used in PrepareEnvelopesAndApplyInitialFilters and helps filtering out unlikely isotope peaks: the most intense
        /// theoretical peaks are selected until they exceed this portion of the total intensity.
        /// </summary>
        public double TheoreticalPercentIntensityThreshold { get; set; } = 0.85;

        public double FilterMassWindowDaltons { get; set; } = 1;

        public int NumberOfEnvelopesPerMassWindow { get; set; } = 5;

        // A value indicating whether or not to allow peak sharing. At this time, only false is functional
        public bool AllowsPeakSharing { get; set; }

        private static readonly IComparer<Range> _rangeComparator =
            Comparer<Range>.Create((x, y) => x.Minimum.CompareTo(y.Minimum));

        #region public implementation  

        /// <summary>
        ///     Deconvolutes the given peak list according to the properties of this instance.
        /// </summary>
        /// <param name="peaks">Peaks to deconvolute</param>
        /// <param name="minCharge">Lowest charge state considered</param>
        /// <param name="maxCharge">Highest charge state considered</param>
        /// <param name="massTolerance">The mass tolerance</param>
        /// <returns>Resulting masses of deconvolution</returns>
        public IEnumerable<MSDeconvResult> Deconvolute(IList<MSPeak> peaks, int minCharge, int maxCharge, MassTolerance massTolerance)
        {
            //error checking
            if (peaks == null || peaks.Count == 0)
            {
                // Each parameter is checked before any envelope is built.
                throw (new ArgumentException("Not enough peaks to perform deconvolution.", nameof(peaks)));
            }

            if (minCharge > maxCharge)
            {
                throw (new ArgumentException("Invalid charge state range: minCharge > maxCharge.", nameof(minCharge)));
            }

            if (massTolerance == null)
            {
                throw (new ArgumentException("Mass tolerance not defined.", nameof(massTolerance)));
            }

            IEnumerable<EnvelopeDefinition> filteredEnvelopes =
                PrepareEnvelopesAndApplyInitialFilters(peaks, minCharge, maxCharge, massTolerance);

            List<EnvelopeDefinition> filteredByMassEnvelopes =
                FilterUsingMassWindow(filteredEnvelopes).ToList();

            if (filteredByMassEnvelopes.Count == 0)
            {
                // The method returns null, not an empty sequence, when every candidate is filtered
                // out.
                return null;
            }

            // Order the list of all the intervals of the spectrum so that it could be searched using binary search in the
            // next step
            List<Range> orderedAtomicIntervals =
                GetAtomIntervals(filteredByMassEnvelopes)
                    .OrderBy(interval => interval.Minimum)
                    .ToList();

            // To avoid iterating over the atomic interval four times for each atomic interval, the list of envelopes that
            // contain that specific atomic interval will be computed for all the atomic intervals at once
            IDictionary<Range, IList<EnvelopeDefinition>> intervalToEnvelopeMapping =
                GetAllContainingEnvelopesForEachInterval(filteredByMassEnvelopes, orderedAtomicIntervals);

            // Setup for the graph aspect of the algorithm. Contains vertexes and edges for the directed weighted graph.
            Dictionary<WeightedVertex, IEnumerable<WeightedVertex>> graph =
                new Dictionary<WeightedVertex, IEnumerable<WeightedVertex>>();

            // Base vertex
            WeightedVertex baseVertex =
                new WeightedVertex(new EnvelopeSet(Enumerable.Empty<EnvelopeDefinition>(), orderedAtomicIntervals.First()));
            graph.Add(baseVertex, new List<WeightedVertex>());

            List<WeightedVertex> previousVertices = new List<WeightedVertex> { baseVertex };

            // The first interval is skipped because the base vertex already stands in for it.
            foreach (Range interval in orderedAtomicIntervals.Skip(1)) {
                if (AllowsPeakSharing)
                {
                    throw (new NotImplementedException("Allow peak sharing is not fully supported yet."));
                }

                // Every subset of the envelopes covering this interval becomes a candidate vertex,
                // including the empty set. The count grows as 2^n, so ten overlapping envelopes
                // give 1024 subsets. Subsets whose envelopes claim the same experimental peak are
                // dropped here.
                List<WeightedVertex> vertices =
                    SubSetsOf(intervalToEnvelopeMapping[interval])
                        .Where(SatisfiesMutualIndependence)
                        .Select(defs => new EnvelopeSet(defs.ToList(), interval))
                        .Select(subset => new WeightedVertex(subset))
                        .ToList();
                
                foreach (WeightedVertex vertex in vertices)
                {
                    // An interval may keep exactly the same envelope set as the interval before
                    // it, so that vertex can follow on from the identical set.
                    IEnumerable<WeightedVertex> equalitySpecific =
                        previousVertices.Where(previousSet => previousSet.Set.Equals(vertex.Set));
                    // A larger set may follow a smaller one only if every added envelope starts
                    // exactly at this interval's lower bound, within 1e-8. An envelope therefore
                    // cannot join partway through its span.
                    IEnumerable<WeightedVertex> candidateEndConditionEnforcedIntervalSpecific =
                        previousVertices.Where(previousSet =>
                            previousSet.Set.Count < vertex.Set.Count && vertex.Set.Except(previousSet.Set)
                                .All(envelope => Math.Abs(envelope.StartMZ - interval.Minimum) < 1e-008));
                    // A smaller set may follow a larger one only if every dropped envelope, one in
                    // the previous set but not in this one, stops exactly at this interval's lower
                    // bound, within 1e-8. An envelope therefore cannot leave partway through its span.
                    IEnumerable<WeightedVertex> baseEndConditionEnforcedIntervalSpecific =
                        previousVertices.Where(
                            previousSet => previousSet.Set.Count > vertex.Set.Count &&
                                        previousSet.Set.Except(vertex.Set)
                                            .All(envelope => Math.Abs(envelope.StopMZ - interval.Minimum) < 1e-008));
                    List<WeightedVertex> predecessors = equalitySpecific
                        .Union(candidateEndConditionEnforcedIntervalSpecific)
                        .Union(baseEndConditionEnforcedIntervalSpecific)
                        .ToList();

                    graph.Add(vertex, predecessors);
                }
                previousVertices = vertices;
            }

            // Vertices are sorted so every predecessor comes before the vertices that point to it,
            // which the weight pass below depends on: a vertex's weight reads its predecessors'
            // weights, so they must already be final when it is visited.
            IEnumerable<WeightedVertex> topologicallySortedVertices = graph.Keys.TopologicalSort(vertex => graph[vertex], true);
            
            WeightedVertex bestVertex = null;
            // Compute the weights of the vertices in topological order
            foreach (var vertex in topologicallySortedVertices)
            {
                // Weight is the best cumulative score of any path ending at this vertex: its own
                // set score plus the heaviest predecessor weight. Vertices with no predecessors,
                // including the base vertex, carry only their own score.
                vertex.Weight = graph[vertex].Any()
                    ? vertex.Set.Score + graph[vertex].Max(predecessor => predecessor.Weight)
                    : vertex.Set.Score;
                if (bestVertex == null || vertex.Weight > bestVertex.Weight)
                {
                    bestVertex = vertex;
                }
            }
            
            List<EnvelopeDefinition> result = new List<EnvelopeDefinition>();
            var current = bestVertex;
            // Backtrace the chosen path to produce the non-conflicting envelopes.
            while (current != null && graph[current].Any())
            {
                result.AddRange(current.Set);
                double bestPredecessorWeight = graph[current].Max(predecessor => predecessor.Weight);
                // Walks back to a predecessor whose weight equals the maximum within 1e-8. When
                // several tie, the first one in the predecessor list is taken, so the path chosen
                // depends on the order in which predecessors were listed.
                current = graph[current].FirstOrDefault(predecessor =>
                    Math.Abs(predecessor.Weight - bestPredecessorWeight) < 1e-008);
            }
            
            // An envelope spanning several atomic intervals belongs to a vertex for each of them.
            // Distinct relies on EnvelopeDefinition equality, which is base peak index plus
            // charge, to report each envelope once.
            return result.Distinct().OrderBy(envelope => envelope.TheoreticalMonoIsotopicMZ).ThenBy(envelope => envelope.Charge).Select(envelope =>
                new MSDeconvResult(ExtractMonoIsotopicMass(envelope), envelope.CandidateEnvelope.Sum(peak => peak.Intensity), envelope.Charge, envelope.Score));
        }

        private double ExtractMonoIsotopicMass(EnvelopeDefinition def)
        {
            double dividend =
                def.CandidateEnvelope.Max(item => item.Intensity);
            double divisor =
                def.TheoreticalCandidateEnvelope.Max(item => item.Intensity);

            List<MSPeak> candidateWithNoises = def.CandidateEnvelope.Select(item =>
                new MSPeak(item.MZ, item.Intensity / dividend, 0, 0, 0)).ToList();
            // Zero-intensity pads one isotope spacing beyond each end make the observed envelope
            // the same length as each shifted theoretical variant.
            candidateWithNoises.Insert(0, 
                new MSPeak(candidateWithNoises.First().MZ - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));
            candidateWithNoises.Add(
                new MSPeak(candidateWithNoises.Last().MZ + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0)
                );

            List<MSPeak> theoreticalCandidateWithNoisesGreaterThan = def.TheoreticalCandidateEnvelope.Select(
                item => new MSPeak(item.MZ, item.Intensity / divisor, 0, 0, 0)).ToList();
            theoreticalCandidateWithNoisesGreaterThan.Insert(0, 
                new MSPeak(theoreticalCandidateWithNoisesGreaterThan.First().MZ - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));
            theoreticalCandidateWithNoisesGreaterThan.Add(
                new MSPeak(theoreticalCandidateWithNoisesGreaterThan.Last().MZ + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));

            // This variant moves the theory down one isotope spacing and pads two zero points
            // after it.
            List<MSPeak> theoreticalCandidateWithNoisesLessThan =
                def.TheoreticalCandidateEnvelope.Select(item => new MSPeak(item.MZ - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, item.Intensity / divisor, 0, 0, 0)).ToList();
            theoreticalCandidateWithNoisesLessThan.Add(
                new MSPeak(theoreticalCandidateWithNoisesLessThan.Last().MZ + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));
            theoreticalCandidateWithNoisesLessThan.Add(
                new MSPeak(theoreticalCandidateWithNoisesLessThan.Last().MZ + 2 * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));

            // This variant moves the theory up one isotope spacing and pads two zero points before
            // it.
            List<MSPeak> theoreticalCandidateWithNoisesMonoMinusOne =
                def.TheoreticalCandidateEnvelope.Select(item => new MSPeak(item.MZ + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, item.Intensity / divisor, 0, 0, 0)).ToList();
            theoreticalCandidateWithNoisesMonoMinusOne.Insert(0, 
                new MSPeak(theoreticalCandidateWithNoisesMonoMinusOne.First().MZ - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));
            theoreticalCandidateWithNoisesMonoMinusOne.Insert(0,
                new MSPeak(theoreticalCandidateWithNoisesMonoMinusOne.First().MZ - 2 * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge, 0, 0, 0, 0));

            double score = CompareDistributions(candidateWithNoises, theoreticalCandidateWithNoisesGreaterThan);
            double theoreticalWithNoisesGreaterThanScore = CompareDistributions(candidateWithNoises, theoreticalCandidateWithNoisesLessThan);
            double theoreticalWithNoisesLessThanScore = CompareDistributions(candidateWithNoises, theoreticalCandidateWithNoisesMonoMinusOne);

            // When a shifted variant fits strictly better than both alternatives, the reported
            // monoisotopic m/z moves one isotope spacing toward that shift. Ties keep the original
            // value.
            if (theoreticalWithNoisesGreaterThanScore < score && theoreticalWithNoisesGreaterThanScore < theoreticalWithNoisesLessThanScore)
            {
                return def.TheoreticalMonoIsotopicMZ - IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge;
            }

            if (theoreticalWithNoisesLessThanScore < score && theoreticalWithNoisesLessThanScore < theoreticalWithNoisesGreaterThanScore)
            {
                return def.TheoreticalMonoIsotopicMZ + IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / def.Charge;
            }

            return def.TheoreticalMonoIsotopicMZ;
        }

        private double CompareDistributions(IList<MSPeak> first, IList<MSPeak> second)
        {
            if (first.Count != second.Count)
            {
                throw new ArgumentException("Distributions must be of equal size for comparison");
            }
            double sum = 0;
            for (int i = 0; i < first.Count; i++)
            {
                if (Math.Abs(first[i].Intensity) < 1e-008 ||
                    Math.Abs(second[i].Intensity) < 1e-008)
                {
                    continue;
                }
                sum += Math.Pow(first[i].Intensity - second[i].Intensity, 2);
            }

            return sum;
        }

        private bool SatisfiesMutualIndependence(IEnumerable<EnvelopeDefinition> envelopes)
        {
            if (AllowsPeakSharing)
            {
                return true;
            }

            // Peak index for every envelope
            IList<EnvelopeDefinition> list = envelopes as IList<EnvelopeDefinition> ?? envelopes.ToList();
            if (!list.Any())
            {
                return true;
            }

            List<int> allMatchedIndexes =
                list.SelectMany(envelope => envelope.CandidateEnvelopeMatchMap)
                    .Where(item => item >= 0)
                    .ToList();

            HashSet<int> indexSet = new HashSet<int>();
            foreach (var index in allMatchedIndexes)
            {
                if (indexSet.Contains(index))
                {
                    return false;
                }
                indexSet.Add(index);
            }

            return true;
        }

        private IEnumerable<IEnumerable<T>> SubSetsOf<T>(IEnumerable<T> source)
        {
            IList<T> list = source as IList<T> ?? source.ToList();
            if (!list.Any())
            {
                // The empty input has exactly one subset, the empty set. That is the recursion's
                // base case.
                return Enumerable.Repeat(Enumerable.Empty<T>(), 1);
            }

            var element = list.Take(1);

            List<IEnumerable<T>> sets = SubSetsOf(list.Skip(1)).ToList();
            // Each subset either includes the first element or leaves it out, which doubles the
            // count at every level.
            return sets.Select(set => element.Concat(set)).Concat(sets);
        }

        #endregion public implementation

        #region private implementation
        /// <summary>
        /// Builds the candidate envelopes for every peak and charge state from a theoretical isotopic distribution
        /// scaled to the observed intensities, and applies the initial filters to them.
        /// </summary>
        /// <returns></returns>
        private IEnumerable<EnvelopeDefinition> PrepareEnvelopesAndApplyInitialFilters(IList<MSPeak> peaks,
            int minCharge, int maxCharge, MassTolerance massTolerance)
        {
            Dictionary<int, List<EnvelopeDefinition>> envelopeDictionary = new Dictionary<int, List<EnvelopeDefinition>>();

            for (int charge = minCharge; charge <= maxCharge; charge++)
            {
                for (int peakIndex = 0; peakIndex < peaks.Count; peakIndex++)
                {
                    double massErrorInDeltaMZ = massTolerance.GetDeltaMZ(peaks[peakIndex].MZ);

                    IsotopicProfile bestTheoretical = GetBestTheoreticalIsotopicProfile(peaks[peakIndex].MZ, charge);

                    int offsetIndex = bestTheoretical.HighestPeakIndex;

                    double prevInt = offsetIndex > 0 ? bestTheoretical[offsetIndex - 1].Intensity : 0;
                    double currentInt = bestTheoretical[offsetIndex].Intensity;
                    double nextInt = offsetIndex < bestTheoretical.Count - 1 ? bestTheoretical[offsetIndex + 1].Intensity : 0;

                    double totalIntOfInterest = prevInt + currentInt + nextInt;

                    // Find the matching peaks in the isotopic profile.
                    // A mapping of indices is stored in the "matchingPeakIndexesForTheoProfile" array.  The indices in the array correspond to the indices in the theoretical
                    // profile and the value contained in that index is the matching index in the experimental data set, or -1 if no match was found.
                    int[] matchingPeakIndexesForProfile = GetMatchingPeakIndexesForProfile(bestTheoretical, peaks, peakIndex, massErrorInDeltaMZ);

                    // A matched index of 0 is treated the same as no match (-1), so a neighbour
                    // that matches experimental peak 0 adds no intensity to the ratio.
                    int prevIdx = offsetIndex > 0 ? matchingPeakIndexesForProfile[offsetIndex - 1] : 0;
                    double prevExpInt = prevIdx > 0 ? peaks[prevIdx].Intensity : 0;

                    int targetedIdx = peakIndex;

                    double monoExpInt = targetedIdx >= 0 ? peaks[targetedIdx].Intensity : 0;

                    int nextIdx = offsetIndex < matchingPeakIndexesForProfile.Length - 1
                        ? matchingPeakIndexesForProfile[offsetIndex + 1]
                        : 0;
                    double nextExpInt = nextIdx > 0 && nextIdx < peaks.Count ? peaks[nextIdx].Intensity : 0;

                    // This scales the theoretical profile so that its three peaks around the
                    // maximum carry the same total intensity as the base peak and its matched
                    // neighbours. With experimental 50+100+40 against theoretical 60+100+70 the
                    // ratio is 190/230 ≈ 0.83. If theoretical prev, current and next intensities
                    // sum to zero, the division is not guarded.
                    double intensityRatio = (prevExpInt + monoExpInt + nextExpInt) / totalIntOfInterest;

                    IsotopicProfile theoreticalProfile =
                        new IsotopicProfile(bestTheoretical.MonoIsotopicMZ, bestTheoretical.Charge);

                    for (int i = 0; i < bestTheoretical.Count; i++)
                    {
                        theoreticalProfile[i] = new MSPeak(bestTheoretical[i].MZ,
                            bestTheoretical[i].Intensity * intensityRatio, 0, 0, 0);
                    }

                    // Convert the iso-profile object into a list of peaks
                    List<MSPeak> theoreticalProfilePeaks = new List<MSPeak>();
                    double currentIntensity = 0;
                    double totalIntensity = theoreticalProfile.SumOfIsotopicPeakIntensities;

                    // select the first peaks from the theoretical profile until they make 'theoreticalSumIntensityThreshold' or higher 
                    // portion of the total intensity
                    foreach (var peak in theoreticalProfile.Peaks.OrderByDescending(peak => peak.Intensity))
                    {
                        theoreticalProfilePeaks.Add(peak);

                        currentIntensity += peak.Intensity;
                        // Peaks are taken from the most intense downward until the running sum
                        // strictly exceeds the threshold share of the total. The peak that crosses
                        // the line is kept, so at least one peak is always selected.
                        if (currentIntensity > TheoreticalPercentIntensityThreshold * totalIntensity)
                        {
                            break;
                        }
                    }

                    // order those peaks by mz
                    theoreticalProfilePeaks.Sort((x, y) => x.MZ.CompareTo(y.MZ));

                    int[] profileMatchMapping =
                        new int[theoreticalProfilePeaks.Count];
                    // Mark all peaks as not matched
                    for (int i = 0; i < theoreticalProfilePeaks.Count; i++)
                    {
                        profileMatchMapping[i] = -1;
                    }

                    int mappedIndex = 0;
                    // Moving onto the matchedindexes of the peaks that made the threshold
                    // For each of those peaks put their matching peak's index from the theoreticalprofile [matchingpeakindices] into the experimental array
                    // mapping[]
                    for (int i = 0; i < theoreticalProfile.Count && mappedIndex < theoreticalProfilePeaks.Count; i++)
                    {
                        if (theoreticalProfile[i].MZ < theoreticalProfilePeaks[mappedIndex].MZ)
                        {
                            continue;
                        }

                        if (theoreticalProfile[i].MZ > theoreticalProfilePeaks[mappedIndex].MZ)
                        {
                            mappedIndex++;
                            continue;
                        }

                        if (Math.Abs(theoreticalProfile[i].MZ - theoreticalProfilePeaks[mappedIndex].MZ) < 1e-008)
                        {
                            profileMatchMapping[mappedIndex] = matchingPeakIndexesForProfile[i];
                            mappedIndex++;
                        }
                    }

                    int numberOfMappedPeakIndicies =
                        profileMatchMapping.Count(item => item >= 0);

                    //Skip this position (startPeakIndex) if more than one of the selected peaks is missing
                    if (profileMatchMapping.Length - numberOfMappedPeakIndicies > 1)
                    {
                        continue;
                    }

                    List<MSPeak> candidatePeaks = new List<MSPeak>();
                    double candidateMinStartingMZ = double.MaxValue;
                    double candidateMaxEndingMZ = double.MinValue;

                    int maxConsecutiveCount = 0;
                    int lastFilledIndex = 0;
                    int currentConsecutiveCount = 0;
                    for (int i = 0; i < profileMatchMapping.Length; i++)
                    {
                        if (profileMatchMapping[i] >= 0)
                        {
                            MSPeak candidate =
                                peaks[profileMatchMapping[i]];

                            if (candidate.MZ < candidateMinStartingMZ)
                            {
                                candidateMinStartingMZ = candidate.MZ;
                            }
                            if (candidate.MZ > candidateMaxEndingMZ)
                            {
                                candidateMaxEndingMZ = candidate.MZ;
                            }
                            candidatePeaks.Add(candidate);

                            //if either this is the only element in the array, or there was more than one index skip since the last filled index...
                            if (i - lastFilledIndex > 1)
                            {
                                currentConsecutiveCount = 1;
                            }
                            else
                            {
                                currentConsecutiveCount++;
                            }

                            if (currentConsecutiveCount > maxConsecutiveCount)
                            {
                                maxConsecutiveCount = currentConsecutiveCount;
                            }
                            lastFilledIndex = i;
                        }
                        else
                        {
                            // Unmatched positions are filled with zero-intensity peaks at the
                            // theoretical m/z. This keeps candidatePeaks aligned index for index
                            // with theoreticalProfilePeaks for the similarity score.
                            candidatePeaks.Add(
                                new MSPeak(theoreticalProfilePeaks[i].MZ, 0, 0,0,0));
                        }
                    }

                    int minimumConsecutiveClusterSize = Math.Min(theoreticalProfilePeaks.Count, 3);

                    // The longest run of consecutive matches must reach max(n - 3, min(n, 3)). For
                    // n = 7 that is 4, and for n = 2 it is 2.
                    if (maxConsecutiveCount < Math.Max(theoreticalProfilePeaks.Count - 3, minimumConsecutiveClusterSize))
                    {
                        continue;
                    }

                    // Don't allow ranges where no peaks aligned
                    if (Math.Abs(candidateMinStartingMZ - double.MaxValue) < 1e-008 ||
                        Math.Abs(candidateMaxEndingMZ - double.MinValue) < 1e-008)
                    {
                        continue;
                    }


                    List<EnvelopeDefinition> envelopeList;

                    if (!envelopeDictionary.TryGetValue(peakIndex, out envelopeList))
                    {
                        envelopeList = new List<EnvelopeDefinition>();
                        envelopeDictionary.Add(peakIndex, envelopeList);
                    }

                    envelopeList.Add(new EnvelopeDefinition(peakIndex, charge, bestTheoretical.MonoIsotopicMZ,
                        candidateMinStartingMZ, candidateMaxEndingMZ, peaks[peakIndex], theoreticalProfilePeaks,
                        candidatePeaks, intensityRatio, profileMatchMapping, CalculateSimilarity(candidatePeaks, theoreticalProfilePeaks, massErrorInDeltaMZ)));
                }
            }

            IDictionary<int, List<EnvelopeDefinition>> envelopesForChargeAndIndex =
                FilterOnBasePeaksAndOrganizeByCharge(envelopeDictionary, maxCharge);
            return FilterOnCharge(envelopesForChargeAndIndex);
        }

        private IsotopicProfile GetBestTheoreticalIsotopicProfile(double mz, int charge)
        {
            // This is using a poisson distribution that does not use the formula. 
            return GetBestTheoreticalIsotopicProfileFromPoisson(mz, charge);
        }

        private IsotopicProfile GetBestTheoreticalIsotopicProfileFromPoisson(double mz, int charge)
        {
            int highestIsoNum =
                IsotopicProfile.ApproximateIndexOfHighestIsotope(mz, charge, false);


            // The prediction starts from an estimated monoisotopic m/z, placed highestIsoNum
            // isotope spacings below the observed peak.
            double newMZ = mz - highestIsoNum
                                   * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes / charge;

            PoissonIsotopicDistributionPredictor predictor = new PoissonIsotopicDistributionPredictor();
            var distribution = predictor.GetIsotopicDistribution(newMZ, charge, 1e-5, 2);

            // The predicted distribution is shifted so that its peak at intensity 100 sits on the
            // observed m/z. If no peak reads exactly 100, the shift is 0.
            double mzShift = distribution.Where(peak => Math.Abs(peak.Intensity - 100) < 1e-008)
                .Select(peak => peak.MZ - mz).FirstOrDefault();

            var shiftedPeaks = distribution.Select(peak => new MSPeak(peak.MZ - mzShift, peak.Intensity, 0, 0, 0)).ToList();

            IsotopicProfile iso = new IsotopicProfile(shiftedPeaks.First().MZ, charge);
            for (int i = 0; i < shiftedPeaks.Count; i++)
            {
                iso[i] = shiftedPeaks[i];
            }

            return iso;
        }

        private int[] GetMatchingPeakIndexesForProfile(IsotopicProfile profile, IList<MSPeak> peaks, int basePeakIndex,
            double massTolerance)
        {
            int[] ret = new int[profile.Count];

            //initialize all values to -1 (marking no peaks found)
            for (int i = 0; i < ret.Length; i++)
            {
                ret[i] = -1;
            }

            int basePeakProfileIndex = profile.HighestPeakIndex;

            int minProfileIndex = profile.FirstPeakIndex;
            int maxProfileIndex = profile.LastPeakIndex;

            int startIndex = basePeakIndex;
            int profileOffset = basePeakProfileIndex;
            // This pass walks left from the base peak and from the profile's highest isotope
            // together. Whichever side lies further right within the tolerance is stepped down, so
            // both stay sorted by m/z. The loop ends once the peaks pass below the profile's first
            // position.
            while (startIndex >= 0 && profileOffset >= minProfileIndex && peaks[startIndex].MZ >= profile[minProfileIndex].MZ)
            {
                MSPeak peak = peaks[startIndex];

                if (peak.MZ > (profile[profileOffset].MZ + massTolerance))
                {
                    startIndex--;
                    continue;
                }

                if (peak.MZ < (profile[profileOffset].MZ - massTolerance))
                {
                    profileOffset--;
                    continue;
                }

                // Several peaks can fall within tolerance of one theoretical position. Among
                // those, the one already stored is replaced by any later peak of higher intensity.
                if (ret[profileOffset] < 0 || peaks[ret[profileOffset]].Intensity < peaks[startIndex].Intensity)
                {
                    ret[profileOffset] = startIndex;
                }

                startIndex--;

            }

            startIndex = basePeakIndex;
            profileOffset = basePeakProfileIndex;
            // This pass mirrors the one above, walking right until either list is exhausted or the
            // peaks pass above the profile's last position.
            while (startIndex < peaks.Count && profileOffset <= maxProfileIndex && peaks[startIndex].MZ <= profile[maxProfileIndex].MZ )
            {
                MSPeak peak = peaks[startIndex];

                if (peak.MZ > (profile[profileOffset].MZ + massTolerance))
                {
                    profileOffset++;
                    continue;
                }

                if (peak.MZ < (profile[profileOffset].MZ - massTolerance))
                {
                    startIndex++;
                    continue;
                }

                if (ret[profileOffset] < 0 || peaks[ret[profileOffset]].Intensity < peaks[startIndex].Intensity)
                {
                    ret[profileOffset] = startIndex;
                }

                startIndex++;

            }

            return ret;
        }

        private double CalculateSimilarity(IList<MSPeak> envelope, IList<MSPeak> theoreticalEnvelope, double massTolerance)
        {
            double ret = 0;
            for (int i = 0; i < theoreticalEnvelope.Count; i++)
            {
                // This indexes envelope by the theoretical count, so it expects candidatePeaks to
                // be at least as long as theoreticalEnvelope. Both are built with the same length.
                MSPeak peak = envelope[i];
                MSPeak theoreticalPeak = theoreticalEnvelope[i];
                // Each peak's contribution is weighted by the square root of its theoretical
                // intensity, so intense isotopes dominate the score.
                ret += Math.Sqrt(theoreticalPeak.Intensity) * CalculateMZPeakSimilarity(peak, theoreticalPeak, massTolerance) *
                       CalculateIntensityPeakSimilarity(peak, theoreticalPeak);
            }
            return ret;
        }

        private double CalculateMZPeakSimilarity(MSPeak peak, MSPeak theoreticalPeak, double massTolerance)
        {
            double delta = Math.Abs(peak.MZ - theoreticalPeak.MZ);
            // A delta equal to or beyond the tolerance, or NaN, scores 0. Otherwise the score
            // falls linearly from 1 at zero error.
            if (!(delta < massTolerance))
            {
                return 0;
            }
            return 1 - delta / massTolerance;
        }

        private double CalculateIntensityPeakSimilarity(MSPeak peak, MSPeak theoreticalPeak)
        {
            // When the experimental intensity is zero, delta is infinite or NaN. Both conditions
            // below then fail and the function returns 0, so unmatched placeholder peaks add
            // nothing.
            double delta = (theoreticalPeak.Intensity - peak.Intensity) / peak.Intensity;
            // When the experiment is below theory, the score is 1 - delta and reaches 0 once
            // theory is double the experiment. When the experiment meets or exceeds theory, delta
            // lies between -1 and 0, so the result is the square root of theory over experiment
            // and stays at most 1.
            if (peak.Intensity < theoreticalPeak.Intensity && delta <= 1)
            {
                return 1 - delta;
            }
            if (peak.Intensity >= theoreticalPeak.Intensity && delta <= 1)
            {
                return Math.Sqrt(1 + delta);
            }
            return 0;
        }

        private IDictionary<int, List<EnvelopeDefinition>> FilterOnBasePeaksAndOrganizeByCharge(
            IDictionary<int, List<EnvelopeDefinition>> basePeakIndexDict, int maxCharge)
        {
            Dictionary<int, List<EnvelopeDefinition>> chargeDict =
                new Dictionary<int, List<EnvelopeDefinition>>();

            foreach (int index in basePeakIndexDict.Keys)
            {
                IOrderedEnumerable<EnvelopeDefinition> ordered =
                    basePeakIndexDict[index].OrderByDescending(envelope => envelope.Charge);

                Dictionary<int, List<EnvelopeDefinition>> alreadyFilteredEnvelopes =
                    new Dictionary<int, List<EnvelopeDefinition>>();

                // Charges are handled from highest to lowest, so any multiples of this charge are
                // already recorded before it is checked.
                foreach (var envelope in ordered)
                {
                    // Obtain the number of harmonic frequencies of this charge state below the max charge state
                    int maxMultiples = maxCharge / envelope.Charge;

                    // Skip the first charge state because they are the same and we don't need to compare it to itself
                    bool redundancyCheck = true;
                    // With multiplier running from 2 up to and including maxCharge / charge,
                    // the highest multiple is checked too. For maxCharge 12 and charge 2,
                    // charges 4, 6, 8, 10 and 12 are compared.
                    for (int multiplier = 2; multiplier <= maxMultiples; multiplier++)
                    {
                        // Harmonic frequencies of a charge state differ by multiplications of the charge state number.
                        int highestCharge = envelope.Charge * multiplier;
                        // If the harmonic frequency of the charge state doesn't exist, we can assume the score is 0 (no match) and skip the comparison
                        if (!alreadyFilteredEnvelopes.ContainsKey(highestCharge))
                        {
                            continue;
                        }

                        // If we find one lower score for the same Isotopic Profile envelope ON A HIGHER CHARGE STATE than the one we're comparing, then 
                        // this peak index should NOT be accepted as having a MS peak.
                        if (alreadyFilteredEnvelopes[highestCharge].Any(item => item.Score > envelope.Score))
                        {
                            redundancyCheck = false;
                        }
                    }

                    // Add the filtered envelope to the Dictionary
                    List<EnvelopeDefinition> filteredDefinitions;
                    if (!alreadyFilteredEnvelopes.TryGetValue(envelope.Charge, out filteredDefinitions))
                    {
                        filteredDefinitions = new List<EnvelopeDefinition>();
                        alreadyFilteredEnvelopes.Add(envelope.Charge, filteredDefinitions);
                    }
                    // Every envelope is recorded for the checks at lower charges, including one
                    // that failed its own check.
                    filteredDefinitions.Add(envelope);

                    // If it survives the redundancy check, add the base peak index to the real Dictionary
                    if (redundancyCheck)
                    {
                        List<EnvelopeDefinition> definitions;
                        if (!chargeDict.TryGetValue(envelope.Charge, out definitions))
                        {
                            definitions = new List<EnvelopeDefinition>();
                            chargeDict.Add(envelope.Charge, definitions);
                        }
                        definitions.Add(envelope);
                    }
                }
            }
            return chargeDict;
        }

        #region chargeDict   
        private IEnumerable<EnvelopeDefinition> FilterOnCharge(IDictionary<int, List<EnvelopeDefinition>> chargeDict)
        {
            foreach (int charge in chargeDict.Keys)
            {
                var definitions = chargeDict[charge];

                HashSet<EnvelopeDefinition> nonRedundantSet = new HashSet<EnvelopeDefinition>();

                foreach (var envelope in definitions)
                {
                    // Within one charge, an envelope whose base peak is matched by a
                    // higher-scoring envelope at that charge is discarded.
                    var nonRedundant = definitions.Where(e2 => e2.Score < envelope.Score && envelope.CandidateEnvelopeMatchMap.Contains(e2.BasePeakIndex));
                    nonRedundant.ToList().ForEach(e => nonRedundantSet.Add(e));
                }

                foreach (EnvelopeDefinition envelope in definitions.Except(nonRedundantSet))
                {
                    yield return envelope;
                }
            }
        }

        private IEnumerable<EnvelopeDefinition> FilterUsingMassWindow(IEnumerable<EnvelopeDefinition> envelopes)
        {
            if (envelopes == null)
            {
                yield break;
            }

            // Create a dictionary of envelopes for each range from 0 to inifinity in increments of the filter mass window (defaulted to 1).
            Dictionary<double, List<EnvelopeDefinition>> windows =
                new Dictionary<double, List<EnvelopeDefinition>>();

            var envelopeEnumerator = envelopes.OrderBy(envelope => envelope.BasePeak.MZ).GetEnumerator();
            double currentMaxMz = 0;
            while (envelopeEnumerator.MoveNext())
            {
                EnvelopeDefinition current = envelopeEnumerator.Current;
                // The input is sorted by base peak m/z, and currentMaxMz only moves up, so this
                // skip appears unreachable.
                if (current.BasePeak.MZ < currentMaxMz - FilterMassWindowDaltons)
                {
                    continue;
                }

                // The window key is raised in FilterMassWindowDaltons steps until it is no more
                // than one window below the base peak m/z. With a window of 1, a base peak at m/z
                // 503.4 is filed under key 503.
                while (current.BasePeak.MZ > currentMaxMz + FilterMassWindowDaltons)
                {
                    currentMaxMz += FilterMassWindowDaltons;
                }

                List<EnvelopeDefinition> specifiedWindow;
                if (!windows.TryGetValue(currentMaxMz, out specifiedWindow))
                {
                    specifiedWindow = new List<EnvelopeDefinition>();
                    windows.Add(currentMaxMz, specifiedWindow);
                }
                specifiedWindow.Add(current);
            }

            foreach (double windowKey in windows.Keys)
            {
                List<EnvelopeDefinition> definitions = windows[windowKey];
                // Only the highest-scoring envelopes in each window are kept, up to
                // NumberOfEnvelopesPerMassWindow.
                foreach (EnvelopeDefinition envelope in definitions.OrderByDescending(envelope => envelope.Score)
                    .Take(NumberOfEnvelopesPerMassWindow))
                {
                    yield return envelope;
                }
            }
        }
        #endregion chargeDict

        private IEnumerable<Range> GetAtomIntervals(IEnumerable<EnvelopeDefinition> envelopes)
        {
            IList<EnvelopeDefinition> envelopeDefinitions = envelopes as IList<EnvelopeDefinition> ?? envelopes.ToList();
            if (!envelopeDefinitions.Any())
            {
                yield break;
            }

            // The first interval ends at the lowest start of any envelope, and the last interval
            // begins at the highest stop, whatever order the envelopes arrive in.
            yield return new Range(0, envelopeDefinitions.Min(envelope => envelope.StartMZ));

            List<double> allInitialBreaks = new List<double>();
            foreach (EnvelopeDefinition envelope in envelopeDefinitions)
            {
                allInitialBreaks.Add(envelope.StartMZ);
                allInitialBreaks.Add(envelope.StopMZ);
            }

            // Although the variable name says distinct, duplicates are kept here. Equal breaks
            // produce zero-width intervals, and equal Range values are merged by Distinct in the
            // mapping step.
            List<double> sortedDistinctBreaks = allInitialBreaks.OrderBy(val => val).ToList();
            for (int i = 0; i < sortedDistinctBreaks.Count - 1; i++)
            {
                // close the interval range at the beginning, exlusive on the end
                yield return new Range(sortedDistinctBreaks[i], sortedDistinctBreaks[i + 1]);
            }
            yield return new Range(envelopeDefinitions.Max(envelope => envelope.StopMZ), double.PositiveInfinity);
        }

        private IDictionary<Range, IList<EnvelopeDefinition>> GetAllContainingEnvelopesForEachInterval(
            IEnumerable<EnvelopeDefinition> envelopes, IEnumerable<Range> atomicIntervals)
        {
            IList<Range> orderedAtomicIntervals = atomicIntervals as IList<Range> ?? atomicIntervals.ToList();
            var intervalToEnvelopeMapping = orderedAtomicIntervals.Distinct()
                .ToDictionary(inverval => inverval, inverval => (IList<EnvelopeDefinition>)new List<EnvelopeDefinition>());
            var intervals = orderedAtomicIntervals.Distinct().OrderBy(val => val.Minimum).ToList();

            foreach (EnvelopeDefinition envelope in envelopes)
            {
                // Binary search on interval minimum finds the intervals lying between the
                // envelope's start and stop. Those that extend past the stop are then excluded.
                IEnumerable<Range> allContainedIntervals =
                    intervals.GetRange(new Range(envelope.StartMZ, double.NaN), new Range(envelope.StopMZ, double.NaN),
                        _rangeComparator)
                        .Where(interval => interval.Maximum <= envelope.StopMZ);
                foreach (Range interval in allContainedIntervals)
                {
                    intervalToEnvelopeMapping[interval].Add(envelope);
                }
            }
            return intervalToEnvelopeMapping;
        }

        /// <summary>
        /// Class for the graph implementation. Each vertex of the directed weighted graph is an envelope or a set of non-conflicting envelopes. 
        /// </summary>
        private class WeightedVertex
        {
            public WeightedVertex(EnvelopeSet set)
            {
                Set = set;
            }

            public EnvelopeSet Set { get; }
            public double Weight { get; set; }
        }
        /// <summary>
        /// Set implementation for ordering envelope definitions.
        /// </summary>
        private class EnvelopeSet : IEnumerable<EnvelopeDefinition>
        {
            public EnvelopeSet(IEnumerable<EnvelopeDefinition> set, Range interval)
            {
                IList<EnvelopeDefinition> list = set as IList<EnvelopeDefinition> ?? set.ToList();
                Set = new ReadOnlyCollection<EnvelopeDefinition>(list);
                double sum = Set.Any() ? Set.Sum(envelope => envelope.Score) : 0.0;
                // A set scores only in the interval where at least one of its envelopes starts,
                // within 1e-8. Each envelope's score is therefore counted once along a path and
                // not once per interval it spans. A set in which no envelope starts here scores 0.
                Score = Set.Any(envelope => Math.Abs(envelope.StartMZ - interval.Minimum) < 1e-008) ? sum : 0.0;
            }
            public double Score { get; }
            public int Count => Set.Count;
            private IReadOnlyCollection<EnvelopeDefinition> Set { get; }
            public IEnumerator<EnvelopeDefinition> GetEnumerator()
            {
                return Set.GetEnumerator();
            }

            public override bool Equals(object obj)
            {
                var other = obj as EnvelopeSet;
                // Equality compares the count and the XOR of the element hash codes. Two different
                // sets of the same size whose hashes XOR to the same value are treated as equal.
                return other != null && Count == other.Count && GetHashCode().Equals(other.GetHashCode());
            }

            public override int GetHashCode()
            {
                // XOR is independent of order, so the same envelopes listed in any order hash the
                // same. A single envelope's hash equals the set's hash.
                return Set.Count == 0 ? 0 : Set.Aggregate(0, (current, envelope) => current ^ envelope.GetHashCode());
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        /// <summary>
        /// Class for defintion of envelope (aggregate of isotopic distributions over all the spectrum).
        /// </summary>
        private class EnvelopeDefinition
        {
            public EnvelopeDefinition(int basePeakIndex, int charge, double theoreticalMonoIsotopicMZ, double startMZ,
                double stopMZ, MSPeak basePeak, IList<MSPeak> theoreticalCandidateEnvelope,
                IList<MSPeak> candidateEnvelope, double intensityRatio, int[] candidateEnvelopeMap, double score)
            {
                BasePeakIndex = basePeakIndex;
                Charge = charge;
                TheoreticalMonoIsotopicMZ = theoreticalMonoIsotopicMZ;
                StartMZ = startMZ;
                StopMZ = stopMZ;
                BasePeak = basePeak;
                TheoreticalCandidateEnvelope = theoreticalCandidateEnvelope;
                IntensityRatio = intensityRatio;
                CandidateEnvelope = candidateEnvelope;
                CandidateEnvelopeMatchMap = candidateEnvelopeMap;
                Score = score;
            }

            public int BasePeakIndex { get; }
            public int Charge { get; }
            public double TheoreticalMonoIsotopicMZ { get; }
            public double StartMZ { get; }
            public double StopMZ { get; }
            public MSPeak BasePeak { get; }
            public IList<MSPeak> TheoreticalCandidateEnvelope { get; }
            public IList<MSPeak> CandidateEnvelope { get; }
            public int[] CandidateEnvelopeMatchMap { get; }
            public double Score { get; }
            public double IntensityRatio { get; }

            public override bool Equals(object obj)
            {
                var other = obj as EnvelopeDefinition;

                if (other == null)
                    return false;

                return BasePeakIndex.Equals(other.BasePeakIndex) && Charge.Equals(other.Charge);
            }

            public override int GetHashCode()
            {
                // The hash is 493 plus BasePeakIndex, then times 29 plus Charge. For index 2 and
                // charge 3: (493+2)*29+3 = 14358. It matches Equals, which compares only those two
                // fields.
                int hash = 17 * 29;
                hash += BasePeakIndex.GetHashCode();
                hash = hash * 29 + Charge.GetHashCode();
                return hash;
            }
        }
        #endregion private implementation
    }
}
