/*
 * Three exporters share one 12-column row format for protein-protein interactions. The subclasses
 * change only which interaction collection Export reads and how it filters it. Each Export keeps
 * interactions below the q threshold, optionally drops decoys and rejects, and maps each survivor
 * through ToExportWrapper before the base WriteToFile writes it. The general and homotypic
 * exporters are NonShared, while the heterotypic one is Shared.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using ObriRia.Core.Domain;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    /// <summary>
    /// Under CreationPolicy.NonShared, the container creates a new instance for each import.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(IExportFormatter<ProteinProteinInteraction>))]
    [Export(typeof(IExportFormatter))]
    public class ProteinProteinInteractionExport : BaseExport<ProteinProteinInteraction>
    {
        [ImportingConstructor()]
        public ProteinProteinInteractionExport() : base(",", ";", "\n")
        {
            Name = "Protein-Protein Interactions";
        }

        public override string Header
        {
            get
            {
                // These 12 columns match, in order, the 12 values built in Record.
                return string.Join(AttributeDelimiter, new string[] { "State-Group", "Run-Group", "Best Run", "Decision", "q", "Score", "Decoy", "Target-Decoy", "XIC Area Sum", "Protein 1", "Protein 2", "Notes" });
            }
        }

        public override string Description
        {
            get { return "Identified protein-protein interactions (homotypic & heterotypic)."; }
        }

        public override string Record(ProteinProteinInteraction item)
        {
            // Decoy is true if either protein is a decoy; B may be null for a single protein.
            // Target-Decoy is true only when B exists and exactly one of the two proteins is a
            // decoy. Both names are quoted, with delimiters replaced by NestedDelimiter, and a
            // null B gives an empty quoted field. Notes are quoted without any replacement.
            return string.Join(AttributeDelimiter, item.StateGroup, item.RunGroup, item.BestRun, (item.IsValid ? "Accepted" : "Rejected"), item.Q, item.Score, (item.A.IsDecoy || item.B != null && item.B.IsDecoy), item.B != null && item.A.IsDecoy != item.B.IsDecoy, $"{item.XICArea}", $"\"{item.A.Name.Replace(this.AttributeDelimiter, this.NestedDelimiter).Replace(this.RecordDelimiter, this.NestedDelimiter)}\"", $"\"{item.B?.Name.Replace(this.AttributeDelimiter, this.NestedDelimiter).Replace(this.RecordDelimiter, this.NestedDelimiter)}\"", $"\"{item.Notes}\"");
        }

        public override void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // Here the decoy filter uses the interaction's own Decoy flag.
            WriteToFile(result.ProteinProteinInteractions.Where(p => p.Q < qThreshold && (!p.Decoy || !removeDecoys) && (p.IsValid || !removeRejects)).Select(p => p.ToExportWrapper()), path);
        }
    }

    [Export]
    [Export(typeof(IExportFormatter<ProteinProteinInteraction>))]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HomoProteinInteractionExport : ProteinProteinInteractionExport
    {
        [ImportingConstructor()]
        public HomoProteinInteractionExport()
        {
            // The base constructor has already run, setting the delimiters and the name
            // "Protein-Protein Interactions"; this line replaces that name.
            this.Name = "Homo-PPI";
        }

        public override string Description
        {
            get { return "Identified homotypic PPIs (aka. obligate inter-protein interactions) in their own file."; }
        }

        public override void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The source is HomoProteinInteractions, with the same filters as the base exporter.
            WriteToFile(result.HomoProteinInteractions.Where(p => p.Q < qThreshold && (!removeDecoys || !p.Decoy) && (p.IsValid || !removeRejects)).Select(p => p.ToExportWrapper()), path);
        }
    }

    [Export]
    [Export(typeof(IExportFormatter<ProteinProteinInteraction>))]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class HeteroProteinInteractionExport : ProteinProteinInteractionExport
    {
        [ImportingConstructor()]
        public HeteroProteinInteractionExport()
        {
            Name = "Hetero-PPI";
        }

        public override void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // Obligate interactions are excluded. With removeDecoys set, the decoy test checks
            // each partner's Protein.IsDecoy instead of an interaction-level flag, so any decoy
            // partner drops the interaction.
            WriteToFile(result.HeteroProteinInteractions.Where(p => !p.IsObligate && (p.Q < qThreshold && (!removeDecoys || !p.A.Protein.IsDecoy && !p.B.Protein.IsDecoy)) && (p.IsValid || !removeRejects)).Select(p => p.ToExportWrapper()), path);
        }

        public override string Description
        {
            get { return "Identified heterotypic PPIs in their own file."; }
        }
    }
}
