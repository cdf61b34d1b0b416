/*
 * Extracts and smooths ion chromatograms and uses them to align runs and to pick a stable subset
 * of surrogate fragments for deuteration. ExtractFragmentXICs fills each parent run result's
 * fragment XIC cache through GetFragmentXIC, which builds MS2 extraction settings and pads the
 * trace with PadXIC. PerformXICAlignments takes the peptides ordered by GetReferencePeptides,
 * extracts their XIC in referenceRun and in each other run, and stores shifted copies in each
 * run's AlignedXICs. CalculateDifferentialStabilityForSurrogateFragments samples fragment
 * permutations per deuteration result, in parallel, before SetFinalDeuteration and the t-test run.
 * SetMS2ValidityFlags adds assessment flags to replicates whose MS2 data are not valid.
 */
using HXApp.Core.Domain;
using HXApp.Core.Processing;
using HXApp.Processing.Steps;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using ObriRia.Core.Domain;
using ObriRia.Processing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace HXApp.Processing
{
    public partial class PeptideHXDIARoutine : PeptideHXMSRoutine
    {
        /// <summary>
        /// Fills parentRunResult.CachedFragmentXICs with one chromatogram per fragment, extracted
        /// inside the parent's merged precursor bin and ion mobility window.
        /// </summary>
        private void ExtractFragmentXICs(RunResult parentRunResult, IList<RunResult> fragmentRunResults)
        {
            // The data provider is opened on demand so extraction can run on a run that is still
            // closed.
            var run = parentRunResult.Run;

            if (!run.DataProviderIsOpen)
            {
                this.OpenDataProvider(run);
            }

            //need to clear cache between samples
            parentRunResult.CachedFragmentXICs = new Dictionary<RunResult, IIonChromatogram>();

            // The retention time window is the parent's start and stop widened by
            // XicSettings.RTVariance on each side; e.g. 10 to 12 min with a variance of 0.5 gives
            // 9.5 to 12.5.
            foreach (var fragmentRunResult in fragmentRunResults)
            {
                //Double check retention time range
                var ms2XIC = GetFragmentXIC(run, fragmentRunResult.FragmentIon, parentRunResult.MergedFragmentationBin,
                    new Range(parentRunResult.IonMobilityStart, parentRunResult.IonMobilityStop),
                    new Range(parentRunResult.StartRt - XicSettings.RTVariance, parentRunResult.StopRt + XicSettings.RTVariance));

                // Fragments with no chromatogram get no cache entry, so readers must expect
                // missing keys; a repeated fragment run result in the list would make Add throw.
                if (ms2XIC != null)
                {
                    parentRunResult.CachedFragmentXICs.Add(fragmentRunResult, ms2XIC);
                }
            }
        }

        /// <summary>
        /// Builds MS2 extraction settings for one fragment and returns the chromatogram, smoothed
        /// when a smoother is set and padded to rtRange when a bounded range is given.
        /// </summary>
        private IIonChromatogram GetFragmentXIC(Run run, FragmentIon fragment, Range bin, Range ionMobilityRange, Range rtRange = null)
        {
            // Stays 0 for any tolerance option other than PPM or Th, which gives a zero-width m/z
            // window.
            var mzTolerance = 0.0;

            if (Ms2XicExtractor.MassToleranceOption == MassToleranceOption.PPM)
            {
                // PPM is relative to the fragment mass: 500 with a tolerance of 20 gives 500 * 20
                // / 1e6 = 0.01, a window of 499.99 to 500.01.
                mzTolerance = fragment.MonoIsotopicMass * Ms2XicExtractor.MassTolerance / 1e6;
            }
            else if (Ms2XicExtractor.MassToleranceOption == MassToleranceOption.Th)
            {
                // Th is an absolute m/z half-width used as given.
                mzTolerance = Ms2XicExtractor.MassTolerance;
            }
            // The ion mobility range becomes centre plus half-width: a range of 2 to 4 gives 3
            // with a tolerance of 1.
            var immid = (ionMobilityRange.Minimum + ionMobilityRange.Maximum) / 2.0;
            var imtol = (ionMobilityRange.Maximum - ionMobilityRange.Minimum) / 2.0;

            // The precursor is given the same way, as the bin midpoint with half the bin length as
            // tolerance.
            var settings = new DataExtractionSettings()
            {
                MSLevel = "2",
                PrecursorMass = (bin.Minimum + bin.Maximum) / 2.0,
                PrecursorMassTolerance = bin.Length / 2.0,
                IonMobility = immid,
                IonMobilityTolerance = imtol,

                MZRanges = new List<Range>
                {
                    new Range(fragment.MonoIsotopicMass - mzTolerance, fragment.MonoIsotopicMass + mzTolerance)
                }
            };

            // Without rtRange no retention time limit is set and no padding happens later.
            if (rtRange != null)
            {
                settings.RTRanges = new Range[] { rtRange };
            }

            IIonChromatogram xic = run.GetExtractedIonChromatogram(settings);
            // With no smoother set the null-conditional yields null and the raw chromatogram is
            // kept.
            var smoothedData = Ms2XicSmoother?.Execute(xic);

            if (smoothedData != null)
            {
                // The smoothed values replace the trace while its m/z, level, precursor and ion
                // mobility are kept.
                xic = new IonChromatogram(xic.StartMZ, xic.EndMZ, xic.Level, xic.PrecursorMass, xic.IonMobility, smoothedData.XValues, smoothedData.YValues);
            }

            if (rtRange != null)
            {
                //Adds zero point to the edges of the data in the case where the data is cutoff
                if (rtRange.Minimum != 0 && rtRange.Maximum != double.MaxValue)
                {
                    // Padding is skipped when the range starts at 0 or ends at double.MaxValue,
                    // since those are treated as open ends.
                    xic = PadXIC(xic, rtRange);
                }
            }

            return xic;
        }

        /// <summary>
        /// Sets _ms1ReprocessingOnly while it runs; the finally block clears it again even if the
        /// parallel loop throws or is stopped.
        /// </summary>
        private void PerformXICAlignments(BackgroundWorker worker, Run run, Result result, Experiment experiment)
        {
            // Peptides come back ordered by MS1 fit p-value, with all of them taken since no count
            // is passed.
            var referencePeptides = GetReferencePeptides(experiment);
            // The run's first and last retention times bound the extraction in every non-reference
            // run, so those XICs cover the whole run.
            var startRT = run.GetRetentionTimes(null).First();
            var stopRT = run.GetRetentionTimes(null).Last();

            _ms1ReprocessingOnly = true;

            try
            {
                // A concurrent copy of the peptide-to-run-results map is read from the parallel
                // body.
                var rrMap = new ConcurrentDictionary<int, IList<RunResult>>(result.PeptideRunResultMap);
                Parallel.ForEach(referencePeptides, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (refPep, parallelState) =>
                {
                    // Cancellation stops the parallel loop; iterations already running still
                    // finish.
                    if (worker.CancellationPending)
                    {
                        parallelState.Stop();
                        return;
                    }

                    // Minimum and maximum cluster retention times give the span used to widen the
                    // extraction window.
                    double maxRT = refPep.IsotopeClusters.Cast<PeptideIsotopeCluster>().Max(m => m.RetentionTime); //gets latest eluting isotope cluster
                    double minRT = refPep.IsotopeClusters.Cast<PeptideIsotopeCluster>().Min(m => m.RetentionTime);
                    // Worked through: clusters at 10 and 12 give a span of 2 and rtRange 9, so the
                    // window becomes 5.5 to 16.5, i.e. the span plus 2.5 on each side.
                    double rtRange = (maxRT - minRT) * 2 + 5; //calculates total RT range, multiples by two and adds 2.5 one each side, helps XIC line up

                    minRT = minRT - (rtRange / 2);
                    maxRT = maxRT + (rtRange / 2);

                    // Each cluster's charge states become a Range, and Min() of those ranges is
                    // checked for a single charge.
                    var chargesStates = refPep.IsotopeClusters.Cast<PeptideIsotopeCluster>().Select(m => new Range(m.MinimumChargeState, m.MaximumChargeState)).Min();

                    if (chargesStates.Maximum != chargesStates.Minimum)
                    {
                        // The message is only written out; the body carries on with alignment for
                        // this peptide.
                        OutputText("ERROR: " + run.Name + " Charge state changes across element, unable to proceed with alignment");
                    }

                    List<RunResult> rrCollection = null;
                    if (rrMap.TryGetValue(refPep.Id, out var col))
                    {
                        // Results from referenceRun are excluded, and ordering by IsReference puts
                        // results whose protein state is not the reference first.
                        rrCollection = col.Where(m => m.Run != referenceRun).OrderBy(m => m.Run.ProteinState.IsReference).ToList();
                    }

                    // ...strongest charge state, most intense ratio envelope
                    PeptideIsotopeCluster bestPIC = refPep.IsotopeClusters.Cast<PeptideIsotopeCluster>().OrderByDescending(it => it.ChargeState).ThenByDescending(it => it.EnvelopePoints.Count).FirstOrDefault();
                    // These two XYData objects are created here but not read further on.
                    XYData referenceYData = new XYData();
                    XYData referenceXData = new XYData();

                    //picks an cluster and uses it as the base, then gets the XIC for every XIC that we have, corrects the RT 

                    var settings = new DataExtractionSettings()
                    {
                        PrecursorMass = bestPIC.MonoIsotopicMass,
                        PrecursorMassTolerance = bestPIC.MassTolerance,
                        PrecursorCharge = bestPIC.ChargeState,
                        IonMobility = bestPIC.IonMobility,
                        IonMobilityTolerance = bestPIC.IonMobilityTolerance,
                        RetentionTime = bestPIC.RetentionTime,
                        RTTolerance = bestPIC.RetentionTime - minRT,

                        RTRanges = new Range[]
                        {
                            new Range(minRT, maxRT)
                        },

                        MZRanges = Enumerable.Range(bestPIC.MonoIsotopicIndex, bestPIC.MaximumMassDifference - bestPIC.MonoIsotopicMassDifference + 1).Select(it => new Range(bestPIC.MonoIsotopicMass + it * HXApp.Core.Constants.MassDifferenceForC13 / bestPIC.ChargeState - bestPIC.MassTolerance, bestPIC.MonoIsotopicMass + it * HXApp.Core.Constants.MassDifferenceForC13 / bestPIC.ChargeState + bestPIC.MassTolerance)).ToList(),
                    };

                    // Extraction uses one m/z window per isotope, from MonoIsotopicIndex over
                    // MaximumMassDifference - MonoIsotopicMassDifference + 1 positions, each at
                    // the monoisotopic mass plus the index times the C13 mass difference divided
                    // by charge, plus or minus MassTolerance.
                    var refXIC = referenceRun.GetExtractedIonChromatogram(settings);
                    // The apex of the reference XIC is the anchor that every other run is shifted
                    // to.
                    double referencePeptideRT = ApexRT(refXIC);

                    // Process all other runs
                    foreach (var rr in rrCollection)
                    {
                        // The shift is the distance from the reference apex to the cluster's own
                        // retention time, with the reference XIC's existing offset added.
                        double shift = bestPIC.RetentionTime + refXIC.RetentionTimeOffset - referencePeptideRT;
                        var exSettings = new DataExtractionSettings()
                        {
                            MSLevel = SelvaTor.Core.StringTable.MS1TermString,

                            RTTolerance = XicSettings.RTVariance,
                            RTRanges = new Range[]
                            {
                                new Range(startRT, stopRT)
                            },
                        };
                        // This is an MS1 extraction over the whole run range with
                        // XicSettings.RTVariance as tolerance.
                        var xic = rr.Run.GetExtractedIonChromatogram(exSettings);

                        // The tuple holds the same X and Y arrays as the extracted XIC.
                        var alignedData = (XData: xic.XValues, YData: xic.YValues);

                        // The offset combines the shift with the difference between the apex taken
                        // from the chromatogram and from its X/Y values.
                        xic.RetentionTimeOffset = shift + ApexRT(xic) - ApexRT(new XYData(alignedData.XData, alignedData.YData));

                        // A new chromatogram carries the offset into AlignedXICs, replacing any
                        // earlier entry for this peptide in that run.
                        rr.Run.AlignedXICs[refPep] = new IonChromatogram(
                            xic.StartMZ,
                            xic.EndMZ,
                            xic.Level,
                            xic.PrecursorMass,
                            xic.IonMobility,
                            alignedData.XData,
                            alignedData.YData)
                        {
                            RetentionTimeOffset = xic.RetentionTimeOffset
                        };
                    }
                });
            }
            finally
            {
                _ms1ReprocessingOnly = false;
            }
        }

        /// <summary>
        /// The sequence is deferred, so ordering and taking happen when the caller enumerates it.
        /// </summary>
        private IEnumerable<Peptide> GetReferencePeptides(Experiment experiment, int numberOfPeptides = 0)
        {

            // Peptides hold no DeCyder "E" score, so every peptide is ranked by its MS1 fit p-value.
            return experiment.Peptides.PeptideCollection        //for each Peptide
                    .OrderByDescending(p => p.MS1FitPValue)  //order by score
                    .Take(numberOfPeptides > 0 ? numberOfPeptides : experiment.Peptides.PeptideCollection.Count);  //and take the top X peptides
        }

        /// <summary>
        /// Returns a chromatogram that starts at range.Minimum and ends at range.Maximum, repeating
        /// the first and last intensities there.
        /// </summary>
        private IIonChromatogram PadXIC(IIonChromatogram xic, Range range)
        {

            // An empty chromatogram or a null range comes back unchanged.
            if (xic.Count < 1 || range == null)
            {
                return xic;
            }

            // E.g. points at 3 to 7 with intensities 10 to 4 and a range of 2 to 8 become (2,10),
            // the original points, then (8,4).
            var points = new List<XYPoint>
            {
                new XYPoint(range.Minimum, xic.YValues[0])
            };

            for (var i = 0; i < xic.Count; i++)
            {
                points.Add(new XYPoint(xic.XValues[i], xic.YValues[i]));
            }

            points.Add(new XYPoint(range.Maximum, xic.YValues[xic.Count - 1]));

            return new IonChromatogram(xic.StartMZ, xic.EndMZ, xic.Level, xic.PrecursorMass, xic.IonMobility, points);
        }

        /// <summary>
        /// Does nothing unless DIASettings.OptimizeFragmentsPermutations is on; otherwise it
        /// samples fragment permutations and then recomputes final deuteration and t-tests.
        /// </summary>
        private void CalculateDifferentialStabilityForSurrogateFragments(BackgroundWorker worker, Result result)
        {
            if (!DIASettings.OptimizeFragmentsPermutations)
            {
                return;
            }

            Stopwatch sw = Stopwatch.StartNew();

            // More than one protein state means state-versus-state comparisons are processed;
            // otherwise each deuteration result is handled on its own.
            bool isDifferential = result.Experiment.ProteinStates.Count > 1;

            foreach (RunResult parentRunResult in result.FragmentRunResults)
            {
                // Parents that were valid but left out are put back into the calculation before
                // any sampling.
                if (!parentRunResult.IsUsedInCalculation && parentRunResult.IsValidButNotUsedInCalculation)
                {
                    parentRunResult.IsUsedInCalculation = true;
                    parentRunResult.RejectionReason = null;
                }
            }

            if (isDifferential)
            {
                // DistinctBy on SymetricalIdentifier keeps one of each mirrored pair, so A versus
                // B and B versus A are sampled once.
                var differentialResults = result.ComparisonResults.Where(item => item.ProteinState1.Name != item.ProteinState2.Name).DistinctBy(item => item.SymetricalIdentifier).ToList();

                var resultsIndex = 0;

                // Each comparison is sampled on its own worker, up to the usable logical core
                // count.
                Parallel.ForEach(differentialResults, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (twoStateResult, innerState) =>
                {
                    if (worker.CancellationPending)
                    {
                        innerState.Stop();
                        return;
                    }

                    ReportProgress(worker, $"Optimizing fragment selection {++resultsIndex}/{differentialResults.Count}");

                    SampleFragmentDeuterationPermutationsDifferential(result, twoStateResult);
                });


                // The rescued difference mean and SD are saved by identifier before
                // SetFinalDeuteration and TTestCalculator run.
                Dictionary<string, (double, double)> twoStateSymMap = new Dictionary<string, (double, double)>();

                // Add cannot hit a duplicate key here because the list was made distinct by this
                // identifier.
                foreach (TwoStateDeuterationComparisonResult tsdr in differentialResults)
                {
                    twoStateSymMap.Add(tsdr.SymetricalIdentifier, (tsdr.RescuedPermutationsDifferenceMean, tsdr.RescuedPermutationsDifferenceStandardDeviation));
                }

                SetFinalDeuteration(worker, result);
                TTestCalculator.Execute(result.Experiment, result);

                // All differing-state comparisons are listed again, including mirrored ones left
                // out of sampling.
                var twoStateResults = result.ComparisonResults.Where(item => item.ProteinState1.Name != item.ProteinState2.Name).ToList();

                foreach (TwoStateDeuterationComparisonResult tsdr in twoStateResults)
                {
                    // Each comparison with a saved identifier, both directions of a pair included,
                    // gets the rescued values written back after the recalculation.
                    if (twoStateSymMap.TryGetValue(tsdr.SymetricalIdentifier, out var twoStateData))
                    {
                        tsdr.RescuedPermutationsDifferenceMean = twoStateData.Item1;
                        tsdr.RescuedPermutationsDifferenceStandardDeviation = twoStateData.Item2;
                    }
                }
            }
            else
            {
                // Single-state path: every deuteration result is sampled in parallel.
                var resultsIndex = 0;

                Parallel.ForEach(result.DeuterationResults, new ParallelOptions { MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (deutResult, innerState) =>
                {
                    if (worker.CancellationPending)
                    {
                        innerState.Stop();
                        return;
                    }

                    ReportProgress(worker, $"Optimizing fragment selection {++resultsIndex}/{result.DeuterationResults.Count}");

                    SampleFragmentDeuterationPermutationsSingleState(result, deutResult);
                });

                SetFinalDeuteration(worker, result);
                TTestCalculator.Execute(result.Experiment, result);
            }

            sw.Stop();
        }

        /// <summary>
        /// Scores random subsets of fragment identities by rescued deuteration, keeps the most
        /// consistent one, and rejects all other fragments on each replicate.
        /// </summary>
        private void SampleFragmentDeuterationPermutationsSingleState(Result result, DeuterationResult deutResult)
        {
            deutResult.RescuedPermutations = new Dictionary<string, (double, double)>();

            //get parent deuteration and sd.
            if (!result.FragmentRunResultMap.TryGetValue(deutResult.Peptide.Id, out var fragmentRunResults))
            {
                //NOTE : This situation might happen in Deterium XLaserXIC result
                deutResult.RescuedPermutationsDeuterationMean = double.NaN;
                deutResult.RescuedPermutationsDeuterationStandardDeviation = double.NaN;
                return;
            }

            // Fragments matching this result's labeling and protein state are grouped by parent
            // run result ID; looking up an absent ID yields an empty sequence.
            var toUpdate = fragmentRunResults.Where(rr => rr.Run.Labeling.Name == deutResult.Labeling.Name && rr.Run.ProteinState.Name == deutResult.ProteinState.Name)
                .ToLookup(rr => rr.ParentRunResultID);

            foreach (var kvp in toUpdate)
            {
                foreach (var rr in kvp)
                {
                    // Fragments that are valid but not used are restored first, so each sampling
                    // round starts from the full valid set.
                    if (!rr.IsUsedInCalculation && rr.IsValidButNotUsedInCalculation)
                    {
                        rr.IsUsedInCalculation = true;
                        rr.RejectionReason = null;
                    }
                }
            }

            // Maps each fragment identity label to its run results across all replicates.
            var ffMap = new Dictionary<string, List<RunResult>>();

            foreach (var parentRunResult in deutResult.ReplicateResults)
            {
                //checks all 
                var ffs = toUpdate[parentRunResult.ID].Where(f => f.IsUsedInCalculation);

                foreach (var fragmentResult in ffs)
                {
                    var key = fragmentResult.FragmentIon.GetIdentifierLabel(true, true);

                    if (!ffMap.TryGetValue(key, out var col))
                    {
                        col = new List<RunResult>();
                        ffMap.Add(key, col);
                    }
                    col.Add(fragmentResult);
                }
            }

            // No usable fragments in any replicate leaves NaN for both mean and SD.
            if (ffMap.Count == 0)
            {
                //NOTE : This situation might happen in Deterium XLaserXIC result
                deutResult.RescuedPermutationsDeuterationMean = double.NaN;
                deutResult.RescuedPermutationsDeuterationStandardDeviation = double.NaN;
                return;
            }

            var startingFFEnums = ffMap.Keys.ToArray();

            //create each subgroup to random sample
            foreach (var sample in Sample(startingFFEnums, DIASettings.MaxFragmentPermutationsSamples))
            {
                // For one sample of labels, groups the chosen fragments by their precursor
                // replicate.
                Dictionary<RunResult, List<RunResult>> precMap = new Dictionary<RunResult, List<RunResult>>();
                foreach (var fragmentKey in sample)
                {
                    foreach (var fragmentResult in ffMap[fragmentKey])
                    {
                        var precursor = (RunResult)fragmentResult.Precursor;

                        if (!precMap.TryGetValue(precursor, out var col))
                        {
                            col = new List<RunResult>();
                            precMap.Add(precursor, col);
                        }
                        col.Add(fragmentResult);
                    }
                }

                List<double> rescuedDeut = new List<double>();
                foreach (var parentRunResult in precMap.Keys)
                {
                    var subFrags = precMap[parentRunResult];

                    var fragInfo = CalculateFragmentWeights(precMap[parentRunResult]);
                    var validWData = GetWeightedDeuterationMeasurements(parentRunResult, subFrags, fragInfo, rr => rr.CorrectedPercentFittedDeuteration);
                    // A weighted line is fitted to the fragment measurements, with or without
                    // intercept as DIASettings sets.
                    var (slope, intercept, _) = SimpleLinearRegression(validWData, DIASettings.UseInterceptInRescuedRegression);
                    // Rescued deuteration is the fitted line's value at 1: slope 0.4 and intercept
                    // 0.1 give 0.5.
                    var rescued = slope + intercept;

                    rescuedDeut.Add(rescued);
                }

                // A sample counts only when it covers at least two precursors, so an SD can be
                // formed; its key is the labels joined by '|'.
                if (rescuedDeut.Count >= 2)
                {
                    deutResult.RescuedPermutations.Add(String.Join("|", sample), (rescuedDeut.Average(), rescuedDeut.StdDev()));
                }
            }

            // Fewer than two scored samples leave NaN for mean and SD.
            if (deutResult.RescuedPermutations.Count < 2)
            {
                deutResult.RescuedPermutationsDeuterationMean = double.NaN;
                deutResult.RescuedPermutationsDeuterationStandardDeviation = double.NaN;
                return;
            }
            //7. calculate overall mean and sd as Rescued Deuterium
            //8. Remove outliers (greater than 2 standard devs)
            deutResult.RescuedPermutationsDeuterationMean = deutResult.RescuedPermutations.Values.Average(v => v.Item1);
            deutResult.RescuedPermutationsDeuterationStandardDeviation = deutResult.RescuedPermutations.Values.StdDev(v => v.Item1);


            // Samples more than two SDs from the mean are dropped: mean 10 and SD 1 keep 8 to 12.
            deutResult.RescuedPermutations = deutResult.RescuedPermutations
                .Where(kvp => Math.Abs(kvp.Value.Item1 - deutResult.RescuedPermutationsDeuterationMean) <= 2 * deutResult.RescuedPermutationsDeuterationStandardDeviation)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // If every sample is dropped, the method returns with the first mean and SD and the
            // emptied dictionary still set.
            if (!deutResult.RescuedPermutations.Any())
            {
                return;
            }

            //9. Determine as Final Deuterium by a minimum Deuterium permutation
            deutResult.RescuedPermutationsDeuterationMean = deutResult.RescuedPermutations.Values.Average(v => v.Item1);
            deutResult.RescuedPermutationsDeuterationStandardDeviation = deutResult.RescuedPermutations.Values.StdDev(v => v.Item1);

            // Samples within one SD of the recomputed mean are picked from only when that SD is
            // within CertaintyErrorThreshold; the one with the lowest own SD wins.
            if (deutResult.RescuedPermutationsDeuterationStandardDeviation <= DIASettings.CertaintyErrorThreshold)
            {
                var minimumSdRescue = deutResult.RescuedPermutations.Where(kvp =>
                    Math.Abs(kvp.Value.Item1 - deutResult.RescuedPermutationsDeuterationMean) <= deutResult.RescuedPermutationsDeuterationStandardDeviation
                ).OrderBy(kvp => kvp.Value.Item2).FirstOrDefault();

                // With no sample within one SD, FirstOrDefault yields a null key and (0, 0), which
                // the next check skips.
                var keyOfBestPermutation = minimumSdRescue.Key;

                if (keyOfBestPermutation != null || minimumSdRescue.Value.Item1 != 0 || minimumSdRescue.Value.Item2 != 0)
                {
                    // The winning key is split back into the fragment labels it joined.
                    var chosenFragments = minimumSdRescue.Key.Split('|').ToHashSet();

                    //10. Deuterium count from Rescued Deuterium
                    foreach (var replicateResult in deutResult.ReplicateResults)
                    {
                        // The list is taken before flags change, so it still holds fragments
                        // rejected in the loop below.
                        var validFragments = toUpdate[replicateResult.ID].Where(f => f.IsUsedInCalculation).ToList();

                        foreach (var fragmentResult in validFragments)
                        {
                            var key = fragmentResult.FragmentIon.GetIdentifierLabel(true, true);

                            if (!chosenFragments.Contains(key))
                            {
                                fragmentResult.IsUsedInCalculation = false;
                                fragmentResult.RejectionReason = "Not chosen for the final surrogate set.";
                            }
                        }

                        ApplySurrogateDeuteriumCalculation(replicateResult, validFragments);
                    }
                }
            }
            else
            {
                // When the sample spread is too wide, every fragment on every replicate is
                // rejected and MS2 flags are set.
                foreach (var replicateResult in deutResult.ReplicateResults)
                {
                    var validFragments = toUpdate[replicateResult.ID].Where(f => f.IsUsedInCalculation).ToList();

                    foreach (var fragmentResult in validFragments)
                    {
                        fragmentResult.IsUsedInCalculation = false;
                        fragmentResult.RejectionReason = "No final model due to uncertainty.";
                    }
                    //11. Else no deuterium
                    ApplySurrogateDeuteriumCalculation(replicateResult, validFragments);

                    SetMS2ValidityFlags(replicateResult);
                }
            }
            // The working dictionary is dropped only on paths that reach this line.
            deutResult.RescuedPermutations = null;
        }

        /// <summary>
        /// Adds one MS2 quality flag to a parent result whose MS2 data are not valid; valid results
        /// are left untouched.
        /// </summary>
        private void SetMS2ValidityFlags(RunResult parentRunResult)
        {
            if (!parentRunResult.IsMS2Valid)
            {

                // Accepting MS1 without fragments is checked before the identity-fragment option,
                // so it wins when both are on.
                if (this.DIASettings.AcceptMS1WithNoFragments)
                {
                    // A fitted profile p-value above 0.9 gets the milder NotMajor flag: 0.95 does,
                    // 0.9 itself does not.
                    if (parentRunResult.FittedProfilePValue > 0.9)
                    {
                        parentRunResult.AssessmentFlags.Add(AssessmentFlag.PoorQualityMS2DataNotMajor);
                    }
                    else
                    {
                        parentRunResult.AssessmentFlags.Add(AssessmentFlag.PoorQualityMS2Data);
                    }
                }
                else if (this.DIASettings.AcceptMS1WithIdentityFragments && parentRunResult.IsIdentityValid)
                {
                    if (parentRunResult.FittedProfilePValue > 0.9)
                    {
                        parentRunResult.AssessmentFlags.Add(AssessmentFlag.PoorQualityMS2DataNotMajor);
                    }
                    else
                    {
                        parentRunResult.AssessmentFlags.Add(AssessmentFlag.PoorQualityMS2Data);
                    }
                }
                else
                {
                    // With neither acceptance option met, the result always gets
                    // PoorQualityMS2Data.
                    parentRunResult.AssessmentFlags.Add(AssessmentFlag.PoorQualityMS2Data);
                }

            }
        }
    }
}
