/*
 * Writes the unique peptide pairs of a Result as delimited text, one RunResultGroup per line.
 * Export filters Result.UniquePeptidePairs directly, with no expansion, and hands the survivors to
 * the base WriteToFile. Record builds the same 22 columns as the linked-pair format, and here the
 * Decoy and Target Decoy values come from the representative run result instead of the group. MEF
 * exports one shared instance as this class, as a formatter, and as a RunResultGroup formatter.
 */
using CrossLink.Core.Domain;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
	/// <summary>
	/// Three MEF contracts point at one Shared instance, so every importer of any of them gets the
	/// same object.
	/// </summary>
	[Export]
	[Export(typeof(IExportFormatter))]
	[Export(typeof(IExportFormatter<RunResultGroup>))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class UPPExport : BaseExport<RunResultGroup>
	{
		/// <summary>
		/// MEF creates the part through this constructor, and the base receives comma, semicolon
		/// and newline as separators.
		/// </summary>
		[ImportingConstructor]
		public UPPExport()
			: base(",", ";", "\n")
		{
			Name = "Unique Peptide-Pairs";
		}
		public override string Description
		{
			get
			{
				return "Identified unique-peptide pairs are derived from csms grouped on the basis of the unmodified peptide sequence(s). Note: loop links, mono links, and free-peptide matches which share the same peptide sequence are coalesced.";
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
			// Any status other than Accepted is written as Rejected. Alpha and beta protein names
			// are quoted, with attribute and record delimiters turned into the nested delimiter.
			// Isoform lists that are null or empty give an empty quoted field, and a missing beta
			// peptide gives empty protein, isoform and sequence fields with -1 for start and stop.
			// Selected sites print as distinct label pairs joined by the nested delimiter. A null
			// Notes still gives an empty quoted field.
			return
			string.Join(AttributeDelimiter,
				item.StateGroup ?? "",
				item.RunGroup ?? "",
				item.RunIdentifier,
				item.DecisionStatus == RunResultDecisionStatus.Accepted ? "Accepted" : "Rejected",
				item.Q,
				item.AggregateScore,
				item.RepresentativeRunResult.Decoy,
				item.RepresentativeRunResult.IsTD,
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
				(!item.SelectedSites.Any()) ? "" : string.Join(NestedDelimiter, item.SelectedSites.Select(s => s.FirstSiteAbsoluteLabel + "-" + s.SecondSiteAbsoluteLabel).Distinct()),
				"\"" + item.Notes?.Replace(RecordDelimiter, NestedDelimiter) + "\"");
		}

		/// <summary>
		/// A pair passes only if its Q is strictly below qThreshold. Decoys, judged by the
		/// representative run result, and pairs that are not IsValid are removed only when their
		/// flags ask for it.
		/// </summary>
		public override void Export(Result result, string path, bool removeDecoys, bool removeRejects,
			double qThreshold)
			=> WriteToFile(result.UniquePeptidePairs.Where(s => s.Q < qThreshold && (!removeDecoys || !s.RepresentativeRunResult.Decoy) && (!removeRejects || s.IsValid)), path);
	}
}
