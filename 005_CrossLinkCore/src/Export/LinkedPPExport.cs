/*
 * Writes a Result as delimited text with one line per linked peptide pair. Export expands each
 * unique peptide pair through ToLinkedPeptidePairs, filters the expanded pairs by q, decoy and
 * reject flags, and passes them to the base WriteToFile. Record formats one RunResultGroup so that
 * its 22 fields follow the Header columns in order, and it takes peptide and protein details from
 * the group's representative run result. MEF shares one instance under three contracts.
 */
using CrossLink.Core.Domain;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	/// <summary>
	/// Importers can ask for this exact class, for any formatter, or for formatters of
	/// RunResultGroup; Shared gives them all one common instance.
	/// </summary>
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<RunResultGroup>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class LinkedPPExport : BaseExport<RunResultGroup>
	{
		/// <summary>
		/// MEF builds the part through this constructor, and the base receives comma, semicolon and
		/// newline as its separators.
		/// </summary>
		[ImportingConstructor]
		public LinkedPPExport()
			: base(",", ";", "\n")
		{
			Name = "Linked-Peptide-Pairs";
		}
		public override string Description
		{
			get
			{
				return "Identified peptide-pairs on the basis of sequence(s) and cross-link type, collapsing the individual modifications into categories (e.g. Unbound/Mono/Loop/IntraXL..).";
			}
		}

		public override string Header
		{
			get
			{
				return string.Join(AttributeDelimiter,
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
								"Protein 1 Isoforms",
								"Peptide 1",
								"Peptide 1 Start",
								"Peptide 1 Stop",
								"Protein 2",
								"Protein 2 Isoforms",
								"Peptide 2",
								"Peptide 2 Start",
								"Peptide 2 Stop",
								"Selected Sites",
								"Notes"
								);
			}
		}

		public override string Record(RunResultGroup item)
		{
			// Decision reads Accepted only for that exact status, and any other status gives
			// Rejected. The Decoy and Target Decoy columns come from the group itself. Protein
			// names are quoted and have the attribute and record delimiters replaced by the nested
			// one, so a name stays in one field and one line. Without a beta peptide, the protein
			// and isoform fields are empty quotes, the sequence is empty, and start and stop are
			// -1. A null Notes still gives an empty quoted field.
			return
			string.Join(AttributeDelimiter,
				item.StateGroup ?? "",
				item.RunGroup ?? "",
				item.RunIdentifier,
				item.DecisionStatus == RunResultDecisionStatus.Accepted ? "Accepted" : "Rejected",
				item.Q,
				item.AggregateScore,
				item.Decoy,
				item.IsTD,
				item.CategoryName,
				$"{item.XICArea}",
				"\"" + item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein.Name.Replace(AttributeDelimiter, NestedDelimiter).Replace(RecordDelimiter, NestedDelimiter) + "\"",
				"\"" + ((item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms?.Any() ?? false) ? string.Join(NestedDelimiter, item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray()) : "") + "\"",
				item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Sequence ?? "",
				$"{item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AminoAcidStart}",
				$"{item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AminoAcidStop}",
				"\"" + ((item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null) ? "" : item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein.Name.Replace(AttributeDelimiter, NestedDelimiter).Replace(RecordDelimiter, NestedDelimiter)) + "\"",
				"\"" + ((item.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null) ? (((item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms?.Any()) ?? false) ? string.Join(NestedDelimiter, item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray()) : "") : "") + "\"",
				(item.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null) ? (item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Sequence ?? "") : "",
				(item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null) ? "-1" : $"{item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AminoAcidStart}",
				(item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null) ? "-1" : $"{item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AminoAcidStop}",
				(!item.SelectedSites.Any())? "" : string.Join(NestedDelimiter, item.SelectedSites.Select(s => s.FirstSiteAbsoluteLabel + "-" + s.SecondSiteAbsoluteLabel).Distinct()),
				"\"" + item.Notes?.Replace(RecordDelimiter, NestedDelimiter) + "\"");
		}

		/// <summary>
		/// Q must be strictly below the threshold, so with 0.01 a pair at q 0.01 is left out.
		/// Decoys are judged by the representative run result and are dropped only when
		/// removeDecoys is set. Pairs that are not IsValid are dropped only when removeRejects is
		/// set.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.UniquePeptidePairs.SelectMany(upp => upp.ToLinkedPeptidePairs()).Where(s => s.Q < qThreshold && (!removeDecoys || !s.RepresentativeRunResult.Decoy) && (!removeRejects || s.IsValid)), path);
	}
}
