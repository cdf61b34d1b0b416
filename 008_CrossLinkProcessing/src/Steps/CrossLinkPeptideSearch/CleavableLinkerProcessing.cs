/*
 * Builds the fragment list for a run's linked peptide through the cleaved-linker utility and
 * records on the run result how many fragments are possible, in total and per peptide.
 */
using CrossLink.Core.Domain;
using CrossLink.Core.Utility;
using SelvaTor.Core.Domain;
using Microsoft.Practices.Prism.PubSubEvents;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    /// <summary>
    /// Default cross-linker processor
    /// </summary>
    public class CleavableLinkerProcessing : DefaultProcessor
    {
        [ImportingConstructor]
        public CleavableLinkerProcessing(IEventAggregator agg) : base(agg) { Name = "Cleavable XL Processor"; }
        public override List<CrossLinkFragment> GenerateFragments(IRun r, RunResult rr)
        {

            // The third argument is true only when more than one fragmentation event is allowed: 2
            // gives true, 1 gives false.
            List<CrossLinkFragment> frags = CrossLinkUtility.GetCleavedLinkerFragments(rr.LinkedPeptide, r.Source.MS2FragmentationMethods, NumFragEventsAllowed > 1, SearchNeutralLossFragments, DenoiseSpectra).ToList();
            rr.NumPossibleFragments = frags.Count;
            rr.NumPossibleFragmentsAlpha = frags.Count(item => item.IsAlphaFragment);
            // With no beta peptide, or one sharing the alpha's Id, the beta count copies the alpha
            // count.
            if (rr.LinkedPeptide.BetaPeptide == null || rr.LinkedPeptide.AlphaPeptide.Id == rr.LinkedPeptide.BetaPeptide.Id)
            {
                rr.NumPossibleFragmentsBeta = rr.NumPossibleFragmentsAlpha;
            }
            else
            {
                rr.NumPossibleFragmentsBeta = frags.Count(item => item.IsBetaFragment);
            }

            return frags;
        }
    }
}
