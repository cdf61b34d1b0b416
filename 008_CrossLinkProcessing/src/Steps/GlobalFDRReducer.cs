/*
 * Applies a global target-decoy false discovery rate to spectrum matches, treating every result as
 * one class. Reduce splits the accepted matches into real and decoy scores and picks a score
 * cutoff from the decoys using FalseDiscoveryRate. It then marks every match at or below that
 * cutoff as rejected. AddQValues and the UpdateSubsetQValues overloads instead give each match a Q
 * value: the number of decoys scoring at least as high, divided by the number of real matches.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using CrossLink.Core.Domain;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace CrossLink.Processing.Steps
{
    /// <summary>
    /// NonShared makes MEF build a fresh instance for each import, so a rate set on one step
    /// instance is not seen by another.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GlobalFDRReducer : ProcessingStepBase, IFDRReducer
    {
		protected double _falseDiscoveryRate = CrossLink.Core.Constants.DefaultFDRCutoff;

        [ImportingConstructor]
        public GlobalFDRReducer()
        {
            Name = "Spectrum Match FDR Reducer (Global)";
        }

        [Browsable(false)]
        public virtual Microsoft.Practices.ServiceLocation.IServiceLocator ServiceLocator { get; set; }
        

        
        /// <summary>
        /// The setter raises a change notice so anything bound to this property sees the new rate;
        /// Reduce reads it through CalculateScoreCutoff.
        /// </summary>
        [PersistentParameter]
        [Browsable(false)]
        public virtual double FalseDiscoveryRate
        {
            get { return _falseDiscoveryRate; }
            set
            {
                _falseDiscoveryRate = value;
                NotifyPropertyChanged(() => FalseDiscoveryRate);
            }
        }

        /// <summary>
        /// Reads only class 0 of the map, where Item1 holds the real scores and Item2 the decoy
        /// scores. Example: with 200 real scores and 6 decoys at or above a match's score, Q = 6 /
        /// 200 = 0.03.
        /// </summary>
        public virtual void UpdateSubsetQValues(IEnumerable<RunResult> subset,
                                                     Dictionary<int, (List<double>, List<double>, List<double>)> scoreTuples)
        {
            var o = scoreTuples[0].Item1.Count;
            foreach (var rr in subset)
            {
                var s = rr.Score;
                var idx = scoreTuples[0].Item2.Count(score => score >= s);
                // Q is written under a lock on the result object, as in AddQValues, so concurrent
                // writers to the same result take turns.
                lock (rr)
                    rr.Q = (double)idx / (double)o;
            }
        }

        public virtual void UpdateSubsetQValues(List<RunResult> all, IEnumerable<RunResult> subset)
        {
            UpdateSubsetQValues(subset, MapSortedScoresToClass(all));
        }
        
        /// <summary>
        /// Every result goes into class 0, which keeps this map consistent with GetClassNumber and
        /// with the class 0 lookup in UpdateSubsetQValues.
        /// </summary>
        public virtual Dictionary<int, (List<double>, List<double>, List<double>)> MapSortedScoresToClass(IList<RunResult> rrs)
        {
            return new Dictionary<int, (List<double>, List<double>, List<double>)>
            {
              { 0, SortAdapter(rrs) }
            };
        }

        /// <summary>
        /// Item1 holds the real scores and Item2 the decoy scores; Item3 is always empty here.
        /// </summary>
        public (List<double>, List<double>, List<double>) SortAdapter(IList<RunResult> rrs)
        {
            // Sort
            var (real, decoys) = SelvaTor.Core.Utility.LinearFDR.ScoreSort(rrs, rr => rr.Score, rr => rr.Decoy);
            return (real, decoys, new List<double>());
        }

        public virtual int GetClassNumber(RunResult rr)
        {
            return 0;
        }

        /// <summary>
        /// Only accepted matches receive a Q value; others keep whatever Q they had, and an empty
        /// list returns at once.
        /// </summary>
        public virtual void AddQValues(BackgroundWorker bw, IList<RunResult> rrs)
        {
            if (rrs.Count == 0)
                return;
            var g = rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted).ToList();

            var (s1, s2) = ScoreSort(g,  rr => rr.Score);

            var realScores = s1;
            var decoyScores = s2;
        
            var o = (double) realScores.Count;

            foreach (var rr in g)
            {
                var score = rr.Score;
                // Q is the number of decoys scoring at or above this match, divided by the number
                // of real matches.
                var idx = decoyScores.Count(s => s.Item2 >= score);
                lock (rr)
                    rr.Q = (double)idx / (double)o;
            }
        }

        /// <summary>
        /// Results are changed in place, and a new list holding the same objects is returned.
        /// </summary>
        public virtual IList<RunResult> Reduce(BackgroundWorker bw, IList<RunResult> runResults)
        {
            // List Wrangling
            var (s1, s2) = ScoreSort(runResults.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted), rr => rr.Score);
            var decoyScores = s2;
            var realScores = s1;
            // The cutoff comes from accepted matches only, but the filter below applies to every
            // result, decoys and already-rejected ones included. Because the test is <=, a match
            // scoring exactly at the cutoff is also rejected.
            var scoreCutoff = CalculateScoreCutoff(realScores, decoyScores);
            runResults.Where(rr => rr.Score <= scoreCutoff).ForEach(rr => rr.DecisionStatus = RunResultDecisionStatus.Rejected);

            // Return
            return runResults.ToList();
        }

        /// <summary>
        /// Example: FalseDiscoveryRate 0.05 with 200 real scores gives cut = 10. With 50 decoys,
        /// the cutoff is the 11th highest decoy score. With 10 or fewer decoys, it is the lowest
        /// decoy score. If cut is 0, it is the highest decoy score. With no decoys, double.MinValue
        /// is returned, so Reduce rejects only scores equal to it.
        /// </summary>
        protected virtual double CalculateScoreCutoff(List<(CrossLinkType, double)> realScores, List<(CrossLinkType, double)> decoyScores)
        {
            double scoreCutoff = double.MinValue;
            if (decoyScores.Any())
            {
                var cut = (int) (FalseDiscoveryRate * realScores.Count);

                //OK there are at least as many decoy scores as results above the cutoff
                // 28 August 2014 - was using > here, but since we generally don't operate
                //               too close to the tails, changing to >=
                if (cut >= decoyScores.Count)
                    scoreCutoff = decoyScores.AsParallel().OrderByDescending(i => i.Item2).Last().Item2;
                else if (cut > 0)
                    scoreCutoff = decoyScores.AsParallel().OrderByDescending(item => item.Item2).Skip(cut).First().Item2;
                else
                    scoreCutoff = decoyScores.AsParallel().OrderByDescending(item => item.Item2).First().Item2;
            }
            return scoreCutoff;
        }
        
        
        /// <summary>
        /// Splits results into real and decoy lists of (link type, score) pairs. The parallel loop
        /// finishes before returning, and the concurrent bags absorb the unordered adds from worker
        /// threads.
        /// </summary>
        protected (List<(CrossLinkType, double)>, List<(CrossLinkType, double)>) ScoreSort(IEnumerable<RunResult> runResults, Func<RunResult, double> scoreSelector)
        {
            var decoyScores = new System.Collections.Concurrent.ConcurrentBag<(CrossLinkType, double)>();
            var realScores = new System.Collections.Concurrent.ConcurrentBag<(CrossLinkType, double)>();

            // Assume synchronous.
            Parallel.ForEach(runResults, new ParallelOptions {MaxDegreeOfParallelism = GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable},
                (rr) =>
                {
                    if (rr.Decoy)
                        decoyScores.Add((rr.LinkedPeptide.Type, scoreSelector(rr)));
                    else
                        realScores.Add((rr.LinkedPeptide.Type, scoreSelector(rr)));
                });

            // The default tuple ordering compares the link type before the score. Callers
            // therefore do not rely on it as a score order: AddQValues counts, and
            // CalculateScoreCutoff sorts again by score.
            return (realScores.OrderBy(s => s).ToList(), decoyScores.OrderBy(s => s).ToList());
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }
    }
}
