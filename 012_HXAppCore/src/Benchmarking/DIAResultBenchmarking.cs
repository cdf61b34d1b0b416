/*
 * Computes benchmark statistics over a Result's peptide run results and fragment run results, both
 * of which are looked up by peptide Id. EvaluatePeptideDeuteration gathers, for each peptide,
 * standard deviations of the measured, fitted and rescued corrected deuteration percentages over
 * labeled runs. EvaluateFragmentProfiles measures the ppm mass error of the first peak of each
 * observed fragment profile. BenchmarkFragmentSimilarityToGT compares a result with a ground-truth
 * result. It first has GetFragmentStats tabulate both into the same peptide and state shape, then
 * sums absolute deuteration differences and counts fragment keys found on both sides. The methods
 * share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HXApp.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;

namespace HXApp.Core.Benchmarking
{
    /// <summary>
    /// Benchmarks the DIA results by comparing with a golden standard ground truth.
    /// </summary>
    internal static class DIAResultBenchmarking
    {
        /// <summary>
        /// Perform statistics on the peptide deuteration data.
        /// </summary>
        /// <param name="result">The result to evaluate.</param>
        internal static void EvaluatePeptideDeuteration(Result result)
        {
            // Each peptide that has run results appends one standard deviation to each of the
            // three lists, so the lists stay index-aligned with each other.
            List<double> modifiedDict = new List<double>();
            List<double> unmodifiedDict = new List<double> ();
            List<double> averägeDict = new List<double>();

            foreach (Peptide peptide in result.Experiment.Peptides.PeptideCollection)
            {
                // Peptides with no entry in PeptideRunResultMap are skipped and add nothing to the
                // lists.
                if (result.PeptideRunResultMap.ContainsKey(peptide.Id))
                {
                    // Only runs with a labeling time above zero count. tryAll is a deferred query,
                    // so each of the three selections below re-evaluates it.
                    var tryAll = result.PeptideRunResultMap[peptide.Id].Where(item => item.Run.Labeling.LabelingTime > 0.0);
                    // Measured and fitted values use only results flagged IsUsedInCalculation,
                    // while the rescued values below use every labeled result.
                    var modifiedlist = tryAll.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentMeasuredDeuteration);
                    double stdevModified = modifiedlist.GetStandardDeviation();

                    var unmodifiedlist = tryAll.Where(item => item.IsUsedInCalculation).Select(item => item.CorrectedPercentFittedDeuteration);
                    double stdevfit = unmodifiedlist.GetStandardDeviation();  

                    var averagelist = tryAll.Select(item => item.CorrectedPercentRescuedFittedDeuteration);
                    double averageStdev = averagelist.GetStandardDeviation();

                    modifiedDict.Add(stdevModified);
                    unmodifiedDict.Add(stdevfit);
                    averägeDict.Add(averageStdev);
                }
            }
        }

        /// <summary>
        /// Evaluate the mass accuracy of the observed fragment isotopic profiles.
        /// </summary>
        /// <param name="result">The result to evaluate.</param>
        internal static void EvaluateFragmentProfiles(Result result)
        {
           
            // These are running totals: ppm error over all profiles and over profiles used in
            // calculation, a count for each, and a count of results lacking a profile.
            double qualityCheckDistribution = 0;
            double used = 0;
            int MSEvaluator = 0;
            int MSscanThatDoesNotContainIsotopic = 0;
            int used2 = 0;
            foreach (Peptide peptide in result.Experiment.Peptides.PeptideCollection)
            {
                if (result.FragmentRunResultMap.ContainsKey(peptide.Id))
                {
                    foreach (var rr in result.FragmentRunResultMap[peptide.Id])
                    {
                        // A null or empty observed profile is counted as missing and contributes
                        // no ppm error.
                        if (rr.ObservedIsotopicProfile != null && rr.ObservedIsotopicProfile.Any())
                        {
                            var measuredMass = rr.ObservedIsotopicProfile.First().MZ;
                            // This is the absolute relative error, in parts per million, of the
                            // first profile peak's MZ against the fragment's monoisotopic mass.
                            // For example, 500.0025 against 500.0000 gives 0.0025 / 500 * 1e6 = 5
                            // ppm.
                            var ppmDiff = Math.Abs((measuredMass - rr.FragmentIon.MonoIsotopicMass) / rr.FragmentIon.MonoIsotopicMass * 1000000.0d);

                            qualityCheckDistribution += ppmDiff;
                            ++MSEvaluator;
                            // Results flagged IsUsedInCalculation also feed the second sum and
                            // count, so each sum divided by its count gives a mean ppm error for
                            // all profiles and for used ones.
                            used = rr.IsUsedInCalculation ? used + ppmDiff : used;
                            used2 = rr.IsUsedInCalculation ? used2 + 1 : used2;
                        }
                        else
                            ++MSscanThatDoesNotContainIsotopic;
                    }
                }
            }
        }

        internal static void BenchmarkFragmentSimilarityToGT(Result result, Result benchmarkResult)
        {
            // Use the data for the same fragments from GT data to compare number and average of
            // d% and rd% values for each state
            var gt = GetFragmentStats(benchmarkResult);
            // Both tables have the same key shape: peptide Id, then (protein state name, labeling
            // name). This lets ground-truth and result entries be paired directly.
            var res = GetFragmentStats(result);

            double cumAbsAvgDiffPC = 0;
            double cumAbsAvgDiffPRC = 0;

            int numEqualFragment = 0;
            int numEqualFragmentUsedInCalc = 0;

            int totGTFragNum = 0;
            int totGTFragUsed = 0;

            int totALGOFragNum = 0; ;
            int totALGOFragUsed = 0; 
            int totFragments = 0;

            // The ground truth drives the iteration. Each of its peptides and states must also
            // exist in res, since the indexers throw KeyNotFoundException otherwise. Entries found
            // only in res are ignored.
            foreach (var peptide in gt.Keys)
            {
                var peptideValues = res[peptide];

                foreach (var fragState in gt[peptide].Keys)
                {
                    ++totFragments;  // For averaging

                    var gtValues = gt[peptide][fragState];
                    var opiValues = peptideValues[fragState];

                    // Accumulate the absolute difference in % deuteration between
                    // the ground truth and the result.
                    cumAbsAvgDiffPC += Math.Abs(gtValues.Item1 - opiValues.Item1);
                    // Item2 holds the rescued value, or the fitted value where the rescued one was
                    // NaN, so a NaN rescued value is replaced rather than summed.
                    cumAbsAvgDiffPRC += Math.Abs(gtValues.Item2 - opiValues.Item2);

                    // As built by GetFragmentStats, Item3 lists keys of fragments flagged
                    // IsUsedInCalculation and Item4 lists keys of the rest.
                    totALGOFragUsed += opiValues.Item4.Count;
                    totALGOFragNum += opiValues.Item3.Count;
                    totGTFragNum += gtValues.Item3.Count;
                    totGTFragUsed += gtValues.Item4.Count;

                    // Figure out the fragments that are the same between the two datasets.
                    foreach(var opi_frag in gtValues.Item3)
                    {
                        // List.Contains is a linear search, so this overlap count costs the
                        // product of the two list lengths per state. A key repeated in the
                        // ground-truth list is counted once per repeat.
                        if(opiValues.Item3.Contains(opi_frag))
                        {
                            ++numEqualFragment;
                        }
                    }

                    // This is the same overlap count for the second list of fragment keys.
                    foreach (var opi_frag in gtValues.Item4)
                    {
                        if (opiValues.Item4.Contains(opi_frag))
                        {
                            ++numEqualFragmentUsedInCalc;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Helper function to tabulate the deut/rd perc. values of each peptide in each state.
        /// </summary>
        private static Dictionary<int, Dictionary<(string, string), (double, double, List<string>, List<string>)>> GetFragmentStats(Result result)
        {
            // The outer key is peptide Id and the inner key is (protein state name, labeling
            // name). The value holds fitted %D, rescued-or-fitted %D, then the keys of used and
            // unused fragments.
            Dictionary<int, Dictionary<(string, string), (double, double, List<string>, List<string>)>> data =
                new Dictionary<int, Dictionary<(string, string), (double, double, List<string>, List<string>)>>();

            foreach (var rr in result.PeptideRunResultMap)
            {
                foreach (var run in rr.Value)
                {
                    // Entries are keyed by run.Peptide.Id rather than by the map's own key, and
                    // the inner table is created the first time a peptide is seen.
                    if (!data.TryGetValue(run.Peptide.Id, out var state))
                    {
                        state =
                            new Dictionary<(string, string), (double, double, List<string>, List<string>)>();
                        data.Add(run.Peptide.Id, state);
                    }

                    var runState = (run.Run.ProteinState.Name, run.Run.Labeling.Name);
                    // Only the first run result seen for each state and labeling pair is
                    // tabulated. Later run results for the same pair are skipped, so their values
                    // never enter the table.
                    if (!state.TryGetValue(runState, out var cidRt))
                    {
                        if (!result.FragmentRunResultMap.TryGetValue(run.Peptide.Id, out IList<RunResult> frr))
                        {
                            // This peptide didn't have fragments assigned to it and therefore has no "used" fragments.
                            frr = null;
                        }
                        else
                        {
                            // Fragments are matched to the pair by protein state and labeling
                            // names rather than by run, so fragments from every run sharing those
                            // names are included.
                            frr = frr.Where(item => item.Run.ProteinState.Name == run.Run.ProteinState.Name && item.Run.Labeling.Name == run.Run.Labeling.Name).ToList();
                        }
                        // The no-fragments case becomes an empty list, so both filters below yield
                        // empty key lists.
                        frr = frr ?? new List<RunResult>();

                        // Each fragment key is built as Number_Type_Charge from the fragment ion,
                        // so fragments from two results can be matched by string equality.
                        state.Add(runState, (run.CorrectedPercentFittedDeuteration, double.IsNaN(run.CorrectedPercentRescuedFittedDeuteration) ? run.CorrectedPercentFittedDeuteration : run.CorrectedPercentRescuedFittedDeuteration, frr.Where(f => f.IsUsedInCalculation).Select(f => $"{f.FragmentIon.Number}_{f.FragmentIon.Type}_{f.FragmentIon.Charge}").ToList(), frr.Where(f => !f.IsUsedInCalculation).Select(f => $"{f.FragmentIon.Number}_{f.FragmentIon.Type}_{f.FragmentIon.Charge}").ToList()));
                    }
                }
            }

            return data;
        }
    }
}
