/*
 * Writes spectrum matches as delimited text, keeping each valid retention time separate. Export
 * filters run results by q-value and by the decoy and validity flags, then passes them to the base
 * class's WriteToFile. Record can return several lines for one RunResult, one per distinct BestRT
 * among its valid cross-link sites. Fields follow Header by position. Protein names have the
 * attribute and record delimiters replaced by NestedDelimiter, so they cannot break the row
 * layout.
 */
using CrossLink.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    /// <summary>
    /// MEF exports the class under its own type and under both formatter interfaces. Shared
    /// creation gives one instance per container to all importers.
    /// </summary>
    [Export]
    [Export(typeof(IExportFormatter<RunResult>))]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class SpectrumMatchExport : BaseExport<RunResult>
    {
        [ImportingConstructor]
        public SpectrumMatchExport()
            : base(",", ";", "\n")
        {
            Name = "Spectrum Matches";
        }
        
        public override string Description { get => "Identified spectrum matches with full redundancy (charge, rt, modifications, etc.)"; }

        /// <summary>
        /// These 34 columns must stay in the same order as the value array in Record.
        /// </summary>
        public override string Header { get => string.Join(AttributeDelimiter, new string[]
                    {
                        "State Group",
                        "Run Group", 
                        "Run", 
                        "Decision", 
                        "q", 
                        "Score",
                        "Decoy",
                        "Target Decoy",
                        "Category",
                        "Linker Modification",
                        "Start RT",
                        "RT",
                        "End RT",
                        "MS2 RT",
                        "Normalized RT",
                        "m/z",
                        "z",
                        "XIC Area Sum",
                        "Protein 1",
                        "Protein 1 Isoforms",
                        "Peptide 1",
                        "Peptide 1 Modified",
                        "Peptide 1 Start",
                        "Peptide 1 Stop",
                        "Best Coupling Site 1",
                        "Protein 2",
                        "Protein 2 Isoforms",
                        "Peptide 2",
                        "Peptide 2 Modified",
                        "Peptide 2 Start",
                        "Peptide 2 Stop",
                        "Best Coupling Site 2",
                        "Alternate Sites",
                        "Notes",
                    }); }

        public override string Record(RunResult x)
        {
            // Only sites marked IsValid count. Distinct removes only exactly equal BestRT values,
            // so times that differ slightly still give separate rows.
            var rtsToExport = x.CrossLinkSites?.Where(s => s.IsValid).Select(s => s.BestRT).Distinct().ToList() ?? new List<double>();
            // A match whose CrossLinkSites is null, or has no valid site, still yields one row,
            // using BestFragmentRT.
            if (!rtsToExport.Any()) rtsToExport.Add(x.BestFragmentRT);

            var records = new List<string>();
            foreach (var rt in rtsToExport)
            {
                // The best site is chosen from all valid sites, not just those at the current rt,
                // so every row of one match shows the same best coupling sites.
                var bestSite = x.CrossLinkSites?.Where(s => s.IsValid).OrderByDescending(s => s.SiteScore).FirstOrDefault();

                // When there is no beta peptide, its name and sequences are empty but its start
                // and stop are "-1". Alternate Sites lists the valid sites whose BestRT lies
                // within 1e-3 of this row's rt, leaving out the highest-scoring one among them, as
                // first-second labels joined by NestedDelimiter. Example: valid sites at RT 10.0
                // scoring 0.9 and 0.4, plus one at 12.0 scoring 0.6, give two rows. The 10.0 row
                // lists only the 0.4 site, and the 12.0 row lists nothing. Notes have only
                // RecordDelimiter replaced and are quoted.
                var record = string.Join(AttributeDelimiter, new object[] {
                    x.Run.ProteinState.Name,
                    x.Run.RunGroup.Name,
                    x.Run.Sample.Identifier,
                    x.DecisionStatus == RunResultDecisionStatus.Accepted ? "Accepted" : "Rejected",
                    x.Q,
                    x.Score,
                    x.Decoy,
                    x.IsTD,
                    x.CategoryName,
                    x.LinkedPeptide.MassModification?.Name ?? "",
                    x.StartRT,
                    x.RT,
                    x.EndRT,
                    rt,
                    x.IndexedRT,
                    x.LinkedPeptide.MonoIsotopicMass,
                    x.Charge,
                    $"{x.XICArea}",
                    // Protein 1
                    "\"" + x.LinkedPeptide.AlphaPeptide.Protein.Name.Replace(AttributeDelimiter, NestedDelimiter).Replace(RecordDelimiter, NestedDelimiter) + "\"",
                    "\"" + (x.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms == null || !x.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms.Any() ? "" : string.Join(NestedDelimiter, x.LinkedPeptide.AlphaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray())) + "\"",
                    x.LinkedPeptide.AlphaPeptide.Sequence ?? "",
                    x.LinkedPeptide.AlphaPeptide.ModifiedSequence ?? "",
                    $"{x.LinkedPeptide.AlphaPeptide.AminoAcidStart}",
                    $"{x.LinkedPeptide.AlphaPeptide.AminoAcidStop}",
                    bestSite == null ? "" : bestSite.FirstSiteAbsoluteLabel,
                    // Protein 2
                    "\"" + (x.LinkedPeptide.BetaPeptide == null ? "" : x.LinkedPeptide.BetaPeptide.Protein.Name.Replace(AttributeDelimiter, NestedDelimiter).Replace(RecordDelimiter, NestedDelimiter)) + "\"",
                    "\"" + (x.LinkedPeptide.BetaPeptide != null && x.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms != null && x.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms.Any() ? string.Join(NestedDelimiter, x.LinkedPeptide.BetaPeptide.AlternativeProteinIsoforms.Select(p => p.Name).ToArray()) : "") + "\"",
                    x.LinkedPeptide.BetaPeptide != null ? x.LinkedPeptide.BetaPeptide.Sequence ?? "" : "",
                    x.LinkedPeptide.BetaPeptide != null ? x.LinkedPeptide.BetaPeptide.ModifiedSequence ?? "" : "",
                    x.LinkedPeptide.BetaPeptide == null ? "-1" : $"{x.LinkedPeptide.BetaPeptide.AminoAcidStart}",
                    x.LinkedPeptide.BetaPeptide == null ? "-1" : $"{x.LinkedPeptide.BetaPeptide.AminoAcidStop}",
                    bestSite == null ? "" : bestSite.SecondSiteAbsoluteLabel,
                    x.CrossLinkSites == null || !x.CrossLinkSites.Any(s => s.IsValid) ? "" : string.Join(NestedDelimiter,
                        x.CrossLinkSites?
                            .Where(s => s.IsValid && Math.Abs(rt - s.BestRT) < 1e-3)
                            .OrderByDescending(s => s.SiteScore)
                            .Skip(1)
                            .Select(s => s.FirstSiteAbsoluteLabel + "-" + s.SecondSiteAbsoluteLabel)),


                    "\"" + (x.Notes ?? "").Replace(RecordDelimiter, NestedDelimiter) + "\""
                });
                records.Add(record);
            }
            // Several rows for one match are joined with RecordDelimiter, so the caller gets them
            // back as one string.
            return string.Join(RecordDelimiter, records);
        }

        public override void Export(Domain.Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The q cut-off here is inclusive (Q <= qThreshold). Decoys and invalid matches are
            // removed only when their flag is set.
            WriteToFile(result.RunResults.Where(s => s.Q <= qThreshold && (!removeDecoys || !s.Decoy) && (!removeRejects || s.IsValid)), path);
        }
    }
}
