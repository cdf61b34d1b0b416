/*
 * Builds a table of count and accuracy rows for a cross-link search result at several levels:
 * spectrum matches, modified, linked and unique peptide pairs, residue pairs, proteins and protein
 * interactions. Summarize groups each collection by a key taken from the aggregation target, then
 * turns each group and its slices (all, dimers, monomers, FDR class, modification, link type) into
 * a row through SummarizeSet. SummarizeSet sorts a set's matches into accepted or rejected target,
 * decoy and entrapment buckets with ConfusionMap. It then copies the bucket sizes into the row and
 * has CalculateStatistics derive FDR, precision, recall and specificity from them. Spectrum
 * matches are always summarized per run as well, and with no aggregation target only those per-run
 * rows are returned.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Performance;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Utility
{
    /// <summary>
    /// Holds only the aggregation choice and parallel options, so one instance can summarize any
    /// number of results.
    /// </summary>
    public class ResultSummarizer
    {
        /// <summary>
        /// Chooses the key used to group every collection after the per-run spectrum-match rows,
        /// and whether that grouping happens at all.
        /// </summary>
        IntegrationTarget _aggTarget;

        ParallelOptions _parallelOptions;

        /// <summary>
        /// Each entry maps a match to the label of its aggregation group. Dataset returns one
        /// constant, so the whole result forms a single group. State_Run_Group joins both labels,
        /// so StateGroup "A" with RunGroup "R1" gives "(A, R1)". Being expression-bodied, the
        /// property builds a fresh dictionary on every read, and any target without an entry here
        /// throws on lookup.
        /// </summary>
        private Dictionary<IntegrationTarget, Func<IAggregateMatch, string>> Groupers => new Dictionary<IntegrationTarget, Func<IAggregateMatch, string>>()
        {
            {IntegrationTarget.Dataset , (x => "Dataset")},
            {IntegrationTarget.State_Group, (x => x.StateGroup)},
            {IntegrationTarget.Run_Group, (x => x.RunGroup)},
            {IntegrationTarget.State_Run_Group, (x => $"({x.StateGroup}, {x.RunGroup})" )},
            {IntegrationTarget.Run, (x => x.RunIdentifier)}
        };

        /// <summary>
        /// A null po falls back to the global default parallel options.
        /// </summary>
        public ResultSummarizer(IntegrationTarget aggTarget, ParallelOptions po = null)
        {
            _parallelOptions = po ?? GlobalPerformanceSettings.Default.PForOptions;
            _aggTarget = aggTarget;
        }

        /// <summary>
        /// Rows are appended in a fixed order: per-run spectrum matches, then, unless the target is
        /// None, the aggregated groups for each match level in turn. In every block the row label
        /// is read from the first item of the group, which is valid because all items in a group
        /// share the grouping key.
        /// </summary>
        public ResultSummary Summarize(Result result)
        {
            ResultSummary rs = new ResultSummary();

            // For each run's spectrum matches this emits All, Dimers (a beta peptide is present)
            // and Monomers, one row per FDR class, and one row per mass modification name, with no
            // modification counted as "Free/Unlabeled". Each group yields a sequence of rows, and
            // SelectMany flattens them into the list.
            rs.Summaries.AddRange(

                result.RunResults.ParallelGroupByReduce(
                    rr => rr.RunIdentifier,
                    y => new[]
                    {
                        SummarizeSet(y, y.First().RunIdentifier, "Spectrum Matches", "All" ),
                        SummarizeSet(y.Where( x => (x.LinkedPeptide.BetaPeptide != null)).ToList(), y.First().RunIdentifier, "Spectrum Matches", "Dimers" ),
                        SummarizeSet(y.Where( x => (x.LinkedPeptide.BetaPeptide == null)).ToList(), y.First().RunIdentifier, "Spectrum Matches", "Monomers" ),
                    }.Concat
                    (
                        y.GroupBy(x => x.FDRClass).Select(g => SummarizeSet(g, g.First().RunIdentifier, "Spectrum Matches", CrimpFDR.GetFDRClassString(g.Key)))
                    ).Concat
                    (
                        y.GroupBy(x => x.LinkedPeptide.MassModification?.Name ?? "Free/Unlabeled").Select(g => SummarizeSet(g, g.First().RunIdentifier, "Spectrum Matches", g.Key ))
                    )
                ).SelectMany(smList => smList)
           );

            // Returns before the Groupers lookup, which has no entry for None and would throw.
            if (_aggTarget == IntegrationTarget.None)
                return rs;

            // Read once here, so the dictionary is built only once per call and the same delegate
            // keys every block below.
            var grouper = Groupers[_aggTarget];

            // Run is skipped here because its grouper keys on RunIdentifier, so these rows
            // would repeat the per-run spectrum-match summaries added above.
            if (_aggTarget != IntegrationTarget.Run)
            {

                // Same slices as the per-run block, but keyed by the aggregation label, so several
                // runs can share one row.
                rs.Summaries.AddRange(

                    result.RunResults.ParallelGroupByReduce(
                        rr => grouper(rr),
                        y => new[]
                        {
                            SummarizeSet(y, grouper(y.First()), "Spectrum Matches", "All" ),
                            SummarizeSet(y.Where( x => (x.LinkedPeptide.BetaPeptide != null)).ToList(), grouper(y.First()), "Spectrum Matches", "Dimers" ),
                            SummarizeSet(y.Where( x => (x.LinkedPeptide.BetaPeptide == null)).ToList(), grouper(y.First()), "Spectrum Matches", "Monomers" )
                        }.Concat
                        (
                            y.GroupBy(x => x.FDRClass).Select(g => SummarizeSet(g, grouper(g.First()), "Spectrum Matches", CrimpFDR.GetFDRClassString(g.Key)))
                        ).Concat
                        (
                            y.GroupBy(x => x.LinkedPeptide.MassModification?.Name ?? "Free/Unlabeled").Select(g => SummarizeSet(g, grouper(g.First()), "Spectrum Matches", g.Key))
                        )
                    ).SelectMany(smList => smList)
               );
            }

            // Each unique peptide pair is expanded into its modified peptide pairs before
            // grouping. Dimer status and FDR class come from the pair's representative run result,
            // and unlike spectrum matches there are no per-modification rows.
            rs.Summaries.AddRange(

                result.UniquePeptidePairs.SelectMany(upp => upp.ToModifiedPeptidePairs()).ParallelGroupByReduce(

                    mpp => grouper(mpp),
                    y => new[]
                    {
                        SummarizeSet(y, grouper(y.First()), "Modified Peptide-Pairs", "All" ),
                        SummarizeSet(y.Where(x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null)).ToList(), grouper(y.First()), "Modified Peptide-Pairs", "Dimers"),
                        SummarizeSet(y.Where(x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null)).ToList(), grouper(y.First()), "Modified Peptide-Pairs", "Monomers")
                    }.Concat
                    (
                        y.GroupBy(x => x.RepresentativeRunResult.FDRClass).Select(g => SummarizeSet(g, grouper(g.First()), "Modified Peptide-Pairs", CrimpFDR.GetFDRClassString(g.Key)))
                    )
                ).SelectMany(smList => smList)
           );

            // Same layout as the modified-pair block, built from the linked peptide pairs expanded
            // out of each unique pair.
            rs.Summaries.AddRange(

                result.UniquePeptidePairs.SelectMany(upp => upp.ToLinkedPeptidePairs()).ParallelGroupByReduce(

                    xpp => grouper(xpp),
                    y => new[]
                    {
                        SummarizeSet(y, grouper(y.First()), "Linked Peptide-Pairs", "All" ),
                        SummarizeSet(y.Where( x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null)).ToList(), grouper(y.First()), "Linked Peptide-Pairs", "Dimers" ),
                        SummarizeSet(y.Where( x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null)).ToList(), grouper(y.First()), "Linked Peptide-Pairs", "Monomers" )
                    }.Concat
                    (
                        y.GroupBy(x => x.RepresentativeRunResult.FDRClass).Select(g => SummarizeSet(g, grouper(g.First()), "Linked Peptide-Pairs", CrimpFDR.GetFDRClassString(g.Key)))
                    )
                ).SelectMany(smList => smList)
           );

            // Unique pairs are grouped directly, with no expansion. The FDR-class label uses the
            // outer group's first item, which carries the same key as g's first item.
            rs.Summaries.AddRange(

                result.UniquePeptidePairs.ParallelGroupByReduce(

                    upp => grouper(upp),
                    y => new[]
                    {
                        SummarizeSet(y, grouper(y.First()), "Unique Peptide-Pairs", "All" ),
                        SummarizeSet(y.Where( x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide != null)).ToList(), grouper(y.First()), "Unique Peptide-Pairs", "Dimers" ),
                        SummarizeSet(y.Where( x => (x.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null)).ToList(), grouper(y.First()), "Unique Peptide-Pairs", "Monomers" )
                    }.Concat
                    (
                        y.GroupBy(x => x.RepresentativeRunResult.FDRClass).Select(g => SummarizeSet(g, grouper(y.First()), "Unique Peptide-Pairs", CrimpFDR.GetFDRClassString(g.Key)))
                    )
                ).SelectMany(smList => smList)
           );

            // Only residue pairs with a second-site protein are classed by link type:
            // intra-protein, or inter-protein split into homotypic and heterotypic. The extra
            // "Dimers" row summarizes the whole group, including pairs without a second-site
            // protein, so it can exceed the sum of the link-type rows.
            rs.Summaries.AddRange(

                result.UniqueLinkedResiduePairs.ParallelGroupByReduce(

                    urp => grouper(urp),
                    y => y.Where( x => x.SecondSiteProtein != null).GroupBy(x =>
                                        x.InterProteinStatus ? 
                                            x.IsHomoDimer ? "Homotypic Inter-Protein" : "Heterotypic Inter-Protein" 
                                                : 
                                            "Intra-Protein")
                                        .Select(g => SummarizeSet(g, grouper(y.First()), "Unique Residue-Pairs", g.Key))
                                        .Concat(
                                            new[] {
                                                SummarizeSet(y, grouper(y.First()), "Unique Residue-Pairs", "Dimers")
                                            }
                                        )
                ).SelectMany(smList => smList)
            );

            // Proteins and the three interaction collections below each give exactly one row per
            // aggregation group, with no dimer or FDR slices.
            rs.Summaries.AddRange(

                result.UniqueProteins.ParallelGroupByReduce(

                    protein => grouper(protein),
                    y => SummarizeSet(y, grouper(y.First()), "Proteins", "All")
                )
            );

            rs.Summaries.AddRange(

                result.ProteinProteinInteractions.ParallelGroupByReduce(

                    protein => grouper(protein),
                    y => SummarizeSet(y, grouper(y.First()), "Protein-Protein Interactions", "All")
                )
            );

            rs.Summaries.AddRange(

                result.HeteroProteinInteractions.ParallelGroupByReduce(

                    protein => grouper(protein),
                    y => SummarizeSet(y, grouper(y.First()), "Protein-Protein Interactions", "Heterotypic")
                )
            );

            rs.Summaries.AddRange(

                result.HomoProteinInteractions.ParallelGroupByReduce(

                    protein => grouper(protein),
                    y => SummarizeSet(y, grouper(y.First()), "Protein-Protein Interactions", "Homotypic")
                )
            );

            return rs;
        }

        /// <summary>
        /// Rows for an empty input have every count at zero, because no bucket key exists.
        /// </summary>
        public SummarySeries SummarizeSet(IEnumerable<IAggregateMatch> matches, string aggregationGroup, string matchType, string matchCategory)
        {
            // Keys are the six "Accepted/Rejected Target/Decoy/Entrapment" labels, already
            // translated from any ground-truth notes.
            Dictionary<string, List<IAggregateMatch>> confusion = ConfusionMap(matches);

            // A bucket with no matches has no key in the map, so each count falls back to 0
            // instead of throwing on lookup.
            SummarySeries summarySeries = new SummarySeries()
            {
                AggregationGroup = aggregationGroup,
                MatchType = matchType,
                MatchCategory = matchCategory,
                AcceptedTarget = confusion.ContainsKey("Accepted Target") ? confusion["Accepted Target"].Count : 0,
                AcceptedDecoy = confusion.ContainsKey("Accepted Decoy") ? confusion["Accepted Decoy"].Count : 0,
                AcceptedEntrapment = confusion.ContainsKey("Accepted Entrapment") ? confusion["Accepted Entrapment"].Count : 0,
                RejectedTarget = confusion.ContainsKey("Rejected Target") ? confusion["Rejected Target"].Count : 0,
                RejectedDecoy = confusion.ContainsKey("Rejected Decoy") ? confusion["Rejected Decoy"].Count : 0,
                RejectedEntrapment = confusion.ContainsKey("Rejected Entrapment") ? confusion["Rejected Entrapment"].Count : 0,
            };

            // Must run after the counts are set, because the statistics read them back from the
            // series.
            CalculateStatistics(confusion, summarySeries);

            return summarySeries;
        }

        /// <summary>
        /// Worked example with no entrapment: accepted target 90, rejected target 10, accepted
        /// decoy 5, rejected decoy 15 gives baseline FDR 20/105 ≈ 0.19, realized FDR 5/95 ≈ 0.053,
        /// precision 90/95 ≈ 0.947, recall 90/100 = 0.9 and specificity 15/20 = 0.75. All of these
        /// are double divisions, so a zero denominator yields NaN or infinity rather than an
        /// exception.
        /// </summary>
        private static void CalculateStatistics(Dictionary<string, List<IAggregateMatch>> confusion, SummarySeries series)
        {
            // Once any entrapment bucket exists, entrapment counts stand in for decoy counts as
            // the false-positive measure in every statistic below, and real decoys are left out.
            bool useEntrapment = confusion.ContainsKey("Accepted Entrapment") || confusion.ContainsKey("Rejected Entrapment");
            double accepted_decoy = useEntrapment ? series.AcceptedEntrapment : series.AcceptedDecoy;
            double rejected_decoy = useEntrapment ? series.RejectedEntrapment : series.RejectedDecoy;

            // Share of false positives among all candidates considered: every decoy, accepted or
            // not, over targets plus accepted decoys.
            series.BaselineFDR = (accepted_decoy + rejected_decoy) / (series.AcceptedTarget + series.RejectedTarget + accepted_decoy);

            // accepted_decoy is already a double, so this divides in floating point without a
            // cast.
            series.RealizedFDR = (accepted_decoy) / (series.AcceptedTarget + accepted_decoy);

            // Equals one minus the realized FDR whenever the denominator is nonzero.
            series.Precision = series.AcceptedTarget / (double)(series.AcceptedTarget + accepted_decoy);
            series.Recall = (double)series.AcceptedTarget / (double)(series.AcceptedTarget + series.RejectedTarget);
            // Share of decoys (or entrapments) that were correctly rejected.
            series.Specificity = rejected_decoy / (accepted_decoy + rejected_decoy);
        }

        /// <summary>
        /// Groups matches by a ground-truth label when one is present, else by their own accept and
        /// decoy flags, then renames the ground-truth keys so both paths share the same six names.
        /// </summary>
        private static Dictionary<string, List<IAggregateMatch>> ConfusionMap(IEnumerable<IAggregateMatch> matches)
        {
            // Notes are split on ';' and trimmed, and the first token found in this set becomes
            // the label. A note of "x; False+ ;y" yields "False+", which is later stored as
            // "Accepted Entrapment".
            HashSet<string> gtSet = new HashSet<string>(new string[] { "True+", "True-", "False+", "False-", "Decoy+", "Decoy-" });

            // A null Notes, or notes with no known token, yield null and fall through to the
            // flag-based label, for example an accepted non-decoy becomes "Accepted Target".
            Dictionary<string, List<IAggregateMatch>> confusion = 
            matches.GroupBy(m =>
                        m.Notes?.Split(';')?.Select(x => x.Trim())?.FirstOrDefault(x => gtSet.Contains(x)) 
                            ?? 
                        $"{(m.IsValid ? "Accepted" : "Rejected") } {(m.Decoy ? "Decoy" : "Target")}"
                    )
                    .ToDictionary(
                        g => g.Key,
                        g => g.ToList()
                    );

            // The loop walks gtSet rather than the dictionary, so adding and removing keys in
            // confusion inside it is allowed.
            foreach (var label in gtSet)
            {
                if (confusion.ContainsKey(label))
                {
                    // True+ and False- are real targets, accepted and rejected. False+ and True-
                    // are entrapment hits, accepted and rejected. Decoy+ and Decoy- are decoys,
                    // accepted and rejected. Each list is moved under its new key and the old key
                    // is removed.
                    switch (label)
                    {
                        case "True+":
                            confusion.Add ("Accepted Target", confusion[label]);
                            confusion.Remove(label);
                            break;
                        case "False-":
                            confusion.Add("Rejected Target", confusion[label]);
                            confusion.Remove(label);
                            break;
                        case "False+":
                            confusion.Add("Accepted Entrapment", confusion[label]);
                            confusion.Remove(label);
                            break;
                        case "True-":
                            confusion.Add("Rejected Entrapment", confusion[label]);
                            confusion.Remove(label);
                            break;
                        case "Decoy+":
                            confusion.Add("Accepted Decoy", confusion[label]);
                            confusion.Remove(label);
                            break;
                        case "Decoy-":
                            confusion.Add("Rejected Decoy", confusion[label]);
                            confusion.Remove(label);
                            break;
                    }
                }
            }

            // After the loop no ground-truth key remains, so SummarizeSet only needs to look up
            // the six standard labels.
            return confusion;
        }
    }
}
