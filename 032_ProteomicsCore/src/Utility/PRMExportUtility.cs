/*
 * Selects and groups peptide identifications for PRM export by retention time. GatherPRMExportData
 * aligns the chosen identifications, indexes each aligned peptide by retention time together with
 * its best-scoring identification, and keeps the top-scoring few in each time bin.
 * CalculateSequenceCoverages turns that bin map into per-protein coverage. BinPeptides separately
 * packs identifications into overlapping elution windows with a cap on peptides per window, and
 * recurses on whatever did not fit.
 */
using SelvaTor.Core;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using Proteomics.Core.Domain;
using Proteomics.Processing.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Domain.Alignment;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Core.Utility;

namespace Proteomics.Core.Utility
{
    public static class PRMExportUtility
    {
        public static Dictionary<double, List<(PeptideLight, PeptideIdentification)>> GatherPRMExportData(List<PeptideIdentification> selectedPIDs, List<PeptideIdentification> keyPeptides,  double binSize = 0.25, int maxPrecursorsPerBin = 3)
        {
            var proteins = selectedPIDs.Select(pid => pid.Peptide.Protein).DistinctBy(p => p.Name).ToList();
            var plDB = new RTAlignmentMap<PeptideIdentification, PeptideIdentificationLightFactory>(selectedPIDs, keyPeptides);
            // Each index entry carries the peptide together with its highest-scoring
            // identification, so the per-bin ranking below can sort by that score.
            var peptideHashIndex = plDB.PeptideLights.Select(p => new ValueTuple<double, (PeptideLight, PeptideIdentification)>(p.IndexedRT, (p, plDB.GetBestScore(p)))); //indexing by RT
            var index = new HashMassIndex<(PeptideLight, PeptideIdentification)>(peptideHashIndex, binSize);

            var result = new Dictionary<double, List<(PeptideLight, PeptideIdentification)>>();
            foreach (var bin in index.Bins)
            {
                // Sorting by score in descending order puts the best identifications first, so the
                // loop below takes the top ones.
                var items = bin.Item2.Select(t => t).OrderByDescending(t => t.Item2.Score).ToList();
                // With the default cap of 3, a bin of 5 yields its 3 best and a bin of 2 yields
                // both.
                var maxPeptideCount = Math.Min(maxPrecursorsPerBin, bin.Item2.Count); // select only top x peptides, if bin has less than x peptides than bin.Item2.Count
                var selected = new List<(PeptideLight, PeptideIdentification)>(maxPeptideCount);
                for (var i = 0; i < maxPeptideCount; i++)
                {
                    selected.Add(items[i]);
                }
                result.Add(bin.Item1, selected);
            }

            return result;
        }

        /// <summary>
        /// Among all identifications mapped to the peptide, returns the one with the highest score;
        /// First throws if that list is empty.
        /// </summary>
        private static PeptideIdentification GetBestScore(this RTAlignmentMap<PeptideIdentification, PeptideIdentificationLightFactory> db, PeptideLight p)
        {
            //check if pid lists peptide and return the highest score for it
            return db.PeptidePIDs[p].OrderByDescending(pid => pid.Score).First();
        }

        public static Dictionary<Protein, double> CalculateSequenceCoverages(Dictionary<double, List<(PeptideLight, PeptideIdentification)>> result, List<Protein> proteinsToQuantify)
        {
            // Every requested protein starts at 0.0, so proteins with no exported peptide still
            // appear; proteins found only in the bins are added by the indexer assignment below.
            var proteinCoverages = proteinsToQuantify.ToDictionary(p => p, p => 0.0);
            foreach (var proteinGroup in result.Values.SelectMany(ts => ts).GroupBy(t => t.Item2.Peptide.Protein))
            {
                // Keeps one peptide per distinct sequence, taking the first one seen.
                var peptides = proteinGroup.GroupBy(t => t.Item2.Peptide.Sequence).Select(g => g.First().Item2.Peptide);
                proteinCoverages[proteinGroup.Key] = ProteinUtility.CalculateProteinSequenceCoverage(proteinGroup.Key, peptides);
            }
            return proteinCoverages;
        }

        /// <summary>
        /// Walks identifications in StartRT order. A window grows while each new start lies within
        /// minWindowSize of its minimum and it holds fewer than maxIonsPerBin peptides; otherwise
        /// it is closed at the new start, and peptides still eluting carry over into the next
        /// window. Peptides that fit nowhere are deferred to a recursive call, and each pass adds
        /// one dictionary. Example with a cap of 5 and 0.1: A 10.0–10.5 and B 10.05–10.6 form
        /// [10.0,10.6]. C 10.3–10.8 then closes that window as [10.0,10.3] {A,B} and opens
        /// [10.3,10.8] {A,B,C}.
        /// </summary>
        public static IList<IDictionary<Range, IList<PeptideIdentification>>> BinPeptides(IEnumerable<PeptideIdentification> runResults, double elutionWidth = 0.5, int maxIonsPerBin = 5, double minWindowSize = 0.1)
        {
            var result = new List<IDictionary<Range, IList<PeptideIdentification>>>();
            bool unbinnedTransitionPresent = false;
            var unbinnedPeptideList = new List<PeptideIdentification>();
            var transitionGroupsAtWindow = new Dictionary<Range, IList<PeptideIdentification>>();

            Range currentWindow = null;
            IList<PeptideIdentification> currentPeptides = null;
            foreach (var peptide in runResults.OrderBy(rr => rr.StartRT))
            {
                double currentMinRT = peptide.StartRT;
                double currentMaxRT = peptide.EndRT;
                if (currentWindow == null)
                {
                    currentWindow = new Range(currentMinRT, currentMaxRT);
                    currentPeptides = new List<PeptideIdentification>() { peptide };
                }
                else
                {
                    // A start more than minWindowSize past the window minimum forces a new window
                    // rather than extending this one.
                    if (Math.Abs(currentWindow.Minimum - currentMinRT) > minWindowSize)
                    {
                        // Peptides eluting past the new start overlap both windows and are copied
                        // into a new list for the next window, so the closed window's list stays
                        // unchanged.
                        IList<PeptideIdentification> borderPeptides = currentPeptides.Where(item => item.EndRT > currentMinRT).ToList();
                        if (borderPeptides.Count < maxIonsPerBin)
                        {
                            currentWindow = new Range(currentWindow.Minimum, currentMinRT);
                            transitionGroupsAtWindow.Add(currentWindow, currentPeptides);

                            borderPeptides.Add(peptide);
                            currentWindow = new Range(currentMinRT, currentMaxRT);
                            currentPeptides = borderPeptides;
                        }
                        else
                        {
                            // Too many overlapping peptides to open a window here, so this peptide
                            // waits for the next pass.
                            unbinnedTransitionPresent = true;
                            unbinnedPeptideList.Add(peptide);
                        }
                    }
                    else if (currentPeptides.Count < maxIonsPerBin)
                    {
                        currentWindow = new Range(currentWindow.Minimum, currentMaxRT);
                        currentPeptides.Add(peptide);
                    }
                    else
                    {
                        unbinnedTransitionPresent = true;
                        unbinnedPeptideList.Add(peptide);
                    }
                }
            }
            // The window still open when the loop ends has not been stored yet; empty input yields
            // one empty dictionary.
            if (currentWindow != null && currentPeptides != null) transitionGroupsAtWindow.Add(currentWindow, currentPeptides);

            // Each call bins at least its first peptide, so the deferred list shrinks and the
            // recursion ends.
            result.Add(transitionGroupsAtWindow);

            //recursive functionality to readjust the windows
            return !unbinnedTransitionPresent ? 
                 result : result.Concat(BinPeptides(unbinnedPeptideList,elutionWidth, maxIonsPerBin, minWindowSize)).ToList();
        }
    }
}
