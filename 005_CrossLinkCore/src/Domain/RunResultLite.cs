/*
 * Holds one cross-linked peptide result for a run: its retention time window, fragment retention
 * times and decision status.
 */
using System.Collections.Generic;

namespace CrossLink.Core.Domain
{
    public class RunResultLite : ILinkedPeptideContainer
    {
        public RunResultLite() { }
        public CrossLinkPeptide LinkedPeptide { get; set; }
        public List<double> FragmentRetentionTimes { get; set; }
        /// <summary>
        /// Throws if LinkedPeptide is null.
        /// </summary>
        public bool HasBeta => LinkedPeptide.BetaPeptide != null;
        public double RT { get; set; }
        public double StartRT { get; set; }
        public double EndRT { get; set; }
        public RunResultDecisionStatus DecisionStatus { get; set; }
    }
}
