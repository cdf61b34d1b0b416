/*
 * Buckets run results that share the same linked-peptide identity, then splits each bucket into
 * retention-time clusters and yields one RunResultGroup per cluster. The identity is a text key
 * from GetRunResultGroupKey, and the clustering is left to GroupUtility.GroupBySlidingAverage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossLink.Core.Domain;
using SelvaTor.Core.Utility;

namespace CrossLink.Core.Utility
{
    public static class ResultUtility
    {
        public static IEnumerable<RunResultGroup> GetGroupedPeptidesByRT(IEnumerable<RunResult> rawFeatures, double rtTolerance)
        {
            // This is an iterator, so no results are bucketed until the caller enumerates it.
            var groupedResults = new Dictionary<string, List<RunResult>>();
            foreach (var runResult in rawFeatures)
            {
                string key = GetRunResultGroupKey(runResult);
                List<RunResult> group;
                if (!groupedResults.TryGetValue(key, out group))
                {
                    group = new List<RunResult>();
                    groupedResults.Add(key, group);
                }
                group.Add(runResult);
            }

            foreach (var group in groupedResults.Values)
            {
                // Sorting is needed because the sub-groups come back as index lists into this
                // sorted list, and those indices are mapped back to results below.
                var sortedByRT = group.OrderBy(item => item.BestFragmentRT).ToList();
                var subGroups = GroupUtility.GroupBySlidingAverage(sortedByRT.Select(item => item.BestFragmentRT).ToList(), rtTolerance);

                foreach (var subGroup in subGroups)
                {
                    yield return new RunResultGroup(subGroup.Select(index => sortedByRT[index]));
                }
            }
        }

        private static string GetRunResultGroupKey(RunResult runResult)
        {
            // The beta parts use ?., so a result with no beta peptide gets empty segments instead
            // of an exception, and its key ends in four underscores after the modifications.
            return string.Format("{0}", runResult.LinkedPeptide.Type) + "_" +
                   runResult.LinkedPeptide.AlphaPeptide.Protein.Name + "_" +
                   runResult.LinkedPeptide.AlphaPeptide.Sequence + string.Format("_{0}", runResult.LinkedPeptide.AlphaPeptide.AminoAcidStart) + string.Format("_{0}", runResult.LinkedPeptide.AlphaPeptide.AminoAcidStop) + "_" +
                   runResult.LinkedPeptide.MassModificationsStringRepresentation + "_" +
                   runResult.LinkedPeptide.BetaPeptide?.Protein.Name + "_" +
                   runResult.LinkedPeptide.BetaPeptide?.Sequence + string.Format("_{0}", runResult.LinkedPeptide.BetaPeptide?.AminoAcidStart) + string.Format("_{0}", runResult.LinkedPeptide.BetaPeptide?.AminoAcidStop);
        }
    }
}
