/*
 * Exports unique residue pairs, one line each, in 15 columns that match Header. Export filters
 * Result.UniqueLinkedResiduePairs by q, decoy and validity before calling the base WriteToFile,
 * and Record formats each pair. MEF shares one instance as this class, as a formatter, and as a
 * UniqueResiduePair formatter.
 */
using CrossLink.Core.Domain;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<UniqueResiduePair>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class URPExport : BaseExport<UniqueResiduePair>
	{
		[ImportingConstructor]
		public URPExport()
			: base(",", ";", "\n")
		{
			Name = "Unique Residue-Pairs";
		}

		public override string Description
		{
			get
			{
				return "Identified unique residue pairs, derived from csms who share their identified crosslink site, rather than their peptide sequence.";
			}
		}
		public override string Header
		{
			get
			{
				return
					string.Join(AttributeDelimiter,
					"State Group",
					"Run Group",
					"Best Run",
					"Decision",
					"q",
					"Score",
					"Decoy",
					"Target Decoy",
					"Category",
					"XIC Area Sum",
					"Protein 1",
					"Protein 2",
					"Site 1",
					"Site 2",
					"Notes"
					);
			}
		}

		/// <summary>
		/// Decision comes from IsValid alone. A null protein gives an empty quoted name, and a null
		/// site label gives an empty field. Notes are quoted as they are, with no delimiter
		/// replacement.
		/// </summary>
		public override string Record(UniqueResiduePair s)
			=> string.Join(AttributeDelimiter,
						s.StateGroup,
						s.RunGroup,
						s.RunIdentifier,
						s.IsValid ? "Accepted" : "Rejected",
						$"{s.Q}",
						$"{s.Score}",
						s.Decoy,
						s.IsTD,
						s.CategoryName,
						$"{s.XICArea}",
						"\"" + s.FirstSiteProtein?.Name + "\"",
						"\"" + s.SecondSiteProtein?.Name + "\"",
						s.FirstSiteLabel ?? "",
						s.SecondSiteLabel ?? "",
						"\"" + s.Notes + "\""
						);

		/// <summary>
		/// Keeps pairs whose Q is strictly below qThreshold, and drops Decoy pairs or pairs that
		/// are not IsValid only when the matching flag is set.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.UniqueLinkedResiduePairs.Where(s => s.Q < qThreshold && (!removeDecoys || !s.Decoy) && (!removeRejects || s.IsValid)), path);

	}
}
