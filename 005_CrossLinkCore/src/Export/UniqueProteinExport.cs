/*
 * Exports UniqueProtein items as delimited text, one line per protein. Export filters
 * result.UniqueProteins by q-value and by the decoy and validity flags, then hands them to the
 * base class's WriteToFile. Record writes the ten Header fields in the same order.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using System;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    [Export]
    [Export(typeof(IExportFormatter<UniqueProtein>))]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class UniqueProteinExport : BaseExport<UniqueProtein>
    {
        [ImportingConstructor]
        public UniqueProteinExport()
            : base(",", ";", "\n")
        {
            Name = "Unique Proteins";
        }

        public override string Description { get => "Identified proteins, derived from the intra/monomeric evidence."; }

        public override string Header { get => string.Join(AttributeDelimiter, new string[]
                    {
                        "State Group", 
                        "Run Group",
                        "Best Run", 
                        "Decision", 
                        "q", 
                        "Score",
                        "Decoy",
                        "Target Decoy",
                        "Protein",
                        "Notes",
                    }); }

        public override string Record(UniqueProtein item)
        {
            // Decision comes from IsValid rather than from a decision status. The protein name is
            // quoted, with the attribute and record delimiters replaced by NestedDelimiter. Notes
            // is quoted but not altered.
            var record = string.Join(AttributeDelimiter, new object[] {
                    item.StateGroup,
                    item.RunGroup,
                    item.RunIdentifier,
                    item.IsValid ? "Accepted" : "Rejected",
                    item.Q,
                    item.Score,
                    item.Decoy,
                    item.IsTD,
                    "\"" + item.Protein.Name.Replace(AttributeDelimiter, NestedDelimiter).Replace(RecordDelimiter, NestedDelimiter) + "\"",
                    "\"" + item.Notes + "\"",
                });

            return record;
        }

        public override void Export(Domain.Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The q cut-off is strict, so a protein whose Q equals qThreshold is not written.
            // Decoys and invalid proteins are dropped only when their flag is set.
            WriteToFile(result.UniqueProteins.Where(p => p.Q < qThreshold && (!removeDecoys || !p.Decoy) && (!removeRejects || p.IsValid)).Select(p => p), path);
        }
    }
}
