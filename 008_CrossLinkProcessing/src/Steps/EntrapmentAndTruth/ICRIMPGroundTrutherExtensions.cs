/*
 * Labels each element of a result with a confusion tag in its Notes by combining decoy status, the
 * annotator's truth verdict, and whether the element was accepted or valid. Six parallel passes
 * run in turn over run results, unique peptide pairs, residue-peptide pairs, linked residue pairs,
 * unique proteins and protein interactions. Each pass sets only Notes and asks the annotator for a
 * verdict, so the annotator must already hold its ground truth.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;
using ObriRia.Core.Domain;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Steps.EntrapmentAndTruth
{
    public static class ICRIMPGroundTrutherExtensions
    {
        /// <summary>
        /// Call this method after the ground truther has been created to 
        /// label the result elements.
        /// </summary>
        public static void LabelResults(this IEntrapmentDatabaseAnnotator gt, Result res)
        {
            // Decoys are checked before the annotator, so the ground truth is never consulted for
            // them. For targets the tag pairs the verdict with the decision: true and accepted
            // gives True+, true and rejected False-, false and accepted False+, false and rejected
            // True-.
            Parallel.ForEach(res.RunResults, GlobalPerformanceSettings.Default.PForOptions, rr =>
            {
                string label;
                if (rr.Decoy)
                {
                    label = rr.DecisionStatus == RunResultDecisionStatus.Accepted ? "Decoy+" : "Decoy-";
                }
                else if (gt.IsTrue(rr))
                {
                    label = rr.DecisionStatus == RunResultDecisionStatus.Accepted ? "True+" : "False-";
                }
                else
                {
                    label = rr.DecisionStatus == RunResultDecisionStatus.Accepted ? "False+" : "True-";
                }

                // Every cross-link site of the run result inherits its tag, replacing any label
                // the site already had.
                rr.Notes = label;
                foreach (CrossLinkSite x in rr.CrossLinkSites)
                    x.Notes = label;
            });

            // Peptide pairs and the later aggregates use IsValid in place of the run result's
            // decision status to mean accepted.
            Parallel.ForEach(res.UniquePeptidePairs, GlobalPerformanceSettings.Default.PForOptions, upp =>
            {
                if (upp.Decoy)
                {
                    upp.Notes = upp.IsValid ? "Decoy+" : "Decoy-";
                }
                else if (gt.IsTrue(upp))
                {
                    upp.Notes = upp.IsValid ? "True+" : "False-";
                }
                else
                {
                    upp.Notes = upp.IsValid ? "False+" : "True-";
                }
            });

            // Decoy status comes from the linked peptide here, not from a Decoy property on the
            // pair itself.
            Parallel.ForEach(res.UniqueResiduePeptidePairs, GlobalPerformanceSettings.Default.PForOptions, urp =>
            {
                if (urp.LinkedPeptide.IsDecoy)
                {
                    urp.Notes = urp.IsValid ? "Decoy+" : "Decoy-";
                }
                else if (gt.IsTrue(urp))
                {
                    urp.Notes = urp.IsValid ? "True+" : "False-";
                }
                else
                {
                    urp.Notes = urp.IsValid ? "False+" : "True-";
                }
            });

            Parallel.ForEach(res.UniqueLinkedResiduePairs, GlobalPerformanceSettings.Default.PForOptions, urp =>
            {
                if (urp.Decoy)
                {
                    urp.Notes = urp.IsValid ? "Decoy+" : "Decoy-";
                }
                else if (gt.IsTrue(urp))
                {
                    urp.Notes = urp.IsValid ? "True+" : "False-";
                }
                else
                {
                    urp.Notes = urp.IsValid ? "False+" : "True-";
                }
            });

            Parallel.ForEach(res.UniqueProteins, GlobalPerformanceSettings.Default.PForOptions, protein =>
            {
                if (protein.Protein.IsDecoy)
                {
                    protein.Notes = protein.IsValid ? "Decoy+" : "Decoy-";
                }
                else if (gt.IsTrue(protein))
                {
                    protein.Notes = protein.IsValid ? "True+" : "False-";
                }
                else
                {
                    protein.Notes = protein.IsValid ? "False+" : "True-";
                }
            });

            // Plain, homo and hetero interactions are tagged in one pass over their concatenation.
            var allIntra = res.ProteinProteinInteractions.Concat(res.HomoProteinInteractions).Concat(res.HeteroProteinInteractions);
            Parallel.ForEach(allIntra, GlobalPerformanceSettings.Default.PForOptions, ppi =>
            {
                // An interaction counts as decoy when either side is; a missing B side, or a B
                // with no protein, reads as not decoy, and the early return skips the truth
                // lookup.
                if (ppi.A.Protein.IsDecoy || (ppi.B?.Protein?.IsDecoy ?? false))
                {
                    ppi.Notes = ppi.IsValid ? "Decoy+" : "Decoy-";
                    return;
                }

                if (gt.IsTrue(ppi))
                {
                    ppi.Notes = ppi.IsValid ? "True+" : "False-";
                }
                else
                {
                    ppi.Notes = ppi.IsValid ? "False+" : "True-";
                }
            });
        }
    }
}
