/*
 * Expands each unique peptide pair into its modified peptide pairs and writes one 25-column row
 * per pair. Protein names, isoform lists and notes are wrapped in double quotes. Instead of being
 * escaped, delimiters inside them are replaced with NestedDelimiter. Beta-peptide columns fall
 * back to empty text, or -1 for start and stop, when a pair has only one peptide.
 * ModificationState condenses each peptide's elemental modifications into counted titles.
 */
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    [Export]
    [Export(typeof(IExportFormatter<RunResultGroup>))]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ModifiedPPExport : BaseExport<RunResultGroup>
    {
        [ImportingConstructor()]
        public ModifiedPPExport() : base(",", ";", "\n")
        {
            Name = "Modified Peptide-Pairs";
        }

        public override string Description
        {
            get { return "Identified peptide-pairs derived from csms grouped by their peptide sequence(s) and variable/crosslink modification(s)."; }
        }

        public override string Header
        {
            get
            {
                // The column order must match the argument order in Record, which also has 25
                // values.
                return string.Join(AttributeDelimiter, new string[]
                {
                    "State Group",
                    "Run Group",
                    "Best Run",
                    "Decision",
                    "q",
                    "Score",
                    "Decoy",
                    "Target Decoy",
                    "Category",
                    "Linker Modification",
                    "XIC Area Sum",
                    "Protein 1",
                    "Protein 1 Isoforms",
                    "Peptide 1",
                    "Peptide 1 Start",
                    "Peptide 1 Stop",
                    "Peptide 1 Modification",
                    "Protein 2",
                    "Protein 2 Isoforms",
                    "Peptide 2",
                    "Peptide 2 Start",
                    "Peptide 2 Stop",
                    "Peptide 2 Modification",
                    "Selected Sites",
                    "Notes"
                });
            }
        }

        /// <summary>
        /// Values that are not strings, such as q, score and the decoy flags, are turned into text
        /// by string.Join; during WriteToFile this happens under the invariant culture, so q prints
        /// with a decimal point.
        /// </summary>
        public override string Record(RunResultGroup item)
        {
            // Any decision status other than Accepted prints "Rejected", and a missing linker
            // modification prints "unbound". In protein names, the attribute delimiter and then
            // the record delimiter become NestedDelimiter, so "P1,P2" is written as "P1;P2" in
            // quotes. Site labels are made distinct before joining: "12-45", "12-45", "13-45" give
            // "12-45;13-45". In notes, only record delimiters are replaced; commas stay and sit
            // inside the quotes.
            return string.Join(AttributeDelimiter,
                              (item.StateGroup ?? ""),
                              (item.RunGroup ?? ""),
                              item.RunIdentifier,
                              (item.DecisionStatus == RunResultDecisionStatus.Accepted ? "Accepted" : "Rejected"),
                              item.Q,
                              item.AggregateScore,
                              item.RepresentativeRunResult.Decoy,
                              item.IsTD,
                              item.CategoryName,
                              item.RepresentativeRunResult.LinkedPeptide.MassModification?.Name ?? "unbound",
                              $"{item.XICArea}",
                              $"\"{item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein.Name.Replace(this.AttributeDelimiter, this.NestedDelimiter).Replace(this.RecordDelimiter, this.NestedDelimiter)}\"",
                              $"\"{(item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms?.Any() == true ? string.Join(this.NestedDelimiter, item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray()) : "")}\"",
                              (item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Sequence ?? ""),
                              $"{item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AminoAcidStart}",
                              $"{item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.AminoAcidStop}",
                              ModificationState(item.RepresentativeRunResult.LinkedPeptide.AlphaPeptide),
                              $"\"{(item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? "" : item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Protein.Name.Replace(this.AttributeDelimiter, this.NestedDelimiter).Replace(this.RecordDelimiter, this.NestedDelimiter))}\"",
                              $"\"{((item.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null && item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms?.Any() == true) ? string.Join(this.NestedDelimiter, item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray()) : "")}\"",
                              (item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? "" : item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.Sequence ?? ""),
                              (item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? "-1" : $"{item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AminoAcidStart}"),
                              (item.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? "-1" : $"{item.RepresentativeRunResult.LinkedPeptide.BetaPeptide.AminoAcidStop}"),
                              ModificationState(item.RepresentativeRunResult.LinkedPeptide.BetaPeptide),
                              (!item.SelectedSites.Any() ? "" : string.Join(this.NestedDelimiter, item.SelectedSites.Select(s => $"{s.FirstSiteAbsoluteLabel}-{s.SecondSiteAbsoluteLabel}").Distinct().ToArray())),
                              $"\"{item.Notes?.Replace(this.RecordDelimiter, this.NestedDelimiter)}\""
                );
        }

        public override void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The q, decoy and validity filters apply to each expanded modified pair's own values,
            // not to those of the unique pair it came from.
            WriteToFile(result.UniquePeptidePairs.SelectMany(upp => upp.ToModifiedPeptidePairs()).Where(s => s.Q < qThreshold && (!removeDecoys || !s.RepresentativeRunResult.Decoy) && (!removeRejects || s.IsValid)), path);
        }

        /// <summary>
        /// A null peptide gives an empty string, and a peptide with no site list gives its
        /// ElementalModification text, or empty text. Otherwise the sites are grouped by rule
        /// title, in the order each title first appears; sites titled A, B, A give "2xA;1xB". The
        /// groups are joined with a literal ";", not NestedDelimiter.
        /// </summary>
        private string ModificationState(Peptide a)
        {
            if (a == null)
            {
                return string.Empty;
            }

            if (a.ElementalModificationSites == null || a.ElementalModificationSites.Count == 0)
            {
                return a.ElementalModification ?? "";
            }

            var elementalModifications = (from t in a.ElementalModificationSites
                                          group t by t.Item2.Title into g
                                          select $"{g.Count()}x{g.Key}").ToList();

            return string.Join(";", elementalModifications);
        }
    }
}
