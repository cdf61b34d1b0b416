/*
 * Scores one chunk of proteins in two parallel passes that must run in order. The first pass
 * matches every MS2 spectrum against the chunk's fragment index and fills the two shared hit maps.
 * The second pass reads those maps and the shared peak cache to count each peptide's fragment hits
 * per retention time. It then scores those counts and queues passing peptides per retention time
 * in storageMap. Peptide ids come from the shared nextPeptideID counter, so they stay unique
 * across threads and chunks.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Utility;
using SelvaTor.Core.Performance;
using SelvaTor.Processing;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    public partial class DirectProteinFragmentSearch
    {
        /// <summary>
        /// A peptide's hits at one retention time are summed over all six series.
        /// </summary>
        private static readonly ReductionIonType[] FragmentSeries =
        {
            ReductionIonType.A, ReductionIonType.B, ReductionIonType.C,
            ReductionIonType.X, ReductionIonType.Y, ReductionIonType.Z
        };

        /// <summary>
        /// Searches one chunk of proteins: indexes their fragments, matches every MS2 spectrum of
        /// the run against the index (peaks are picked once and cached for later chunks), then
        /// scores each peptide of the chunk at every retention time where its fragments were seen
        /// and queues those that pass the E-threshold, per retention time, in storageMap.
        /// </summary>
        protected virtual void ChunkedReduce(BackgroundWorker worker, int chunkNumber, int numChunks, List<Protein> chunk, int peptideCount,
            ConcurrentIsoformSquashMap squasher, ConcurrentDictionary<double, PeptideEValuePriorityQueueWrapper> storageMap, IRun run, MSDataTools ms2Tools, CrossLinker xl)
        {
            var idProteinMap = chunk.ToDictionary(p => p.Id, p => p);
            var fragIndex = BuildFragmentIndex(worker, run, xl, chunk, chunkNumber, numChunks);
            var fragHitMap = new FragmentHitMap(chunk.Count);
            var fragTopNHitMap = new FragmentHitMap(chunk.Count);
            // Max throws if ChargeStates is empty.
            int maxFragCharge = ChargeStates.Max();

            var rts = run.Source.GetRetentionTimes(MS2ExtractionSettings);
            int done = 0;
            // The progress percentage uses integer division: 37 of 200 spectra gives 3700/200 =
            // 18.
            Parallel.ForEach(rts, GlobalPerformanceSettings.Default.PForOptions, (rt, state) =>
            {
                if (worker.CancellationPending)
                {
                    // Stop prevents new iterations, but iterations already running still finish.
                    state.Stop();
                    return;
                }
                ProcessSpectrum(run, xl, rt, ms2Tools, fragIndex, fragHitMap, fragTopNHitMap, maxFragCharge, idProteinMap);
                worker.ReportProgress(100 * Interlocked.Increment(ref done) / rts.Count, $"[{chunkNumber}/{numChunks}]: Matching spectra ({done}/{rts.Count})");
            });
            if (worker.CancellationPending)
            {
                // A cancelled chunk adds nothing to storageMap.
                return;
            }

            var peptides = GetIndividualPeptidesForCrossLinking(chunk, run.Experiment.AminoAcidModifications.Where(item => item.Type == AminoAcidModificationRuleType.Static), false, false).ToList();
            // One tolerance, taken at mass 1000, is used for every peptide whatever its mass.
            var tolerance = ms2Tools.MassSelector.GetMZToleranceForMass(1000);
            var methods = run.Source.MS2FragmentationMethods;
            Parallel.ForEach(peptides, GlobalPerformanceSettings.Default.PForOptions, peptide =>
            {
                // An ambiguous sequence is searched once, through the first peptide that carries it.
                if (SquashIsoformPeptides && squasher.TryGetValue(peptide.Sequence, out var isoforms)
                    && (isoforms[0].Protein.Id != peptide.Protein.Id || isoforms[0].AminoAcidStart != peptide.AminoAcidStart))
                {
                    return;
                }
                // The id is taken before the hit check, so peptides without hits still use up an
                // id. A decoy stores its id negated, so id 5 becomes -5.
                var id = Interlocked.Increment(ref nextPeptideID);
                peptide.Id = peptide.IsDecoy ? -id : id;

                var hitsPerRT = new Dictionary<double, int>();
                foreach (var series in FragmentSeries)
                {
                    foreach (var rt in fragHitMap.GetHitsForPeptide(peptide.Protein.Id, peptide.AminoAcidStart, peptide.AminoAcidStop, series))
                    {
                        // For a new retention time n stays 0, so the first hit stores 1.
                        hitsPerRT.TryGetValue(rt, out var n);
                        hitsPerRT[rt] = n + 1;
                    }
                }
                if (hitsPerRT.Count == 0)
                {
                    return;
                }

                // Only ions with a nonzero ionNumber count as possible fragments.
                int possible = peptide.GenerateFragmentIonMasses(methods, false, false).Count(t => t.ionNumber != 0);
                foreach (var kvp in hitsPerRT)
                {
                    // Summing over series can exceed the possible count, so the hits are capped:
                    // 14 hits with 12 possible gives 12.
                    var match = new ReductionScoringTuple(possible, System.Math.Min(kvp.Value, possible), _peakCache[kvp.Key].Item2.Count);
                    var (passes, percentE) = PassesEThreshold(match, peptideCount, tolerance);
                    if (passes)
                    {
                        // Each retention time gets one queue, created on first use and sized by
                        // TopN.
                        storageMap.GetOrAdd(kvp.Key, _ => new PeptideEValuePriorityQueueWrapper(CrossLinkGenerator.TopN)).Add(peptide, percentE);
                    }
                }
            });
        }
    }
}
