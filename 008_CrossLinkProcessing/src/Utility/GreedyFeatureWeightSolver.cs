/*
 * Reweights overlapping isotopic fragment features in a matched spectrum by greedily splitting
 * each observed peak's intensity among the features that start at it. The core SolveOverlaps
 * resets the scores of the features it gets and builds decoy features from isotope trains found
 * left of each starting peak. It then visits starting peaks in ascending m/z, letting each charge
 * group claim its predicted share of the remaining intensity. The MatchedSpectrum overloads run
 * this core pass over different subsets of results and charges, snapshot Score, ScaledIntensity
 * and FitScore after each pass, and average the snapshots back into the features. Each pass builds
 * a fresh dictionary of remaining peak intensities, so only the visiting order decides which
 * feature claims a peak first.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using ObriRia.Core.Utility;
using SelvaTor.Processing.Steps.Algorithms;
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using static Accord.Math.Elementwise;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Holds only the m/z tolerance source and the isotope intensity cutoff; every pass builds its
    /// own intensity budget, so no per-spectrum state is kept between calls.
    /// </summary>
    public class GreedyFeatureWeightSolver
    {
        #region Properties
        public MSDataTools Tools { get; }
        /// <summary>
        /// Given in percent and divided by 100 before it reaches the Poisson isotope predictor, so
        /// 1.0 arrives there as 0.01.
        /// </summary>
        public double PercentRelativeIntensityThreshold { get; }
        #endregion

        #region Constructors
        public GreedyFeatureWeightSolver(MSDataTools tools, double percentRelativeIntensityThreshold)
        {
            this.Tools = tools;
            this.PercentRelativeIntensityThreshold = percentRelativeIntensityThreshold;
        }

        /// <summary>
        /// Takes both settings from the processor's spectrum annotator, so decoy prediction uses
        /// the same tolerance tools and intensity cutoff as annotation.
        /// </summary>
        public GreedyFeatureWeightSolver(RunResultProcessor runResultProcessor)
            : this(runResultProcessor.SpectrumAnnotator.Tools, runResultProcessor.SpectrumAnnotator.PercentRelativeIntensityThreshold)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Reweights features after per-result decisions by averaging a snapshot of the current
        /// scores with scores from a joint pass over only the results decided true. Every result
        /// key of ms.Features must be in decisions, and no feature may belong to two results,
        /// because the lookup and ToDictionary throw otherwise.
        /// </summary>
        public void SolveOverlaps(MatchedSpectrum ms, IDictionary<RunResult, bool> decisions)
        {
            // get the weights of the non-zero scoring result with peaks that overlap
            var featureScoringClone = ms.Features.SelectMany(kvp => kvp.Value).ToDictionary(f => f, f => new[] { f.Score, f.ScaledIntensity, f.FitScore });
            // All is also true for an empty snapshot; when no feature has a positive score yet,
            // the multi-pass overload scores them first so there is a baseline to average with.
            if (featureScoringClone.Values.All(arr => arr[0] <= 0))
            {
                SolveOverlaps(ms);
                featureScoringClone = ms.Features.SelectMany(kvp => kvp.Value).ToDictionary(f => f, f => new[] { f.Score, f.ScaledIntensity, f.FitScore });
            }

            // A lone result has nothing to overlap with, so the baseline scores are kept.
            if (ms.Features.Keys.Count == 1)
            {
                return;
            }
            // If every result's IsValid flag already agrees with its decision, the baseline
            // stands; one disagreement leads to the re-solve below.
            if (ms.Features.ToDictionary(kvp => kvp.Key, kvp => kvp.Key.IsValid == decisions[kvp.Key]).All(kvp => kvp.Value))
            {
                return;
            }
            // Only results decided true join the joint pass; if none are, the baseline scores are
            // left as they are.
            var overlappingFeatures = ms.Features
                .Where(kvp => decisions[kvp.Key])
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            //get the weights of the overlapping results
            if (overlappingFeatures.Any())
            {
                // The joint pass zeroes the chosen features before reweighting them, and the
                // highest charge among the chosen results caps the decoy charges.
                SolveOverlaps(new HashSet<FragmentFeature>(overlappingFeatures.SelectMany(t => t.Value)), ms.PeakIdx, overlappingFeatures.Max(x => x.Key.Charge));
                var atBothFeatureScoringClone = overlappingFeatures.SelectMany(kvp => kvp.Value).ToDictionary(f => f, f => new[] { f.Score, f.ScaledIntensity, f.FitScore });
                foreach (var kvp in featureScoringClone)
                {
                    var ats = kvp.Value;
                    // Features outside the chosen results average against zeros and so are halved:
                    // a Score of 0.8 becomes 0.4, while a chosen feature going from 0.8 to 0.6
                    // ends at 0.7.
                    var masss = atBothFeatureScoringClone.ContainsKey(kvp.Key) ? atBothFeatureScoringClone[kvp.Key] : new[] { 0.0, 0.0, 0.0 };
                    var newS = Divide(masss.Add(ats), 2);
                    kvp.Key.Score = newS[0];
                    kvp.Key.ScaledIntensity = newS[1];
                    kvp.Key.FitScore = newS[2];
                }
            }
        }

        /// <summary>
        /// Scores all results in four passes and averages them: each result alone at its own
        /// charge, each result alone at the highest charge, all features together, and only valid
        /// results' features together. ms.Features must not be empty, because Max throws on an
        /// empty sequence.
        /// </summary>
        public void SolveOverlaps(MatchedSpectrum ms)
        {
            Dictionary<FragmentFeature, double[]> singleChargedFeatureScoring = new Dictionary<FragmentFeature, double[]>();
            Dictionary<FragmentFeature, double[]> atBothFeatureScoringClone = new Dictionary<FragmentFeature, double[]>();
            int maxCharge = ms.Features.Keys.Max(x => x.Charge);

            //solve overlaps for all features
            foreach (var kvp in ms.Features)
            {
                // Each pass resets the features it is given, so the snapshot taken after it
                // reflects that pass alone.
                SolveOverlaps(kvp.Value, ms.PeakIdx, kvp.Key.Charge);
                // With a single result this first pass is final and no averaging follows.
                if (ms.Features.Count == 1)
                {
                    return;
                }
                foreach (var f in kvp.Value)
                {
                    singleChargedFeatureScoring.Add(f, new[] { f.Score, f.ScaledIntensity, f.FitScore });
                }
                // A result below the highest charge is solved again with the higher decoy charge
                // cap; at the highest charge, the first snapshot stands in for that second pass.
                if (kvp.Key.Charge != maxCharge)
                {
                    SolveOverlaps(kvp.Value, ms.PeakIdx, maxCharge);
                    foreach (var f in kvp.Value)
                    {
                        atBothFeatureScoringClone.Add(f, new[] { f.Score, f.ScaledIntensity, f.FitScore });
                    }
                }
                else
                {
                    foreach (var f in kvp.Value)
                    {
                        atBothFeatureScoringClone.Add(f, singleChargedFeatureScoring[f]);
                    }
                }
            }

            SolveOverlaps(new HashSet<FragmentFeature>(ms.Features.SelectMany(t => t.Value)), ms.PeakIdx, maxCharge);//tie break
            // Features of invalid results keep the values from this joint pass, because the next
            // pass resets and reweights only the features of valid results.
            var twoChargesFeatureScoringClone = ms.Features.SelectMany(kvp => kvp.Value).ToDictionary(f => f, f => new[] { f.Score, f.ScaledIntensity, f.FitScore });

            SolveOverlaps(new HashSet<FragmentFeature>(ms.Features.Where(kvp => kvp.Key.IsValid).SelectMany(t => t.Value)), ms.PeakIdx, maxCharge);//tie break

            // Only valid results' features appear in this snapshot, so the intersection below
            // limits the averaging to them.
            var threeChargesFeatureScoringClone = ms.Features
                .Where(kvp => kvp.Key.IsValid)
                .SelectMany(kvp => kvp.Value)
                .ToDictionary(f => f, f => new[] { f.Score, f.ScaledIntensity, f.FitScore });
            //average scoring to lessen bleeding issue
            foreach (var keyValuePair in
                    Enumerable.Intersect(
                        Enumerable.Intersect(Enumerable.Intersect(twoChargesFeatureScoringClone.Keys, singleChargedFeatureScoring.Keys),
                            atBothFeatureScoringClone.Keys), threeChargesFeatureScoringClone.Keys))
            {
                // Every key here lies in all four snapshots, so each lookup finds a value; Scores
                // of 0.6, 0.4, 0.5 and 0.7, for example, average to 0.55.
                var twoChargesAts = twoChargesFeatureScoringClone.ContainsKey(keyValuePair) ? twoChargesFeatureScoringClone[keyValuePair] : new[] { 0.0, 0.0, 0.0 };

                var valideChargesAts = threeChargesFeatureScoringClone.ContainsKey(keyValuePair) ? threeChargesFeatureScoringClone[keyValuePair] : new[] { 0.0, 0.0, 0.0 };

                var atBothMasss = atBothFeatureScoringClone.ContainsKey(keyValuePair) ? atBothFeatureScoringClone[keyValuePair] : new[] { 0.0, 0.0, 0.0 };

                var singleChargeMasss = singleChargedFeatureScoring.ContainsKey(keyValuePair) ? singleChargedFeatureScoring[keyValuePair] : new[] { 0.0, 0.0, 0.0 };

                var newS = Divide(twoChargesAts.Add(valideChargesAts).Add(atBothMasss).Add(singleChargeMasss), 4);
                keyValuePair.Score = newS[0];
                keyValuePair.ScaledIntensity = newS[1];
                keyValuePair.FitScore = newS[2];
            }
        }

        /// <summary>
        /// Converts the set to the interface type that the core pass works on.
        /// </summary>
        public void SolveOverlaps(HashSet<FragmentFeature> features, HashMassIndex<MSPeak> spectrum, int specZ)
        {
            SolveOverlaps(new HashSet<ISpectralFeature>(features), spectrum, specZ);
        }

        /// <summary>
        /// Each feature needs at least one observed peak, because its first observed peak is the
        /// key it is grouped under. specZ caps decoy charges at min(specZ, 4).
        /// </summary>
        public void SolveOverlaps(HashSet<ISpectralFeature> features, HashMassIndex<MSPeak> spectrum, int specZ)
        {
            //initialize all feature scores to 0.
            foreach (var f in features)
            {
                f.Score = 0.0;
                f.ScaledIntensity = 0.0;
                f.FitScore = 0.0;
            }
            //this will be used to track consumable peak intensities
            var peakIntensities = spectrum.Flatten().ToDictionary(p => p, p => p.Intensity);

            //so that we may track the different isotopes' positions
            var peaksFeaturesMap = features.SelectMany(f => f.Observed.Select((o, j) => (f, o, j)))
                .GroupBy(t => t.o)
                .ToDictionary(g => g.Key, g => g.Select(t => (t.f, t.j)).ToList());

            //so that we may figure out which features overlap at a given peak
            var mipMap = features.Select(f => (f.Observed[0], f)).GroupBy(t => t.Item1).ToDictionary(g => g.Key, g => g.Select(t => t.f).ToList());

            // FitDecoyFeatures is lazy; GroupBy and ToDictionary drain it fully before this loop
            // adds decoys to mipMap, since changing mipMap while the iterator still reads it would
            // throw.
            foreach (var kvp in FitDecoyFeatures(spectrum, mipMap, peaksFeaturesMap, peakIntensities, specZ).GroupBy(df => df.Observed[0])
                .ToDictionary(g => g.Key, g => g.Select(df => df as ISpectralFeature).ToList()))
            {
                // Decoys that start at a peak which already starts a real feature join that peak's
                // list and compete with it for intensity.
                if (!mipMap.ContainsKey(kvp.Key))
                {
                    mipMap[kvp.Key] = kvp.Value;
                }
                else
                {
                    mipMap[kvp.Key].AddRange(kvp.Value);
                }
            }
            var observedPeaksIntensitySum = mipMap.Keys.Sum(v => v.Intensity);

            DepleteIntensitiesAndWeighFeatures(mipMap, peakIntensities, observedPeaksIntensitySum);
        }

        /// <summary>
        /// Every feature in mipMap gets Score and ScaledIntensity written here, either zero or a
        /// computed share; FitScore is not changed. Each claim reduces every peak that the claiming
        /// feature's isotopes cover.
        /// </summary>
        private static void DepleteIntensitiesAndWeighFeatures(Dictionary<MSPeak, List<ISpectralFeature>> mipMap, Dictionary<MSPeak, double> peakIntensities, double observedPeaksIntensitySum)
        {
            foreach (var kvp in mipMap.OrderBy(kvp => kvp.Key.MZ))
            {
                // At each peak, features with more observed isotopes are served first, then lower
                // OriginComplexity, then lower charge.
                foreach (var peakLevelGroup in kvp.Value.GroupBy(f => f.Observed.Count).OrderByDescending(g => g.Key))
                {
                    foreach (var peakLevelComplexityGroup in peakLevelGroup.GroupBy(f => f.OriginComplexity).OrderBy(ng => ng.Key))
                    {
                        // each split isotope is assigned its portion of mass until none remain, then it scores at 0.
                        var numberToSplit = peakLevelComplexityGroup.Count();
                        // The cutoff is 2.5% of the starting peak's original intensity per
                        // competing feature; 1000 split between 2 features gives 12.5.
                        var ignoreThreshold = kvp.Key.Intensity / numberToSplit * 0.025;
                        foreach (var chargeGroup in peakLevelComplexityGroup.GroupBy(f => f.Charge).OrderBy(zg => zg.Key))
                        {
                            // Only the first feature of a charge group depletes peaks, and the
                            // rest copy its weights, so same-charge features starting at one peak
                            // share a single claim.
                            var exemplar = chargeGroup.First();

                            // The check uses the remaining intensity, so a peak drained by earlier
                            // groups leaves later groups with a Score of 0.
                            if (peakIntensities[kvp.Key] <= ignoreThreshold)
                            {
                                foreach (var feature in chargeGroup)
                                {
                                    feature.ScaledIntensity = 0;
                                    feature.Score = 0;
                                }
                                continue; //given an insignificant amount of observed peak, we won't mark this as seen peak usage
                            }
                            // This ratio scales the expected profile so its first isotope matches
                            // the remaining start intensity. Expected must hold at least as many
                            // entries as Observed and have a non-zero first intensity.
                            double threshold = Math.Max(peakIntensities[kvp.Key], 0) / exemplar.Expected[0].Intensity;
                            for (var i = 0; i < exemplar.Observed.Count; i++)
                            {
                                double usage = exemplar.Expected[i].Intensity * threshold;
                                if (i == 0) // record the isotope's overall intensity
                                {
                                    // ScaledIntensity is the remaining start intensity divided
                                    // across the group, but peaks are depleted by the full usage.
                                    // For example, 1000 remaining, expected 0.5 and 0.3 and two
                                    // features in the group give a ratio of 2000 and
                                    // ScaledIntensity 500; the start peak drops to 0 and the next
                                    // isotope loses 600.
                                    exemplar.ScaledIntensity = usage / numberToSplit;
                                }
                                var depletedIntensity = peakIntensities[exemplar.Observed[i]];
                                // Clamped at zero, so overlapping claims can drain a peak but
                                // never make it negative.
                                peakIntensities[exemplar.Observed[i]] = Math.Max(depletedIntensity - usage, 0);
                                observedPeaksIntensitySum -= usage;
                            }
                            // Score is measured against the peak's original intensity, so the
                            // example above scores 500/1000 = 0.5, and a later charge group at
                            // that peak finds nothing left and scores 0.
                            var scale = exemplar.ScaledIntensity / exemplar.Observed[0].Intensity;
                            exemplar.Score = scale; // record the result as a weight
                            foreach (var feature in chargeGroup)
                            {
                                feature.ScaledIntensity = exemplar.ScaledIntensity;
                                feature.Score = exemplar.Score;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds decoys for each starting peak in ascending m/z, sharing one Poisson predictor
        /// among all of them.
        /// </summary>
        private IEnumerable<DecoyFeature> FitDecoyFeatures(HashMassIndex<MSPeak> spectrum, Dictionary<MSPeak, List<ISpectralFeature>> mipMap,
            Dictionary<MSPeak, List<(ISpectralFeature feature, int index)>> peaksFeaturesMap, Dictionary<MSPeak, double> peakIntensities, int maxZ)
        {
            if (!mipMap.Any())
            {
                yield break;
            }
            PoissonIsotopicDistributionPredictor poisson = new PoissonIsotopicDistributionPredictor();

            foreach (var mipMapKvp in mipMap.OrderBy(kvp => kvp.Key.MZ))
            {
                foreach (var decoyFeature in FitDecoyFeaturesOverlappingGivenPeak(spectrum, mipMap, peakIntensities, maxZ, mipMapKvp.Key, poisson))
                {
                    yield return decoyFeature;
                }
            }
        }

        /// <summary>
        /// For each charge from 1 to min(maxZ, 4), walks left from startingPeak along isotope
        /// spacings and turns each peak found there into a decoy whose profile runs rightwards,
        /// skipping peaks that already start a feature of that charge. IsotopeOffset counts the
        /// isotope steps from that peak to startingPeak.
        /// </summary>
        private IEnumerable<DecoyFeature> FitDecoyFeaturesOverlappingGivenPeak(HashMassIndex<MSPeak> spectrum, Dictionary<MSPeak, List<ISpectralFeature>> mipMap, Dictionary<MSPeak, double> peakIntensities, int maxZ, MSPeak startingPeak, PoissonIsotopicDistributionPredictor poisson)
        {
            for (int z = 1; z < Math.Min(5, maxZ + 1); z++)
            {
                var toleranceModifier = 1.0; //how much higher will we allow the tolerance to scale at the bottom of the spectrum.
                if (PeptideUtility.GetUnchargedMass(startingPeak.MZ, z) > 6450)
                {
                    toleranceModifier = 1.75;
                }

                var peakTrain = this.WalkLeftAndPickProfilePeaks(startingPeak, z, spectrum, peakIntensities);
                if (peakTrain.Any() && peakTrain.Peek() != null)
                {
                    // Popping reverses the stack, so peakTrain2 runs from the leftmost peak
                    // towards startingPeak, which is not itself included. Peaks found 1, 2 and 3
                    // steps left come out as steps [3, 2, 1], and dp = 0 gets IsotopeOffset 3.
                    List<MSPeak> peakTrain2 = new List<MSPeak>();
                    // stopLen fixes the number of start positions before extension appends more
                    // peaks to peakTrain2.
                    var stopLen = peakTrain.Count;
                    while (peakTrain.Any() && peakTrain.Peek() != null)
                    {
                        peakTrain2.Add(peakTrain.Pop());
                    }

                    for (int dp = 0; dp < stopLen; dp++)
                    {
                        List<MSPeak> preds = new List<MSPeak>();
                        List<MSPeak> peds = new List<MSPeak>();
                        double intensity = 0;

                        // At this point mipMap holds only the features passed in, so a decoy is
                        // skipped only where one of those starts at this charge.
                        if (mipMap.ContainsKey(peakTrain2[dp]) && mipMap[peakTrain2[dp]].Any(f => f.Charge == z))
                        {
                            continue;
                        }

                        var expected = poisson.GetIsotopicDistribution(peakTrain2[dp].MZ, z, PercentRelativeIntensityThreshold / 100, 1);
                        // A prediction with fewer than two isotopes ends the search at this
                        // charge, including every remaining start position.
                        if (expected.Count < 2)
                        {
                            break;
                        }
                        for (int si = 0; si < expected.Count; si++)
                        {
                            // When the profile runs past the known train, it is extended one
                            // isotope step right of the last matched peak. preds is never empty
                            // here, because dp is below stopLen and si = 0 always falls inside the
                            // train.
                            if (si + dp == peakTrain2.Count)
                            {
                                double decoyMIPMZ = ShiftLeft(preds.Last(), z, -1);
                                var mzt = this.Tools.MassSelector.GetMZToleranceForMassOneSide(decoyMIPMZ) * toleranceModifier;

                                var decPOT = spectrum
                                    .GetRange(decoyMIPMZ - 1.05 * mzt, decoyMIPMZ + 1.05 * mzt)
                                    .Where(p => Math.Abs(p.MZ - decoyMIPMZ) < mzt)
                                    .OrderBy(p => Math.Abs(decoyMIPMZ - p.MZ))
                                    .FirstOrDefault();
                                if (decPOT == null)
                                {
                                    // peak is not found, stop extending the decoy
                                    break;
                                }

                                // Appended peaks stay in peakTrain2, so later start positions
                                // reuse them instead of searching again.
                                peakTrain2.Add(decPOT);
                            }
                            else if (si + dp > peakTrain2.Count)
                            {
                                // shouldn't ever happen
                                throw new Exception("An error occurred during decoy profile search -- (decoy peak index > peak count)");
                            }
                            preds.Add(peakTrain2[dp + si]);
                            // The expected peak takes the observed m/z together with the predicted
                            // relative intensity.
                            peds.Add(new MSPeak(peakTrain2[dp + si].MZ, expected[si].Intensity, 0, 0, 0));

                            intensity += peakTrain2[dp + si].Intensity;
                        }
                        // A decoy cut short has fewer observed than expected peaks, so 3 of 4
                        // gives an OERatio of 0.75. Weighing overwrites its Score and
                        // ScaledIntensity of 1.0, and OriginComplexity 0 places it before any
                        // higher-complexity group at its peak.
                        yield return new DecoyFeature()
                        {
                            Observed = preds,
                            Expected = peds,
                            Charge = z,
                            MonoIsotopicMass = peakTrain2[dp].MZ,
                            FitScore = 1.0,
                            ScaledIntensity = 1.0, //score stood at 1 for "unclaimed" peaks after MIP->C1 was exhausted
                            IsotopeOffset = stopLen - dp,
                            OERatio = 1.0 * preds.Count / peds.Count,
                            Score = 1.0, //score stood at 1 for "unclaimed" peaks after MIP->C1 was exhausted
                            Intensity = intensity,
                            OriginComplexity = 0
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Collects peaks at 1, 2, 3 and more isotope steps left of startingPeak until one step
        /// finds nothing, leaving the leftmost peak on top of the stack. Each target is computed
        /// from startingPeak rather than the last hit, so spacing errors do not add up.
        /// </summary>
        private Stack<MSPeak> WalkLeftAndPickProfilePeaks(MSPeak startingPeak, int z, HashMassIndex<MSPeak> spectrum, Dictionary<MSPeak, double> peakIntensities)
        {
            var peakTrain = new Stack<MSPeak>();
            var lastPeak = startingPeak;
            int n = 1;
            while (lastPeak != null)
            {
                double decoyMIPMZ = ShiftLeft(startingPeak, z, n);
                var toleranceModifier = 1.0; //how much higher will we allow the tolerance to scale at the bottom of the spectrum.
                if (PeptideUtility.GetUnchargedMass(decoyMIPMZ, z) > 6450)
                {
                    toleranceModifier = 1.75;
                }

                var mzt = this.Tools.MassSelector.GetMZToleranceForMassOneSide(decoyMIPMZ) * toleranceModifier;
                // The range is widened by 5% to fetch candidates, the strict tolerance then
                // filters them, and the closest m/z wins.
                lastPeak = spectrum.GetRange(decoyMIPMZ - 1.05 * mzt, decoyMIPMZ + 1.05 * mzt)
                .Where(p => Math.Abs(p.MZ - decoyMIPMZ) < mzt)
                .OrderBy(p => Math.Abs(decoyMIPMZ - p.MZ))
                .FirstOrDefault();
                if (lastPeak != null)
                {
                    peakTrain.Push(lastPeak);
                }
                n++;
            }

            return peakTrain;
        }

        /// <summary>
        /// Moves an m/z by n average isotope spacings at charge z by way of the uncharged mass; a
        /// negative n moves right, and at z = 2 one step changes m/z by half a spacing.
        /// </summary>
        private static double ShiftLeft(MSPeak lastPeak, int z, int n = 1)
        {
            return PeptideUtility.GetChargedMass(PeptideUtility.GetUnchargedMass(lastPeak.MZ, z) - n * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes, z);
        }
        #endregion
    }
}
