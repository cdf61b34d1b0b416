/*
 * Groups peptide identifications by peptide and protein, picks one representative per
 * retention-time cluster, and builds SHA-256 identity strings for peptides.
 * GetBestPeptidesSubGroupedByRT relies on GroupPeptideIdentifications for its first split.
 */
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Utility;
using Proteomics.Core.Domain;
using ObriRia.Core.Domain;

namespace Proteomics.Core.Utility
{
    public static class PeptideHelper
    {
        public enum SelectionCriteria
        { BestE, BestMS2Intensity }

        /// <summary>
        /// Lazily yields one identification per RT cluster within each peptide group; on ties the
        /// earliest in RT order wins, because FirstOrDefault scans the sorted list.
        /// </summary>
        public static IEnumerable<PeptideIdentification> GetBestPeptidesSubGroupedByRT(IEnumerable<PeptideIdentification> data, double rtTolerance, SelectionCriteria criteria = SelectionCriteria.BestE)
        {
            var peptideDictionary = GroupPeptideIdentifications(data);

            foreach (var group in peptideDictionary.Values)
            {
                var sortedMS2Group = group.OrderBy(item => item.RT).ToList();
                // The sliding-average grouping returns clusters as indices into sortedMS2Group, so
                // the list must stay in this RT order.
                var result = GroupUtility.GroupBySlidingAverage(sortedMS2Group.Select(item => item.RT).ToList(), rtTolerance);
                foreach (var resultGroup in result)
                {
                    if (criteria == SelectionCriteria.BestE)
                    {
                        // Lower E counts as better, so the identification with the minimum E is
                        // kept.
                        var minE = resultGroup.Select(index => sortedMS2Group[index]).Min(pep => pep.BestPeptideSpectrumMatch.E);
                        yield return resultGroup.Select(index => sortedMS2Group[index]).FirstOrDefault(pep => pep.BestPeptideSpectrumMatch.E == minE);
                    }
                    else if (criteria == SelectionCriteria.BestMS2Intensity)
                    {
                        // Here the identification with the highest total MS2 intensity is kept
                        // instead.
                        var maxIntensity = resultGroup.Select(index => sortedMS2Group[index]).Max(pep => pep.BestPeptideSpectrumMatch.MS2TotalIntensity);

                        yield return resultGroup.Select(index => sortedMS2Group[index]).FirstOrDefault(pep => pep.BestPeptideSpectrumMatch.MS2TotalIntensity == maxIntensity);
                    }
                }
            }
        }

        public static IDictionary<string, List<PeptideIdentification>> GroupPeptideIdentifications(IEnumerable<PeptideIdentification> data)
        {
            var peptideDictionary = new Dictionary<string, List<PeptideIdentification>>();
            foreach (var ms2 in data)
            {
                // The key leaves out modifications, so forms that differ only in modification
                // share a group.
                string uniqueKey = string.Format("{0}_{1}_{2}_{3}_{4}", ms2.Peptide.Sequence, ms2.Peptide.Charge, ms2.Peptide.AminoAcidStart, ms2.Peptide.AminoAcidStop, ms2.Peptide.Protein.Name);
                if (!peptideDictionary.TryGetValue(uniqueKey, out List<PeptideIdentification> group))
                {
                    group = new List<PeptideIdentification>();
                    peptideDictionary.Add(uniqueKey, group);
                }
                group.Add(ms2);
            }
            return peptideDictionary;
        }

        public static string GetPeptideUniqueHash(Peptide peptide)
        {
            // Nesting the protein hash means the same peptide on a different protein, or on a
            // decoy, gets a different hash.
            return CryptoUtility.Sha256(string.Join("_", GetProteinUniqueHash(peptide.Protein), peptide.Sequence, peptide.Charge, peptide.AminoAcidStart, peptide.AminoAcidStop, peptide.ElementalModification));
        }

        /// <summary>
        /// Works like the overload above, but uses a caller-supplied modification string in place
        /// of ElementalModification.
        /// </summary>
        public static string GetPeptideUniqueHash(Peptide peptide, string modifications)
        {
            return CryptoUtility.Sha256(string.Join("_", GetProteinUniqueHash(peptide.Protein), peptide.Sequence, peptide.Charge, peptide.AminoAcidStart, peptide.AminoAcidStop, modifications));
        }

        private static string GetProteinUniqueHash(Protein protein)
        {
            // IsDecoy is included so that a target and a decoy with the same name and sequence
            // hash differently.
            return CryptoUtility.Sha256(string.Join("_", protein.Name, protein.Sequence, protein.IsDecoy));
        }
    }
}
