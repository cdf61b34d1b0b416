/*
 * Places peptides from several LC runs on one shared indexed retention-time scale and fits a
 * mapping from observed RT to that scale. The constructor seeds the scale, either from reference
 * peptides or by letting one run's own RTs serve as indexed RTs. Execute then spreads the scale
 * run by run through NormalizeLoop: any run with four or more indexed peptides gets the rest
 * predicted by a RANSAC line through the origin. The final fit is kept for Transform, and
 * ApplyToResult copies each peptide's indexed RT back onto the identifications. Peptide objects
 * are shared through the alignment map, so every step mutates the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Core;
using ObriRia.Core.Domain;
using Accord.Statistics;
using Accord.MachineLearning;
using Accord.Math;
using ObriRia.Core.Domain.Alignment;
using Accord.Statistics.Models.Regression.Linear;
using System.Numerics;
using ObriRia.Processing.Utility;

namespace ObriRia.Processing.Utility
{
    public class RTNormalizer<TPeptideID, TPeptideLightFactory>
        where TPeptideID : IPeptideLightable
        where TPeptideLightFactory : IPeptideLightFactory<TPeptideID>, new()
    {

        /// <summary>
        /// Model behind Transform, set in the constructor and replaced by the final fit in Execute;
        /// while it is null, Transform returns RT unchanged.
        /// </summary>
        private TransformBase<double, double> _RTModel;
        public IPeptideLightFactory<TPeptideID> PeptideLighter => RTAlignmentMap.PeptideLighter;

        public List<TPeptideID> Identifications => RTAlignmentMap.Identifications;
        public Dictionary<string, List<PeptideLight>> RunPeptides => RTAlignmentMap.RunPeptides;
        public Dictionary<string, Dictionary<int, PeptideLight>> PeptideIndex => RTAlignmentMap.PeptideIndex;
        public Dictionary<PeptideLight, List<string>> PeptideRuns => RTAlignmentMap.PeptideRuns;
        public Dictionary<PeptideLight, List<TPeptideID>> PeptidePIDs => RTAlignmentMap.PeptidePIDs;
        public RTAlignmentMap<TPeptideID, TPeptideLightFactory> RTAlignmentMap { get; set; }
        public IList<TransitionGroup> RTReferenceTransitionGroupsFromFile { get; private set; }
        public List<double> ReferenceRTs { get; }
        public List<double> ReferenceIndexedRTs { get; }
        /// <summary>
        /// Slope, intercept and R² of the last reported fit. The constructor sets it only on its
        /// single-run and fallback paths, so after IndexFromReferences succeeds it keeps its
        /// default until ApplyToResult runs.
        /// </summary>
        public (double slope, double intercept, double rSquared) RTModel { get; private set; }

        public RTNormalizer(List<TPeptideID> identifications, string referencePeptidesPath = null)
        {
            RTAlignmentMap = new RTAlignmentMap<TPeptideID, TPeptideLightFactory>(identifications, referencePeptidesPath, false);
            RTReferenceTransitionGroupsFromFile = RTAlignmentMap.ReferenceTransitionGroups;
            ReferenceRTs = new List<double>();
            ReferenceIndexedRTs = new List<double>();

            // Clears indexed RTs left from earlier work so that stale values do not survive into
            // this normalization.
            Identifications.ForEach(x =>
            {
                x.IndexedRT = 0;
                x.IsIndexedRTSet = false;
            });

            if (RunPeptides.Count == 0)
            {
                return;
            }

            // With a single run there is nothing to align: its own RTs become its indexed RTs, so
            // the RT and iRT arrays passed to the fit hold the same values.
            if (RunPeptides.Count == 1)
            {
                AddArbitraryOrderIndexesToRun(RunPeptides.First().Key);

                var rtArray = PeptidePIDs.Keys.Select(i => i.RT).ToArray();
                var irtArray = PeptidePIDs.Keys.Select(i => i.IndexedRT).ToArray();

                _RTModel = RansacHelper.FitRobustRegression(rtArray, irtArray, 3).Item1;
                var rtModel = _RTModel as SimpleLinearRegression;
                RTModel = (rtModel.Slope, rtModel.Intercept, rtModel.CoefficientOfDetermination(rtArray, irtArray));
                return;
            }


            // Without usable references, the run sharing the most peptides with other runs becomes
            // the anchor. NoKeyPointsException means no peptide occurs in two runs, so the first
            // run is used instead.
            if (!IndexFromReferences())
            {
                try
                {
                    AddArbitraryOrderIndexesToRun(GetMostSharedPeptidesRun());
                }
                catch (NoKeyPointsException)
                {
                    AddArbitraryOrderIndexesToRun(RunPeptides.Keys.First());
                }
                var rts = PeptidePIDs.Keys.Select(i => i.RT).ToArray();
                var irts = PeptidePIDs.Keys.Select(i => i.IndexedRT).ToArray();
                _RTModel = RansacHelper.FitRobustRegression(rts, irts, 3).Item1;
                var rtModel = _RTModel as SimpleLinearRegression;
                RTModel = (rtModel.Slope, rtModel.Intercept, rtModel.CoefficientOfDetermination(rts, irts));
            }
        }

        public IEnumerable<PeptideLight> Peptides => PeptideIndex.Values.SelectMany(v => v.Values);

        public IEnumerable<PeptideLight> KeyPoints => KeyPointsInAtLeastNRuns(2);
        /// <summary>
        /// Peptides seen in at least minRuns runs, most widely shared first; these are what link
        /// runs to each other.
        /// </summary>
        public IEnumerable<PeptideLight> KeyPointsInAtLeastNRuns(int minRuns) => PeptideRuns.Where(kvp => kvp.Value.Count >= minRuns).OrderByDescending(kvp => kvp.Value.Count).Select(kvp => kvp.Key);


        /// <summary>
        /// Peptides found in exactly one run.
        /// </summary>
        public IEnumerable<PeptideLight> ExtractOneRunWonders => PeptideRuns.Where(kvp => kvp.Value.Count == 1).Select(kvp => kvp.Key);

        #region Normalize

        /// <summary>
        /// Succeeds only when at least four reference peptides exist and, after predicting from
        /// them, more than four key points carry an indexed RT. Any exception also counts as
        /// failure, so the constructor falls back to an arbitrary anchor.
        /// </summary>
        private bool IndexFromReferences()
        {
            var refKeyPoints = Peptides.Where(p => p.IsReference).ToList();
            if (!AssessNumberAndDistanceBetweenKeyPoints(refKeyPoints))
            {
                return false;
            }

            var (rtArray, irtArray) = SelectWholeSet(refKeyPoints);
            ReferenceIndexedRTs.AddRange(irtArray);
            ReferenceRTs.AddRange(rtArray);

            // Training set: the non-reference peptides of every run in which some reference
            // peptide was identified, found through the sample file names of the reference PIDs.
            var trainingPoints = refKeyPoints.Where(t => PeptidePIDs.ContainsKey(t)).SelectMany(t => PeptidePIDs[t].Select(pid => pid.Sample.FileName)).Distinct().SelectMany(run => RunPeptides[run]).Where(p => !p.IsReference).ToList();

            try
            {
                _RTModel = PredictIRTs(trainingPoints.ToList(), refKeyPoints);
                return KeyPoints.Count(p => p.IsIndexedRTSet) > 4;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Fits RT to indexed RT over the train peptides and writes predictions onto the
        /// non-reference peptides of peptideSet. Returns null without touching anything when train
        /// is empty.
        /// </summary>
        private TransformBase<double,double> PredictIRTs(List<PeptideLight> peptideSet, List<PeptideLight> train, bool forceSet = false)
        {
            if (!train.Any())
            {
                return null;
            }
            var (rtArray, irtArray) = SelectWholeSet(train);
            var (model, inliers) = FitRobustRegression(rtArray, irtArray);
            foreach (var pepLight in peptideSet.Where(p => !p.IsReference))
            {
                // With forceSet, an existing value is averaged with the new prediction, e.g.
                // stored 40 and predicted 44 give 42. Otherwise the prediction is assigned through
                // the IndexedRT setter.
                if (pepLight.IsIndexedRTSet & forceSet)
                {
                    pepLight.HardSetIndexedRT((pepLight.IndexedRT + model.Transform(pepLight.RT)) / 2);
                }
                else
                {
                    pepLight.IndexedRT = model.Transform(pepLight.RT);
                }
            }

            return model;
        }

       
        #endregion Normalize


        /// <summary>
        /// Runs the normalization passes, fits the final RT model over every peptide, and by
        /// default writes the results onto the identifications.
        /// </summary>
        public void Execute(bool updateIdentificationIRTs = true)
        {
            int loopCount = 0;

            NormalizeLoop();
            // Reference peptides anchor the scale themselves; only without them is it re-anchored.
            while (ReferenceRTs.Count == 0 && loopCount < (RunPeptides.Keys.Count * 2) && RunPeptides.Count(kvp => kvp.Value.All(i => i.IsIndexedRTSet)) > 1)
            {
                // Re-anchors the first fully indexed run to its own RTs and spreads the scale
                // again. The loop is bounded by twice the number of runs.
                AddArbitraryOrderIndexesToRun(RunPeptides.First(kvp => kvp.Value.All(i => i.IsIndexedRTSet)).Key);
                NormalizeLoop();

                loopCount++;
            }

            // With fewer than four peptides shared by two or more runs, the runs are not linked
            // well enough, so the final fit is refused.
            if (KeyPoints.Count() < 4)
            {
                throw new NoKeyPointsException("Not enough key points to calculate final normalized RTs");
            }

            var (rtArray, irtArray) = SelectWholeSet(Peptides);

            var result = RansacHelper.FitRobustRegression(rtArray, irtArray, 3);
            _RTModel = result.Item1;

            // ApplyToResult refits from the key points but does not replace _RTModel, so Transform
            // keeps this fit.
            if (updateIdentificationIRTs)
            {
                ApplyToResult();
            }
        }

  
        /// <summary>
        /// Spreads indexed RTs from runs that already have them to peptides that do not, one run at
        /// a time. Newly indexed peptides can make further runs qualify on the next pass.
        /// </summary>
        public void NormalizeLoop()
        {
            var normalized = new HashSet<string>();
            var normalizedCount = -1;
            // Passes repeat until one adds no newly completed run. normalizedCount starts at -1 so
            // that the first pass always runs.
            while (normalized.Count != normalizedCount)
            {
                normalizedCount = normalized.Count;
                foreach (var run in RunPeptides.Where(kvp => !normalized.Contains(kvp.Key)))
                {
                    var points = run.Value.Where(p => p.IsIndexedRTSet).ToList();
                    if (AssessNumberAndDistanceBetweenKeyPoints(points))
                    {
                        try
                        {
                            PredictIRTs(run.Value, points);

                            // A run counts as done only when every peptide in it has an indexed
                            // RT. PredictIRTs skips reference peptides, so an unset reference
                            // keeps its run open.
                            if (run.Value.Count(p => p.IsIndexedRTSet) == run.Value.Count)
                            {
                                normalized.Add(run.Key);
                            }
                        }
                        catch (Exception)
                        {
                            //Catch and ignore
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps an observed RT onto the indexed scale, returning the input unchanged when no model
        /// exists.
        /// </summary>
        public double Transform(double RT)
        {
            return this._RTModel?.Transform(RT) ?? RT;
        }

        #region KeyPoints

        /// <summary>
        /// Only the count is checked: four or more points pass.
        /// </summary>
        private bool AssessNumberAndDistanceBetweenKeyPoints(List<PeptideLight> points)
        {
            if (points.Count < 4)
            {
                return false;
            }

            return true;
        }

        #endregion KeyPoints

        #region Linq Helpers

        /// <summary>
        /// Yields one pair per identification of each peptide, made of that identification's RT and
        /// the peptide's shared indexed RT. A peptide with three PIDs contributes three pairs with
        /// the same iRT. Every key must be present in PeptidePIDs.
        /// </summary>
        protected virtual (double[] rtArray, double[] irtArray) SelectWholeSet(IEnumerable<PeptideLight> keys)
        {
            var pairs = keys.SelectMany(key => PeptidePIDs[key].Select(pid => (pid.RT, key.IndexedRT))).ToList();
            return (pairs.Select(t => t.RT).ToArray(), pairs.Select(t => t.IndexedRT).ToArray());
        }
        
        /// <summary>
        /// Sorts the run's peptide list in place by RT and makes each peptide's indexed RT equal
        /// its RT. Peptides that already have a value are overwritten through HardSetIndexedRT.
        /// </summary>
        private void AddArbitraryOrderIndexesToRun(string run)
        {
            var kvp = RunPeptides[run];
            kvp.Sort(Comparer<PeptideLight>.Create((a, b) => a.RT.CompareTo(b.RT)));
            for (int i = 0; i < kvp.Count; i++)
            {
                if (kvp[i].IsIndexedRTSet)
                {
                    kvp[i].HardSetIndexedRT(kvp[i].RT);
                }
                else
                {
                    kvp[i].IndexedRT = kvp[i].RT;
                }
            }
        }

        /// <summary>
        /// RANSAC over samples of 10 points. Each candidate line comes from a no-intercept ordinary
        /// least squares fit, and the returned inlier indices refer to positions in rts.
        /// </summary>
        public (TransformBase<double,double> model, int[] inliers) FitRobustRegression(double[] rts, double[] irts)
        {
            int maxIterations = 1000;
            int sampleSize = 10;
            double probability = 0.95;
            double threshold = 3;

            var ransac = new RANSAC<SimpleLinearRegression>(sampleSize)
            {
                Probability = probability, //Probability (0 to 1) that any selected data point is an inlier.
                Threshold = threshold, //Maximum distance for a data sample to be classified as an inlier
                MaxEvaluations = maxIterations, //Maximum number of iterations before we stop trying.
                Fitting = delegate (int[] sample)
                {
                    // UseIntercept = false forces each candidate line through the origin.
                    var ols = new OrdinaryLeastSquares()
                    {
                        UseIntercept = false,
                        IsRobust = true
                    };

                    var rt_train = rts.Get(sample); // The sampling taken from random subsampling
                    var irt_train = irts.Get(sample);

                    // Adjust without intercept -- this is to center consensus peptides at zero
                    var regression = ols.Learn(rt_train, irt_train);
                    return regression;
                },

                Distances = delegate (SimpleLinearRegression r, double thresh)
                {  
                    var list = new List<int>();
                    for (var i = 0; i < irts.Length; i++)
                    {
                        var irtprediction = r.Transform(rts[i]) - irts[i];
                        // The squared residual is compared with the threshold, so a point is an
                        // inlier when its residual is below about 1.73. A predicted 10.5 against
                        // an actual 9.0 gives 2.25, which is below 3, so the point is kept.
                        if (irtprediction*irtprediction < thresh)
                        {
                            list.Add(i);
                        }                        
                    }

                    return list.ToArray();
                }

            };

            var robustModel = ransac.Compute(rts.Length, out var inliers);

            return (robustModel, inliers);
        }



        #endregion Linq Helpers


        /// <summary>
        /// Returns the run that contains the most peptides which also appear in another run. It
        /// throws NoKeyPointsException when no peptide is shared.
        /// </summary>
        private string GetMostSharedPeptidesRun()
        {
            var sharedRuns = PeptideRuns.Where(i => i.Value.Count > 1).ToList();
            if (!sharedRuns.Any())
            {
                throw new NoKeyPointsException("no pids are shared between any two runs, cannot meaningfully normalize RTs");
            }

            // Flattens the run lists of the shared peptides and counts how often each run name
            // occurs.
            var dict = sharedRuns.SelectMany(kvp => kvp.Value.Select(v => v)).GroupBy(i => i, i => i).ToDictionary(g => g.Key, g => g.Count());

            var max = dict.Max(kvp => kvp.Value);
            // On a tie, the first run in dictionary enumeration order wins.
            return dict.FirstOrDefault(kvp => kvp.Value == max).Key;
        }

        /// <summary>
        /// Refits from indexed key points, averaging the result into every non-reference peptide's
        /// existing indexed RT. It then marks those key points as references and copies each
        /// peptide's indexed RT and reference flag onto its identifications.
        /// </summary>
        public void ApplyToResult()
        {
            var KeyPoints = this.KeyPoints.Where(p => p.IsIndexedRTSet).ToList();
            var model = this.PredictIRTs(this.Peptides.ToList(), KeyPoints, true);
            // From here on the key points count as references: PredictIRTs skips them, and the
            // identifications report them through IsRTReference.
            KeyPoints.ForEach(kp => kp.IsReference = true);

            var (rt, irt) = this.SelectWholeSet(this.Peptides);
            // PredictIRTs returns either a SimpleLinearRegression from FitRobustRegression or
            // null; with null, RTModel keeps its previous value.
            if (model is SimpleLinearRegression simpleLinearRegression)
            {
                RTModel = (simpleLinearRegression.Slope, simpleLinearRegression.Intercept, simpleLinearRegression.CoefficientOfDetermination(rt, irt));

            }
            else if (model is PolynomialRegression polynomialRegression)
            {
                RTModel = (polynomialRegression.Degree, polynomialRegression.Intercept, polynomialRegression.CoefficientOfDetermination(rt, irt));
            }

            foreach (var result in this.Identifications)
            {
                // Looks up the peptide by modified sequence and charge, so every identification
                // must have an entry in PeptideIndex.
                var pepLight = this.PeptideIndex[this.PeptideLighter.ExtractModifiedSequence(result)][result.Charge];
                result.IndexedRT = pepLight.IndexedRT;
                result.IsIndexedRTSet = true;
                result.IsRTReference = pepLight.IsReference;
            }
        }
    }


}
