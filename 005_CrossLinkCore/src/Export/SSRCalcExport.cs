/*
 * Turns a result's run results into delimited text with one row per best-scoring spectrum match.
 * Export filters the run results by q-value and by the decoy and validity flags.
 * AggregateSpectrumMatches then keeps only accepted matches that have a non-empty parent isotopic
 * profile, and keeps the top score for each peptide key and run. The resulting sequence goes to
 * WriteToFile from the base class. Record renders each kept RunResult as one line whose fields
 * line up by position with Header, including the highest-scoring cross-link site on each peptide
 * and the remaining sites as bracketed candidate lists.
 */
using CrossLink.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace CrossLink.Core.Export
{
    public class SSRCalcExport : BaseExport<RunResult>
    {
        [ImportingConstructor]
        public SSRCalcExport()
            : base(",", ";", "\n")
        {
            Name = "SSR Calc";
        }
        
        public override string Description { get => "No Description"; }

        /// <summary>
        /// These 27 column names must keep the same order and count as the values built in Record,
        /// because rows are matched to columns purely by position.
        /// </summary>
        public override string Header { get => string.Join(AttributeDelimiter, new string[]
                    {
                        "FDR Class",
                        "Type",
                        "Run",
                        "q",
                        "Score",
                        "MS1 Feature Intensity",
                        "z",
                        "m/z",
                        "Protein 1",
                        "Peptide 1",
                        "Modified Peptide 1",
                        "Start 1",
                        "Stop 1",
                        "Protein 2",
                        "Peptide 2",
                        "Modified Peptide 2",
                        "Start 2",
                        "Stop 2",
                        "RT",
                        "Normalized RT (predicted)",
                        "Normalized RT (observed)",
                        "Best Site 1",
                        "Best Site Label 1",
                        "Candidate Sites 1",
                        "Best Site 2",
                        "Best Site Label 2",
                        "Candidate Sites 2",
                    }); }

        public override string Record(RunResult rr)
        {
            // Beta-peptide fields use null-conditional access, so a match without a second peptide
            // gives an empty quoted protein name, empty sequences and empty start and stop values.
            // The m/z column is filled from LinkedPeptide.MonoIsotopicMass. Both normalized RT
            // columns fall back to RT when IsIndexedRTSet is false. Site columns sort
            // CrossLinkSites by descending SiteScore: for scores 0.9, 0.5 and 0.2, the best-site
            // columns take the 0.9 site, and each candidate list holds the 0.5 and 0.2 labels,
            // joined by NestedDelimiter inside brackets. A single site gives "[]", and no sites
            // give -1 and empty labels.
            return string.Join(AttributeDelimiter, new object[] {
                rr.FDRClass,
                ConvertType(rr.LinkedPeptide.Type),
                rr.Run.Sample.Identifier,
                rr.Q,
                rr.Score,
                rr.TotalProfileIntensity,
                rr.LinkedPeptide.Charge,
                rr.LinkedPeptide.MonoIsotopicMass,
                "\"" + rr.LinkedPeptide.AlphaPeptide.Protein.Name + "\"",
                rr.LinkedPeptide.AlphaPeptide.Sequence,
                rr.LinkedPeptide.AlphaPeptide.ModifiedSequence,
                $"{rr.LinkedPeptide.AlphaPeptide.AminoAcidStart}",
                $"{rr.LinkedPeptide.AlphaPeptide.AminoAcidStop}",
                "\"" + rr.LinkedPeptide.BetaPeptide?.Protein?.Name + "\"",
                rr.LinkedPeptide.BetaPeptide?.Sequence ?? "",
                rr.LinkedPeptide.BetaPeptide?.ModifiedSequence ?? "",
                $"{rr.LinkedPeptide.BetaPeptide?.AminoAcidStart}" ?? "",
                $"{rr.LinkedPeptide.BetaPeptide?.AminoAcidStop}" ?? "",
                rr.RT,
                rr.IsIndexedRTSet ? rr.IndexedRT : rr.RT,
                rr.IsIndexedRTSet ? rr.IndexedRTObserved : rr.RT,
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? -1 : rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).First().FirstSite,
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? "" : rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).First().FirstSiteRelativeLabel,
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? "" : "[" +  string.Join(NestedDelimiter, rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).Skip(1).Select(s => s.FirstSiteRelativeLabel)) + "]",
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? -1 : rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).First().SecondSite,
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? "" : rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).First().SecondSiteRelativeLabel,
                rr.CrossLinkSites == null || !rr.CrossLinkSites.Any() ? "" : "[" +  string.Join(NestedDelimiter, rr.CrossLinkSites.OrderByDescending(x => x.SiteScore).Skip(1).Select(s => s.SecondSiteRelativeLabel)) + "]",
            });
        }

        public override void Export(Domain.Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // The q cut-off is strict (Q < qThreshold), so a match exactly at the threshold is
            // dropped. AggregateSpectrumMatches is an iterator, so its filtering and grouping run
            // only as the returned sequence is enumerated.
            WriteToFile(AggregateSpectrumMatches(result.RunResults.Where(p => p.Q < qThreshold && (!removeDecoys || !p.Decoy) && (!removeRejects || p.IsValid))), path);
        }

        public IEnumerable<RunResult> AggregateSpectrumMatches(IEnumerable<RunResult> rrs)
        {
            // Only Accepted matches with a non-empty ParentIsotopicProfile pass, whatever
            // removeRejects says. Those matches are grouped by the key from
            // ChargedPeptideKey(true).
            var grps = rrs.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted && rr.ParentIsotopicProfile != null && !rr.ParentIsotopicProfile.IsEmpty).GroupBy(x => x.LinkedPeptide.ChargedPeptideKey(true));
            foreach (var grp in grps)
            {
                // aggregate over run 
                var grps2 = grp.GroupBy(x => x.Run.Sample.Identifier);
                // Within one peptide key, each run sample identifier forms its own group, so two
                // runs matching the same key produce two rows. On equal scores the earlier match
                // wins, because OrderByDescending is stable.
                foreach (var grp2 in grps2)
                {
                    yield return grp2.OrderByDescending(x => x.Score).First();
                }
            }
        }
    }
}
