using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;

using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;

using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using HXApp.Core.Domain;
using HXApp.Core.Processing;
using Proteomics.Core.Domain;
using Result = HXApp.Core.Domain.Result;
using Experiment = HXApp.Core.Domain.Experiment;
using Proteomics.Processing;
using Proteomics.Processing.Steps;
using XmlSerializable = SelvaTor.Core.Serialization.XmlSerializable;
using ObriRia.Core.Utility;
using Accord.Math;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Extensions;
using Microsoft.Practices.ServiceLocation;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        #region DIA
        private void SampleFragmentDeuterationPermutationsDifferential(Result result, TwoStateDeuterationComparisonResult twoStateResult)
        {
            // initialize
            twoStateResult.RescuedPermutations = new Dictionary<string, TTestResult>();

            // Get Fragment RunResults in both P1 and P2
            if (!result.FragmentRunResultMap.TryGetValue(twoStateResult.Peptide.Id, out var fragmentRunResults))
            {
                // No fragment results for this peptide means no permutations can be formed.
                twoStateResult.RescuedPermutationsDifferenceMean = double.NaN;
                twoStateResult.RescuedPermutationsDifferenceStandardDeviation = double.NaN;
                return;
            }

            // Combine Fragment RunResults by Precursor
            ILookup<string, RunResult> precursorMap = fragmentRunResults.Where(rr => rr.Run.Labeling.Name == twoStateResult.Labeling.Name && (rr.Run.ProteinState.Name == twoStateResult.ProteinState1.Name || rr.Run.ProteinState.Name == twoStateResult.ProteinState2.Name)).ToLookup(rr => rr.ParentRunResultID);

            // INITIALIZE: Fragments that are valid but not used in calculation are re-enabled for the peptide in both protein states.
            foreach (IGrouping<string, RunResult> precursor in precursorMap)
            {
                // Re-enable fragments that are valid but set aside, so every permutation run
                // starts from the full valid set.
                foreach (RunResult f in precursor)
                {
                    // Don't change the flag of a fragment that tries to be rescued in another precursorMap, but failed since if it is truly differentiational it will fail over and over.
                    if (!f.IsUsedInCalculation && f.IsValidButNotUsedInCalculation)
                    {
                        f.IsUsedInCalculation = true;
                        f.RejectionReason = null;
                    }
                }
            }

            // Generate the peptide measurments.
            List<DeuterationResult> deuterationResults = result.DeuterationResultsMap[twoStateResult.Peptide.Id].Where(item => item.Labeling.Name == twoStateResult.Labeling.Name).ToList();
            IEnumerable<DeuterationResult> deuterationResults_P1 = deuterationResults.Where(item => item.ProteinState.Name == twoStateResult.ProteinState1.Name);
            IEnumerable<DeuterationResult> deuterationResults_P2 = deuterationResults.Where(item => item.ProteinState.Name == twoStateResult.ProteinState2.Name);

            Dictionary<string, List<RunResult>> p1FragmentMap = new Dictionary<string, List<RunResult>>();
            Dictionary<string, List<RunResult>> p2FragmentMap = new Dictionary<string, List<RunResult>>();
            foreach (DeuterationResult deuterationResult in deuterationResults_P1.Concat(deuterationResults_P2))
            {
                foreach (RunResult runResult in deuterationResult.ReplicateResults)
                {
                    // Only fragments currently used in calculation take part in the sampling.
                    foreach (RunResult fragment in precursorMap[runResult.ID].Where(f => f.IsUsedInCalculation))
                    {

                        Dictionary<string, List<RunResult>> p;
                        if (fragment.Run.ProteinState.Name == twoStateResult.ProteinState1.Name)
                        {
                            p = p1FragmentMap;
                        }
                        else if (fragment.Run.ProteinState.Name == twoStateResult.ProteinState2.Name)
                        {
                            p = p2FragmentMap;
                        }
                        else
                        {
                            continue;
                        }
                        string key = fragment.FragmentIon.GetIdentifierLabel();
                        if (!p.TryGetValue(key, out var frags))
                        {
                            frags = new List<RunResult>();
                            p.Add(key, frags);
                        }
                        frags.Add(fragment);
                    }
                }
            }
            // Without used fragments in both states there is nothing to compare, so the result is
            // NaN.
            if (p1FragmentMap.Count == 0 || p2FragmentMap.Count == 0)
            {
                twoStateResult.RescuedPermutationsDifferenceMean = double.NaN;
                twoStateResult.RescuedPermutationsDifferenceStandardDeviation = double.NaN;
                return;
            }

            // Only fragment labels seen in both protein states can be compared, so sampling is
            // limited to their intersection.
            string[] commonFragments = p1FragmentMap.Keys.Intersect(p2FragmentMap.Keys).ToArray();
            foreach (string[] items in Sample(commonFragments, DIASettings.MaxFragmentPermutationsSamples))
            {
                // Group the sampled fragments by their precursor replicate so each replicate gets
                // its own weighted regression.
                var pm1 = new Dictionary<RunResult, List<RunResult>>();
                var pm2 = new Dictionary<RunResult, List<RunResult>>();
                foreach (string r in items)
                {
                    foreach (RunResult fragment in p1FragmentMap[r])
                    {
                        if (!pm1.TryGetValue((RunResult)fragment.Precursor, out var fragments))
                        {
                            fragments = new List<RunResult>();
                            pm1.Add((RunResult)fragment.Precursor, fragments);
                        }
                        fragments.Add(fragment);
                    }
                    foreach (RunResult fragment in p2FragmentMap[r])
                    {
                        if (!pm2.TryGetValue((RunResult)fragment.Precursor, out var fragments))
                        {
                            fragments = new List<RunResult>();
                            pm2.Add((RunResult)fragment.Precursor, fragments);
                        }
                        fragments.Add(fragment);
                    }
                }
                {
                    // Generate the data.
                    var pd1 = new List<double>();
                    {
                        var pd2 = new List<double>();
                        foreach (var r in pm1.Concat(pm2))
                        {
                            RunResult precursor = r.Key;
                            List<RunResult> fragments = r.Value;
                            IDictionary<RunResult, double> weights = CalculateFragmentWeights(r.Value);
                            var measurements = GetWeightedDeuterationMeasurements(precursor, fragments, weights, rr => rr.CorrectedPercentFittedDeuteration);
                            var (intercept, slope, _) = SimpleLinearRegression(measurements, DIASettings.UseInterceptInRescuedRegression);
                            if (precursor.Run.ProteinState.Name == twoStateResult.ProteinState1.Name)
                            {
                                // Each precursor replicate adds one value: the regression line
                                // evaluated at 1. For example, intercept 0.1 and slope 0.6 give
                                // 0.7.
                                pd1.Add(intercept + slope);
                            }
                            else if (precursor.Run.ProteinState.Name == twoStateResult.ProteinState2.Name)
                            {
                                pd2.Add(intercept + slope);
                            }
                        }
                        // The t-test needs at least two replicate values in each protein state.
                        // Permutations that leave either state short are not recorded.
                        if (pd1.Count >= 2 && pd2.Count >= 2)
                        {
                            TTestResult test = TTestCalculator.Calculate(pd1.ToArray(), pd2.ToArray());
                            if (test != null)
                            {
                                twoStateResult.RescuedPermutations.Add(string.Join("|", items), test);
                            }
                        }
                    }
                }

            }

            // A standard deviation over fewer than two permutations is meaningless, so the result
            // stays NaN.
            if (twoStateResult.RescuedPermutations.Count < 2)
            {
                twoStateResult.RescuedPermutationsDifferenceMean = double.NaN;
                twoStateResult.RescuedPermutationsDifferenceStandardDeviation = double.NaN;
                return;
            }
            twoStateResult.RescuedPermutationsDifferenceMean = twoStateResult.RescuedPermutations.Values.Average(t => t.Difference);
            twoStateResult.RescuedPermutationsDifferenceStandardDeviation = twoStateResult.RescuedPermutations.Values.StdDev(t => t.Difference);
            // Drop permutations whose difference lies more than two standard deviations from the
            // mean, then recompute mean and spread from the survivors only. This needs at least
            // two permutations, which is why fewer than two exits early.
            twoStateResult.RescuedPermutations = twoStateResult.RescuedPermutations
                .Where(kvp => Math.Abs(kvp.Value.Difference - twoStateResult.RescuedPermutationsDifferenceMean) <= 2 * twoStateResult.RescuedPermutationsDifferenceStandardDeviation)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            twoStateResult.RescuedPermutationsDifferenceMean = twoStateResult.RescuedPermutations.Values.Average(t => t.Difference);
            twoStateResult.RescuedPermutationsDifferenceStandardDeviation = twoStateResult.RescuedPermutations.Values.StdDev(t => t.Difference);
            // A surrogate fragment set is chosen only when the permutations agree closely enough.
            // Otherwise every used fragment of both states is rejected in the else branch.
            if (twoStateResult.RescuedPermutationsDifferenceStandardDeviation <= DIASettings.CertaintyErrorThreshold)
            {
                // Among permutations within one standard deviation of the trimmed mean, take the
                // one with the lowest mean standard deviation. If none qualify, FirstOrDefault
                // yields a default pair whose key and value are both null.
                var surrogateSelection = twoStateResult.RescuedPermutations
                    .Where(kvp => Math.Abs(kvp.Value.Difference - twoStateResult.RescuedPermutationsDifferenceMean) <= twoStateResult.RescuedPermutationsDifferenceStandardDeviation)
                    .OrderBy(kvp => kvp.Value.MeanStandardDeviation)
                    .FirstOrDefault();
                string summandPermutation = surrogateSelection.Key;
                TTestResult ttestResult = surrogateSelection.Value;
                if (summandPermutation != null || ttestResult != null)
                {
                    // The key was built by joining fragment identifier labels with "|", so
                    // splitting recovers the chosen labels. This holds only if no label itself
                    // contains "|".
                    var chosenFragments = surrogateSelection.Key.Split('|').ToHashSet();

                    foreach (DeuterationResult deuterationResult in deuterationResults_P1.Concat(deuterationResults_P2))
                    {
                        foreach (RunResult runResult in deuterationResult.ReplicateResults)
                        {
                            // The list is taken before flags change, so it still holds fragments
                            // rejected in this loop when it is passed to the surrogate
                            // calculation.
                            List<RunResult> fragments = precursorMap[runResult.ID].Where(f => f.IsUsedInCalculation).ToList();
                            foreach (RunResult f in fragments)
                            {
                                string id = f.FragmentIon.GetIdentifierLabel();
                                if (!chosenFragments.Contains(id))
                                {
                                    f.IsUsedInCalculation = false;
                                    f.RejectionReason = "Not chosen for the final surrogate set.";
                                }
                            }
                            ApplySurrogateDeuteriumCalculation(runResult, fragments);
                        }
                    }
                    // Recompute the two-state test now that the replicate deuteration values come
                    // from the chosen fragments.
                    TTestCalculator.Calculate(result, twoStateResult);
                }
            }
            else
            {
                foreach (DeuterationResult deuterationResult in deuterationResults_P1.Concat(deuterationResults_P2))
                {
                    foreach (RunResult runResult in deuterationResult.ReplicateResults)
                    {
                        List<RunResult> fragments = precursorMap[runResult.ID].Where(f => f.IsUsedInCalculation).ToList();
                        foreach (RunResult f in fragments)
                        {
                            f.IsUsedInCalculation = false;
                            f.RejectionReason = "No final model due to uncertainty.";
                        }
                        ApplySurrogateDeuteriumCalculation(runResult, fragments);
                        SetMS2ValidityFlags(runResult);
                    }
                }
            }
            // The permutation table is only a working set. It is cleared once the mean, the spread
            // and the fragment flags are settled.
            twoStateResult.RescuedPermutations = null;
        }

        /// <summary>
        /// This function manages sampling more complex problem spaces where the number of
        /// items will vary and where we still are trying to select some set that is related
        /// by an unknown function.  This is necessary for the fragment spaces, where the correct answer
        /// involves selecting fragments with differential behavior, but we don't know in advance
        /// how many fragments will fall into each case.
        /// </summary>
        /// <typeparam name="T">Any type.</typeparam>
        /// <param name="array">A given array of items that should be combined in some fashion.</param>
        /// <param name="maximumSamples">Some count or number of unique sets based on combinatorics.</param>
        /// <returns>Either every combination of the items, or each single item followed by random combinations of at least 2 items,
        /// without exceeding the maximum number of desired samples.</returns>
        private IEnumerable<T[]> Sample<T>(T[] array, int maximumSamples)
        {
            // Get the theoretical number of samples without considering the chance of collision, as we want to have unique permutations.
            double actualMax = 0;
            for (int i = 1; i <= array.Length; i++)
            {
                // This sums C(n, i) for i = 1..n, which equals 2^n - 1 non-empty subsets. For
                // example, n = 4 gives 15.
                actualMax += MathUtility.BinomialCoefficient(array.Length, i);
            }
            // When every subset fits within the limit, return them all and skip random drawing.
            if (actualMax <= maximumSamples)
            {
                // If the total number of combinations fits within what we were told, then just give every combination.
                foreach (T[] combination in array.CombinationsOfItemsUpToSize(array.Length))
                {
                    yield return combination;
                }
            }
            else
            {
                // Prepare to track used samples and get some random object.
                var alreadySampled = new HashSet<string>();
                var random = Accord.Math.Random.Generator.Random;
                // First, if we have to have any to make a surrogate sample, it makes sense to provide each individual one first in this case.
                for (int i = 0; i < array.Length; ++i)
                {
                    // Single items come first and count toward the limit, so only maximumSamples -
                    // n random draws follow.
                    yield return new T[] { array[i] };
                }
                // Second, if we still have more to give, then draw some random sample to meet the requirements.
                for (int i = 0; i < (maximumSamples - array.Length); ++i)
                {
                    // Get a random sample. The range is [min, max) so we need to give 2 as a lower bound.
                    // The entire point of this is to toss some random coins, so we are cool to get some spread of data.
                    int[] randomSample = Vector.Sample(random.Next(2, array.Length), array.Length);
                    // We need to check if that item has already been sampled, so just use a unique identifier.
                    string id = string.Join("|", randomSample);
                    // If already sampled, it might need to be redrawn.
                    if (alreadySampled.Contains(id))
                    {
                        // If the space of combinations is small compared to the desired samples, just skip this draw.
                        if (actualMax < (2 * maximumSamples))
                        {
                            continue;
                        }
                        else
                        {
                            // We can try to correct for collisions.
                            int j = 0;
                            // Redraw at most 10 times to find a subset not yet returned.
                            while (alreadySampled.Contains(id) && ++j <= 10)
                            {
                                // Just draw it again.
                                randomSample = Accord.Math.Vector.Sample(random.Next(2, array.Length), array.Length);
                                id = string.Join("|", randomSample);
                            }
                            // If we've exceeded the number of trials, assume it was probably just a duplicate so skip it.
                            if (j >= 10)
                            {
                                continue;
                            }
                        }
                    }
                    // If we didn't hit either condition, then yield the new array.
                    alreadySampled.Add(id);
                    yield return randomSample.Select(index => array[index]).ToArray();
                }
            }
        }
        #endregion

        private void RefineRTSelections(BackgroundWorker worker, Experiment experiment, Result result)
        {
            // Refactored RT Boundaries for fragment isotopic profiles which make it easier to handle missing data and allow for multiple targeted deuteration sweep functions.
            int pepCount = 0, total = 0, attempted = 0, corrected = 0;
            // The counters are shared across parallel peptides, so they are only changed through
            // Interlocked.
            Parallel.ForEach(experiment.Peptides.PeptideCollection, new ParallelOptions() { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (peptide, innerState) =>
            {
                if (worker.CancellationPending)
                {
                    innerState.Break();
                }
                Interlocked.Increment(ref pepCount);
                // The 100L makes the product a long before dividing. Example: 37 of 200 peptides
                // reports 18.
                ReportProgress(worker, $"Adjusting RT {pepCount}/{experiment.Peptides.PeptideCollection.Count}", (100L * pepCount) / experiment.Peptides.PeptideCollection.Count);
                if (result.PeptideRunResultMap.TryGetValue(peptide.Id, out var peptideRunResults))
                {
                    foreach (IGrouping<(string, string), RunResult> group in peptideRunResults.GroupBy(rr => (rr.Run.ProteinState.Name, rr.Run.Labeling.Name)))
                    {
                        // Runs are judged per protein state and labeling pair. This list holds the
                        // runs flagged with poor-quality MS2 data.
                        List<RunResult> accurateIsotopicProfile = group.Where(rr => rr.AssessmentFlags.Any(f => f.Id == AssessmentFlag.PoorQualityMS2Data.Id)).ToList();
                        List<RunResult> uncertainIsotopicProfiles = group.Except(accurateIsotopicProfile).ToList();
                        Interlocked.Add(ref total, accurateIsotopicProfile.Count + uncertainIsotopicProfiles.Count);

                        // Move the RTs of the "poor quality" peaks to the average RT boundaries of the remaining peaks.
                        if ((2 * accurateIsotopicProfile.Count) < (accurateIsotopicProfile.Count + uncertainIsotopicProfiles.Count))
                        {
                            // The new window is the mean start and stop of the unflagged runs in
                            // the same group.
                            double startRt = uncertainIsotopicProfiles.Average(rr => rr.StartRt);
                            double stopRt = uncertainIsotopicProfiles.Average(rr => rr.StopRt);
                            foreach (RunResult df in accurateIsotopicProfile)
                            {
                                df.StartRt = startRt;
                                df.StopRt = stopRt;
                                // These flags make reprocessing re-extract the spectra and redo
                                // peptide and fragment calculations for the new window.
                                df.RequiresMSExtraction = true;
                                df.RequiresReCalculations = true;
                                df.RequiresFragmentReCalculations = true;
                                ReprocessRunResult(worker, result, df, true);
                                Interlocked.Increment(ref attempted);
                                // A run counts as corrected when reprocessing in the new window
                                // clears its poor-quality flag.
                                if (!df.AssessmentFlags.Any(f => f.Id == AssessmentFlag.PoorQualityMS2Data.Id))
                                {
                                    Interlocked.Increment(ref corrected);
                                }
                            }
                        }
                    }
                }
            });
            // RT boundaries and flags changed, so the lookup structures are rebuilt after all
            // peptides finish.
            result.BuildFastQueryDataStructures();
        }

        /// <summary>
        /// Orders peaks by ascending m/z.
        /// </summary>
        protected static readonly Comparer<MSPeak> _peakMZComparer = Comparer<MSPeak>.Create((x, y) => x.MZ.CompareTo(y.MZ));

        /// <summary>
        /// Exposes a fragment ion and its observed isotopic profile as a feature. It carries no
        /// retention-time window and no run.
        /// </summary>
        internal class FragmentIonFeatureWrapper : IFeature
        {
            public FragmentIonFeatureWrapper(ObriRia.Core.Domain.FragmentIon fragment, IsotopicProfile observedProfile)
            {
                Fragment = fragment;
                IsotopicProfile = observedProfile;
            }
            public ObriRia.Core.Domain.FragmentIon Fragment { get; }

            /// <summary>
            /// The wrapper has no retention-time window, so both bounds are NaN.
            /// </summary>
            public double StartRT => double.NaN;

            public double EndRT => double.NaN;

            public double MonoIsotopicMass => Fragment.MonoIsotopicMass;

            public int Charge => Fragment.Charge;

            public Proteomics.Core.Domain.Run Run => null;

            public IsotopicProfile IsotopicProfile { get; }

            public IsotopicProfile TheoreticalIsotopicProfile => Fragment.TheoreticalIsotopicProfile;
            public double SummedObservedProfileIntensity => IsotopicProfile.SumOfIsotopicPeakIntensities;

            /// <summary>
            /// Throws if the observed profile has no peaks.
            /// </summary>
            public double MaxObservedProfileIntensity => IsotopicProfile.Max(peak => peak.Intensity);

            public double SpectralComplexity { get; set; }

            public DeuteriumExpansionSweepingFunction DeuteriumExpansionSweepingFunction { get; set; }

            public Dictionary<string, IMassSpectrum> ExpandedFullSpectra { get; set; }

            public Dictionary<string, IMassSpectrum> ExpandedTargetSpectra { get; set; }

            public Dictionary<string, List<SelvaTor.Core.Range>> ExpandedTargetPeakRanges { get; set; }
        }
    }
}
