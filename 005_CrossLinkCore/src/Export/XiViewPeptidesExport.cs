/*
 * Writes the unique residue-peptide pairs of a Result as one CrossLinkSite per line, in 12 columns
 * that match Header. Export filters Result.UniqueResiduePeptidePairs by q, decoy and validity and
 * hands them to the base WriteToFile. Record fills each line from the site's linked peptide, its
 * proteins and its score. MEF exposes one shared instance under three contracts.
 */
using CrossLink.Core.Domain;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<CrossLinkSite>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class XiViewPeptidesExport : BaseExport<CrossLinkSite>
	{
		[ImportingConstructor]
		public XiViewPeptidesExport() : base(",", ";", "\n")
		{
			Name = "XiView-IMProv";
		}

		public override string Description
		{
			get
			{
				return "XiView friendly IMProv style results (upp+urp hybrid formatted records aggregated with lower complexity in mind).";
			}
		}
		public override string Header
		{
			get
			{
				return
				string.Join(AttributeDelimiter,
					"peptide1",
					"peptide2",
					"start1",
					"start2",
					"link1",
					"link2",
					"protein1",
					"protein2",
					"decoy1",
					"decoy2",
					"score",
					"passthreshold"
					);
			}
		}

		/// <summary>
		/// Link positions have one added: a FirstSite of 4 is written as 5. A negative SecondSite
		/// is written as -1, while a SecondSite of 0 becomes 1. A missing beta peptide gives an
		/// empty sequence, a start of -1 and false for decoy2.
		/// </summary>
		public override string Record(CrossLinkSite site)
		=> string.Join(AttributeDelimiter,
			site.LinkedPeptide.AlphaPeptide.Sequence,
			site.LinkedPeptide.BetaPeptide?.Sequence ?? "",
			site.LinkedPeptide.AlphaPeptide.AminoAcidStart,
			site.LinkedPeptide.BetaPeptide?.AminoAcidStart ?? -1,
			site.FirstSite + 1,
			site.SecondSite >= 0 ? site.SecondSite + 1 : -1,
			"\"" + site.FirstSiteProtein?.Name + "\"",
			"\"" + site.SecondSiteProtein?.Name + "\"",
			site.LinkedPeptide.AlphaPeptide.IsDecoy,
			site.LinkedPeptide.BetaPeptide?.IsDecoy ?? false,
			site.SiteScore,
			site.IsValid);

		/// <summary>
		/// Only sites with Q strictly below qThreshold pass. Decoy status comes from the linked
		/// peptide, and decoys and sites that are not IsValid are removed only when their flags are
		/// set.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.UniqueResiduePeptidePairs.Where(s => s.Q < qThreshold && (!removeDecoys || !s.LinkedPeptide.IsDecoy) && (!removeRejects || s.IsValid)), path);
	}
}
