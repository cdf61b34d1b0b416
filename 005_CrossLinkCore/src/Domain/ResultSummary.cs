/*
 * Holds the rows of a results summary and writes them out as delimited text, each row giving
 * accepted and rejected target, entrapment and decoy counts and five error-rate figures for one
 * aggregation group, match type and category. ResultSummary keeps its rows in a list and turns
 * each into one line through SummarySeries.Record. SummarySeries.Header gives the column titles in
 * the same order as Record writes its fields. ExportAggregationTarget maps long aggregation labels
 * to short export codes.
 */
namespace CrossLink.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    public class ResultSummary
    {
        public List<SummarySeries> Summaries { get; }
        public ResultSummary()
        {
            Summaries = new List<SummarySeries>();
        }

        /// <summary>
        /// Lazy iterator: nothing is formatted until the caller enumerates, and each enumeration
        /// reads Summaries afresh, so rows added before enumeration appear in list order.
        /// </summary>
        public IEnumerable<string> Records(string delimiter)
        {
            foreach (var t in Summaries)
                yield return t.Record(delimiter);
        }
    }

    public class SummarySeries
    {
        public string AggregationGroup;                   // Description of what we are aggregating, such as "CSM" or "UPP+URP", or "PPI"
        public string MatchType;                // CSM, UPP, URP, PPI, HomoPPI and HetPPI
        public string MatchCategory;            //Overall, Intra Protein, Heterotypic Inter Protein and Homotypic Inter Protein

        public int AcceptedTarget;
        public int AcceptedEntrapment;
        public int AcceptedDecoy;

        public int RejectedTarget;
        public int RejectedEntrapment;
        public int RejectedDecoy;
       
        public double BaselineFDR;
        public double RealizedFDR;
        public double Precision;
        public double Recall;
        public double Specificity;

        /// <summary>
        /// A new list is built on every read, so a caller that edits the result does not change the
        /// header later callers get; its fourteen titles line up one-to-one with the fourteen
        /// fields Record joins.
        /// </summary>
        public static List<string> Header => new List<string> { "Aggregation Group", "Match Type", "Match Category", "Accepted Target", "Accepted Entrapment", "Accepted Decoy ", 
                                                                "Rejected Target", "Rejected Entrapment", "Rejected Decoy", 
                                                                "Baseline FDR", "Realized FDR", "Precision", "Recall", "Specificity" }; 

        /// <summary>
        /// Null text fields become empty strings in string.Join, so the column count stays fixed;
        /// for example a Recall of 0.12345 is written as "0.123".
        /// </summary>
        public string Record(string delimiter)
        {
            // Error-rate figures are rounded to three places and written with the invariant culture,
            // so the decimal separator does not depend on the machine's culture.
            return string.Join(delimiter, AggregationGroup, MatchType, MatchCategory, 
                $"{AcceptedTarget}", $"{AcceptedEntrapment}", $"{AcceptedDecoy}", 
                $"{RejectedTarget}", $"{RejectedEntrapment}", $"{RejectedDecoy}", 
                Math.Round(BaselineFDR, 3).ToString(CultureInfo.InvariantCulture), Math.Round(RealizedFDR, 3).ToString(CultureInfo.InvariantCulture), Math.Round(Precision, 3).ToString(CultureInfo.InvariantCulture), Math.Round(Recall, 3).ToString(CultureInfo.InvariantCulture), Math.Round(Specificity, 3).ToString(CultureInfo.InvariantCulture));
        }
    }

    public static class ExportAggregationTarget
    {
        public const string Spectrum = "Spectrum Match";
        public const string Peptide = "Unique Peptide/Peptide-Pair";
        public const string UniqueLinkedResiudePairs = "Unique Residue Pair";
        public const string UniquePeptideResiudePairs = "Unique Peptide+Residue Pair";
        public const string ProteinProtein = "Protein-Protein Interaction";
        public const string HomoProteinInteraction = "Obligate-Homo-Protein Interaction";
        public const string HeteroProteinInteraction = "Hetero-Protein Interaction";
        public const string UniqueProteins = "Unique Protein";

        /// <summary>
        /// Only six of the eight labels have codes: HomoProteinInteraction,
        /// HeteroProteinInteraction, any other text and null all fall to the default and return an
        /// empty string.
        /// </summary>
        public static string GetExportString(string value)
        {
            switch (value)
            {
                case Spectrum:
                    return "CSM";
                case Peptide:
                    return "UPP";
                case UniqueLinkedResiudePairs:
                    return "URPs";
                case UniquePeptideResiudePairs:
                    return "UPP+URP";
                case ProteinProtein:
                    return "PPIs";
                case UniqueProteins:
                    return "Proteins";
                default:
                    return "";
            }
        }
    }
}
