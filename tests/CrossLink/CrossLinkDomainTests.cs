using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using CrossLink.Core.Domain;
using CrossLink.Core.Export;
using CrossLink.Processing.Steps.Scoring;
using ObriRia.Core.Domain;
using Xunit;

namespace SelvaTor.Tests.CrossLink
{
    public class CrossLinkDomainTests
    {
        /// <summary>
        /// A target peptide linked to the decoy peptide at the mirrored place of the same protein
        /// (residues 3-9 of 20 mirror 12-18) is a homotypic inter-protein link; a decoy protein and
        /// its target form an obligate interaction, also as the proteins of a residue pair.
        /// </summary>
        [Fact]
        public void DecoyOfTheSameProtein_IsHomotypicAndObligate()
        {
            var target = new Protein { Id = 1, Name = "P", Sequence = "GSGKLVNEAFKTRWYEDHRA" };
            var decoy = new Protein { Id = -1, Name = "DECOY_P", Sequence = "ARHDEYWRTKFAENVLKGSG", IsDecoy = true };
            var t = new Peptide { Protein = target, Sequence = "GKLVNE", AminoAcidStart = 3, AminoAcidStop = 8 };
            var d = new Peptide { Protein = decoy, Sequence = "RTKFAEN", AminoAcidStart = 12, AminoAcidStop = 18 };
            var linker = CrossLinkSearchFixture.Dss();

            var xl = new CrossLinkPeptide(t, d, linker, linker.BoundMasses[0], 3, CrossLinkType.CrossLinked);

            Assert.True(xl.IsHomotypicInterLink);
            Assert.True(xl.InterProteinStatus);
            Assert.True(new PPI { A = new UniqueProtein(decoy), B = new UniqueProtein(target) }.IsObligate);
            Assert.True(new UniqueResiduePair { FirstSiteProtein = decoy, SecondSiteProtein = target }.IsObligate);
        }

        /// <summary>
        /// A fragment without a tertiary modification has a loss only where one of its ions has;
        /// a water or ammonia loss as tertiary modification is flagged as such.
        /// </summary>
        [Fact]
        public void NeutralLossFlags_FollowTheTertiaryModification()
        {
            var ion = new FragmentIon { Sequence = "GKLVNE" };

            Assert.False(new CrossLinkFragment(null, ion, null, null, null, 1, CrossLinkType.Free).NeutralLoss);
            Assert.True(new CrossLinkFragment(null, ion, null, null, null, 1, CrossLinkType.Free, MassModification.H2OLoss).H2OLoss);
            Assert.True(new CrossLinkFragment(null, ion, null, null, null, 1, CrossLinkType.Free, MassModification.NH3Loss).NH3Loss);
        }

        /// <summary>
        /// The XiView sites formatter is offered as a residue-pair formatter, not as a site
        /// formatter, and writes a pair whose proteins are not set.
        /// </summary>
        [Fact]
        public void XiViewSitesExport_IsAResiduePairFormatter_AndWritesAPairWithoutProteins()
        {
            var container = new CompositionContainer(new TypeCatalog(typeof(XiViewSitesExport), typeof(XiViewPeptidesExport)));

            Assert.IsType<XiViewPeptidesExport>(Assert.Single(container.GetExportedValues<IExportFormatter<CrossLinkSite>>()));
            var formatter = Assert.IsType<XiViewSitesExport>(Assert.Single(container.GetExportedValues<IExportFormatter<UniqueResiduePair>>()));
            Assert.Equal("5,9,\"\",\"\",False,False,2", formatter.Record(new UniqueResiduePair { FirstSiteAbsolute = 5, SecondSiteAbsolute = 9, Score = 2 }));
        }

        /// <summary>
        /// A run result without sites is left out of a peptide pair's weighed sites.
        /// </summary>
        [Fact]
        public void WeighedSites_SkipARunResultWithoutSites()
        {
            Assert.Empty(new RunResultGroup(new[] { new RunResult() }).WeighedSites);
        }

        /// <summary>
        /// Under a culture with a decimal comma a summary row still has one field per header column.
        /// </summary>
        [Fact]
        public void SummaryRow_LinesUpWithTheHeader_UnderADecimalComma()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var row = new SummarySeries { AggregationGroup = "CSM", MatchType = "CSM", MatchCategory = "Overall", BaselineFDR = 0.05, RealizedFDR = 0.0125 }.Record(",");
                Assert.Equal(SummarySeries.Header.Count, row.Split(',').Length);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
