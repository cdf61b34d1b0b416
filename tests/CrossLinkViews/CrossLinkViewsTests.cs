/*
 * Three unit tests build domain objects directly and check view-model behaviour. The results list
 * keeps only cross-linked matches. The mass-accuracy plot labels its score units from the run
 * result's scores. Setting a site's validity through its wrapper changes the site and flags it as
 * set by hand.
 */
using System;
using CrossLink.Core.Domain;
using CrossLink.Modules.Results.Views;
using CrossLink.Modules.Validation;
using CrossLink.Modules.Validation.Controls;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.CrossLinkViews
{
    /// <summary>
    /// The parts of the cross-link results (006) and manual validation (007) view models whose
    /// types stay clear of WPF.
    /// </summary>
    public class CrossLinkViewsTests
    {
        /// <summary>
        /// These two helpers give the two kinds of match the tests mix. Free is a lone peptide
        /// typed Free. Linked pairs it with a second peptide through a DSS modification and is
        /// typed CrossLinked.
        /// </summary>
        private static CrossLinkPeptide Free() =>
            new CrossLinkPeptide(new Peptide { Sequence = "LVNEVTEFAKTR" }, null, null, null, 2, CrossLinkType.Free);

        private static CrossLinkPeptide Linked() =>
            new CrossLinkPeptide(new Peptide { Sequence = "LVNEVTEFAKTR" }, new Peptide { Sequence = "SLHTLFGDKLR" }, null,
                new MassModification("DSS", "C8H10O2"), 3, CrossLinkType.CrossLinked);

        [Fact]
        public void ResultsListShowsOnlyLinkedMatches()
        {
            var result = new Result();
            // One match of each kind goes in, so the filter has something to drop.
            result.RunResults.Add(new RunResult(null, Free()));
            result.RunResults.Add(new RunResult(null, Linked()));

            var viewModel = new CrossLinkResultsViewModel(result, new EventAggregator());

            // Assert.Single fails if the free match is also shown, or if the linked one is
            // missing.
            var shown = Assert.Single(viewModel.CrossLinkResults);
            Assert.Equal(CrossLinkType.CrossLinked, shown.Type);
            Assert.True(shown.IsCrossLinked);
        }

        [Fact]
        public void ScoreUnitsTellLogEValuesFromLogits()
        {
            var result = new Result();
            // Score is ln(0.01) ≈ -4.6, the log of ProbabilisticScore. The second case changes
            // only Score, to 2.5, and builds a fresh view model over the same result.
            var runResult = new RunResult(null, Linked()) { ProbabilisticScore = 0.01, Score = Math.Log(0.01) };
            result.RunResults.Add(runResult);
            Assert.Equal("-ln(E)", new MassAccuracyPlotVM(result).ScoreUnits);

            runResult.Score = 2.5;
            Assert.Equal("logits", new MassAccuracyPlotVM(result).ScoreUnits);
        }

        [Fact]
        public void SiteValidityEditIsAManualDecision()
        {
            var site = new CrossLinkSite(Linked(), 9, 8) { IsValid = true };

            // The wrapper is thrown away at once, and the assertions read the underlying site. The
            // edit must therefore write through to it.
            new CrossLinkSiteWrapper(site).IsValid = false;

            Assert.False(site.IsValid);
            Assert.True(site.IsValidManuallySet);
        }
    }
}
