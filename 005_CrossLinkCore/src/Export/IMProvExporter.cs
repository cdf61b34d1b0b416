/*
 * Writes one CSV row per unique peptide pair for IMProv: state, run group, both proteins, both
 * sequences and a bracketed list of selected site pairs. Export keeps pairs below the q threshold,
 * optionally drops decoys and rejects, and passes the rest to the base WriteToFile.
 */
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    /// <summary>
    /// Under CreationPolicy.Shared, the MEF container hands out a single instance of this exporter.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export(typeof(IExportFormatter<RunResultGroup>))]
    [Export(typeof(IExportFormatter))]
    public class IMProvExporter : BaseExport<RunResultGroup>
    {
        [ImportingConstructor()]
        public IMProvExporter() : base(",", ";", "\n")
        {
            Name = "IMProv";
        }

        public override string Description
        {
            get { return "Identified peptide-residue-pair hybrids for use with IMProv. Note: the underlying aggregation for the hybrid results was designed for modeling exercises at sub-proteome complexity."; }
        }

        public override string Header
        {
            get { return string.Join(AttributeDelimiter, new string[] { "State", "Run-Group", "Protein 1", "Protein 2", "Sequence 1", "Sequence s", "Selected Sites" }); }
        }

        public override string Record(RunResultGroup mergedUPP)
        {
            // For a single peptide, BetaPeptide is null, and the interpolated strings turn the
            // missing protein and sequence into empty fields. Site pairs are joined with a literal
            // ";" inside brackets, for example "[12-45;13-45]".
            return string.Join(AttributeDelimiter,
                mergedUPP.StateGroup,
                mergedUPP.RunGroup,
                QuoteField(mergedUPP.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Protein.Name),
                QuoteField($"{mergedUPP.RepresentativeRunResult.LinkedPeptide.BetaPeptide?.Protein?.Name}"),
                mergedUPP.RepresentativeRunResult.LinkedPeptide.AlphaPeptide.Sequence,
                $"{mergedUPP.RepresentativeRunResult.LinkedPeptide.BetaPeptide?.Sequence}",
                $"[{String.Join(";", mergedUPP.SelectedSites.Select(s => $"{s.FirstSiteAbsoluteLabel}-{s.SecondSiteAbsoluteLabel}"))}]"
            );
        }

        private string QuoteField(string value)
        {
            // A field is quoted only if it contains the attribute delimiter, a double quote, CR or
            // LF, and inner quotes are doubled: A "x", B becomes "A ""x"", B". Null and plain
            // values pass through unchanged.
            if (value == null || !(value.Contains(AttributeDelimiter) || value.Contains("\"") || value.Contains("\n") || value.Contains("\r")))
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        public override void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The q test is strict, so a pair whose q equals the threshold is dropped. The decoy
            // check looks at the representative run result.
            WriteToFile(result.UniquePeptidePairs.Where(p => p.Q < qThreshold && (!removeDecoys || !p.RepresentativeRunResult.Decoy) && (!removeRejects || p.IsValid)), path);
        }
    }
}
