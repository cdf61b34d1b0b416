/*
 * Writes every run result of a Result, one spectrum match per line, in 16 columns that follow
 * Header. Record picks one cross-link site per run result for the two link positions and derives a
 * delta score from RelativeShareScore. Export does no filtering, so the decoy, reject and q
 * arguments do not change its output. MEF shares one instance under three contracts.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Extensions;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<RunResult>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class XiFDRExport : BaseExport<RunResult>
	{
		[ImportingConstructor]
		public XiFDRExport(): base(",", ";", "\n")
        {
			Name = "XiFDR Spectrum Matches";
		}

        public override string Description
		{
			get
			{
				return "XiFDR friendly spectrum matches export";
			}
		}

		/// <summary>
		/// This auto-property has no initializer and no setter, so it always reads false.
		/// </summary>
		public override bool RequiresAggregation { get; }

		public override string Header
		{
			get
			{
				return
				string.Join(AttributeDelimiter,
					"run",
					"peptide1",
					"peptide2",
					"precursor charge",
					"crosslinker",
					"start1",
					"start2",
					"link1",
					"link2",
					"protein1",
					"protein2",
					"decoy1",
					"decoy2",
					"score",
					"delta score",
					"decision"
					);
			}
		}

		/// <summary>
		/// Link positions come from the highest-scoring valid site, or from the highest-scoring
		/// site of all when none is valid; with no sites both positions are -1.
		/// </summary>
		public override string Record(RunResult rr)
		{
			// Because `?? false` binds tighter than `? :`, a null CrossLinkSites reads as empty
			// and leaves s null.
			var s = rr.CrossLinkSites?.Any() ?? false ? rr.CrossLinkSites.WhereOrFallback(t => t.IsValid, sites => sites).OrderByDescending(x => x.SiteScore).First() : null;
			// The crosslinker column is "unbound" when there is no MassModification; otherwise it
			// is the experiment's cross-linker name. A missing beta peptide gives an empty
			// sequence, a start of -1, empty quotes for protein2 and false for decoy2. The delta
			// score reduces to (1 - RelativeShareScore) * Score: with a share of 0.25 and a score
			// of 20, (1 + 0.75) * 20 - 20 = 15.
			return
			string.Join(AttributeDelimiter,
				rr.Run.Source.Identifier,
				rr.LinkedPeptide.AlphaPeptide.Sequence,
				rr.LinkedPeptide.BetaPeptide?.Sequence ?? "",
				rr.Charge,
				rr.LinkedPeptide.MassModification == null ? "unbound": rr.Run.Experiment.CrossLinker.Name,
				rr.LinkedPeptide.AlphaPeptide.AminoAcidStart,
				rr.LinkedPeptide.BetaPeptide?.AminoAcidStart ?? -1,
				s != null ? s.FirstSiteAbsolute : -1,
				s != null ? s.SecondSiteAbsolute : -1,
				"\"" + rr.LinkedPeptide.AlphaPeptide.Protein.Name + "\"",
				"\"" + rr.LinkedPeptide.BetaPeptide?.Protein?.Name + "\"",
				rr.LinkedPeptide.AlphaPeptide.IsDecoy,
				rr.LinkedPeptide.BetaPeptide?.IsDecoy ?? false,
				rr.Score,
				(1d + (1d - rr.RelativeShareScore)) * rr.Score - rr.Score,
				rr.IsValid
				);
		}

		/// <summary>
		/// All of result.RunResults are written, and none of the filter arguments is consulted.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.RunResults, path);
	}
}
