/*
 * Builds the score histograms for one Result, one chart per match level: spectrum matches, peptide
 * pairs, residue pairs, proteins and protein interactions. The constructor gathers each level into
 * a dictionary keyed by chart label. It then picks one of two paths. If any run result's Notes
 * mention "False" or "True", a set of false items is built from run-result notes and carried up
 * through peptide pairs, residue pairs and proteins; every chart then also gets entrapment series.
 * Otherwise, each chart gets only the accepted/rejected target and decoy series. The protected
 * builders all split items into colored series of (score, 1.0) points, so the chart shows counts,
 * and they total the first target series at or above the data object's cutoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core;
using Microsoft.Practices.Prism.PubSubEvents;

namespace CrossLink.Modules.Validation.Views {
    public class ScoreDistributionVM : ViewModelBase {
        private readonly IEventAggregator _eventAggregator;
        private readonly Result _result;
        private readonly string _fileName;

        /// <summary>
        /// Title is built by concatenation, so a null result name gives " Score Distributions".
        /// Name instead falls back to an empty string.
        /// </summary>
        public ScoreDistributionVM(Result result, IEventAggregator eventAggregator,string fileName) {
            _result = result;
            _eventAggregator = eventAggregator;
            _fileName = fileName;
            Title = result.Name+" Score Distributions";
            Name = result.Name??"";
            ScoreUnits = "%";
            
            // Run results whose linked peptide has a beta peptide go under "CSM", all others under
            // "PSM". A key exists only if at least one run result falls under it.
            var dsdict=result.RunResults
                .GroupBy((rr)=>rr.LinkedPeptide.BetaPeptide!=null ? "CSM" : "PSM")
                .ToDictionary((g) => g.Key, g => g.Select((x)=>(IAggregateMatch)x).ToList());
            // Dictionary.Add would throw on a repeated key. These labels differ from "CSM"/"PSM"
            // and from each other, so they cannot collide.
            foreach (var g in result.UniquePeptidePairs.GroupBy((rr)=>rr.RepresentativeRunResult.LinkedPeptide.BetaPeptide==null ? "Unique Peptides" : "Unique Peptide-Pairs")) {
                dsdict.Add(g.Key,g.Select((x)=>(IAggregateMatch)x).ToList());
            }
            // Residue pairs are split by IsObligate. As above, a label appears only when its group
            // is non-empty.
            foreach (var g in result.UniqueLinkedResiduePairs.GroupBy((rr)=>rr.IsObligate ? "Intra/Obligate-URP" : "Hetero Inter-Protein-URP")) {
                dsdict.Add(g.Key,g.Select((x)=>(IAggregateMatch)x).ToList());
            }
            
            // The indexer creates or replaces the entry instead of throwing. Spectrum matches and
            // unique peptide pairs whose decision is still Unknown are left out of these two
            // combined levels. The later levels include every item.
            dsdict["Spectrum Match"]= result.RunResults.Where((rr)=>rr.DecisionStatus!=RunResultDecisionStatus.Unknown).Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["UPP"]= result.UniquePeptidePairs.Where((rr)=> rr.DecisionStatus!=RunResultDecisionStatus.Unknown).Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["URP"]= result.UniqueLinkedResiduePairs.Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["Protein"]= result.UniqueProteins.Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["Hetero-PPI"]= result.HeteroProteinInteractions.Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["Homo-PPI"]= result.HomoProteinInteractions.Select((x)=>(IAggregateMatch)x).ToList();
            dsdict["PPI"]= result.ProteinProteinInteractions.Select((x)=>(IAggregateMatch)x).ToList();

            // Holds one ScoreDistDataSeriesItem per dictionary entry, in the order the dictionary
            // enumerates them.
            var collection = new List<ScoreDistDataSeriesItem>();
        
            // The trigger is a plain substring test, so notes with "False+", "True-" or any other
            // text containing "True"/"False" switch on the entrapment charts. Only "False+" and
            // "True-" then mark items as false.
            if (result.RunResults.Any((x) => x.Notes?.Contains("False") == true || x.Notes?.Contains("True") == true)) {
                {
                    // Seeds the false set with flagged run results. Later levels are added to the
                    // same set, so one set serves every chart's falseSelector.
                    var falseSet = new HashSet<IAggregateMatch>(result.RunResults.Where((x) => x.Notes?.Contains("False+") == true || x.Notes?.Contains("True-") == true ));
                    // A peptide pair counts as false only when its representative run result was
                    // flagged; its other members are not checked.
                    foreach (RunResultGroup urr in result.UniquePeptidePairs) {
                        if(falseSet.Contains(urr.RepresentativeRunResult))
                            falseSet.Add(urr);
                    }

                    // A residue pair inherits the flag only from the representative run result of
                    // the first peptide-pair group in its Support.
                    foreach (UniqueResiduePair urp in result.UniqueLinkedResiduePairs) {
                        if(falseSet.Contains(urp.Support.FirstOrDefault().Item2.RepresentativeRunResult))
                            falseSet.Add(urp);
                    }

                    // The null-conditional returns null when a protein has no peptide-pair
                    // support. Contains(null) is then false, because null is never added, so such
                    // proteins stay unmarked.
                    foreach (UniqueProtein up in result.UniqueProteins) {
                        if (falseSet.Contains(up.UniquePeptidePairSupport.FirstOrDefault()?.RepresentativeRunResult) ||
                            falseSet.Contains(up.UniquePeptidePairSupport.FirstOrDefault()?.RepresentativeRunResult)) {
                            falseSet.Add(up);
                        }
                    }
                    // Interactions are flagged from their own Notes, using the same
                    // "False+"/"True-" test, not through propagation from lower levels.
                    foreach (PPI ppi in result.ProteinProteinInteractions) {
                        if (ppi.Notes?.Contains("False+") == true || ppi.Notes?.Contains("True-") == true ) {
                            falseSet.Add(ppi);
                        }
                    }

                    foreach (var g in dsdict) {
                        // g.Value is a List<IAggregateMatch>, so T is IAggregateMatch. Membership
                        // in the false set decides which items become entrapment.
                        var dataSeries = CreateGTDistributionDataSeries(g.Value, g.Key+" Histogram","Score (%)" , (rr) => falseSet.Contains(rr), (rr) => rr.Score);
                        collection.Add(new ScoreDistDataSeriesItem(dataSeries, false));
                    }

                }
            }
            else{
                foreach (var g in dsdict) {
                    // With a List<IAggregateMatch> and a three-argument call, this binds to the
                    // generic overload, which sorts items by IsValid rather than DecisionStatus.
                    var dataSeries = CreateDistributionDataSeries(g.Value, g.Key+" Histogram","Score (%)" ,  (rr) => rr.Score);
                    collection.Add(new ScoreDistDataSeriesItem(dataSeries, false));
                }
            }
            // Assigned once here; the property has no setter, so the chart list is fixed for the
            // life of the view model.
            AvailableScoreDistributions = collection;
        }

      
        /// <summary>
        /// Read by the run-result, group, site and residue-pair builders each time they label the x
        /// axis, so a change affects only charts built afterwards.
        /// </summary>
        public string ScoreUnits { get; set; }

        /// <summary>
        /// Non-decoys form "Target". Decoys are split by the absolute monoisotopic offset of their
        /// mass modification, with a missing modification counted as 0. For example, an offset of
        /// -3.0 goes to "Mass-Shift Decoy", 0.05 goes to "Transferred Decoy", and exactly 0.1 fits
        /// neither series.
        /// </summary>
        protected ScoreDistributionData CreateMBRDistributionSeries(List<RunResult> rrs, string title) {
            var sdd = new ScoreDistributionData(title, "Score",  "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Target", rrs.Where((rr) => !rr.Decoy).Select((t) => (t.Score, 1.0)).ToList(),Colors.CornflowerBlue),
                    ("Mass-Shift Decoy", rrs.Where((rr) => rr.Decoy && Math.Abs(rr.LinkedPeptide.MassModification?.MonoisotopicMassOffset??0)>0.1).Select((t) => (t.Score, 1.0)).ToList(),Colors.Crimson),
                    ("Transferred Decoy", rrs.Where((rr) => rr.Decoy && Math.Abs(rr.LinkedPeptide.MassModification?.MonoisotopicMassOffset??0)<0.1).Select((t) => (t.Score, 1.0)).ToList(),Colors.DarkMagenta)
                });

            // Takes the first series whose title contains "Target" and sums the weights of its
            // points scoring at or above ScoreCutoff. Target scores 10, 40 and 70 with a cutoff of
            // 50 give 1.0.
            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Run results are sorted by their own DecisionStatus. Those still Unknown fit no series
        /// and are not drawn.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries(List<RunResult> rrs, string title,Func<RunResult,double> scoreSelector) {
            var sdd = new ScoreDistributionData(title, "Score (" + ScoreUnits+")", "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Rejected).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Rejected).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            // "Accepted Target" comes before "Rejected Target", so only accepted targets are
            // counted; rejected targets above the cutoff add nothing.
            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Decoy status comes from each group's representative run result, while Accepted/Rejected
        /// comes from the group itself. Groups with Unknown status are dropped.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries(List<RunResultGroup> rrs, string title,Func<RunResultGroup,double> scoreSelector) {
            var sdd = new ScoreDistributionData(title, "Score (" + ScoreUnits+")", "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.RepresentativeRunResult.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.RepresentativeRunResult.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Rejected).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => rr.RepresentativeRunResult.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => rr.RepresentativeRunResult.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Rejected).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Each run result is expanded into its cross-link sites. An accepted series needs an
        /// Accepted run result and a valid site. A rejected series takes every invalid site,
        /// whatever the run result's status. A valid site on a rejected run result therefore
        /// appears in no series.
        /// </summary>
        protected ScoreDistributionData CreateSitesDistributionDataSeries(List<RunResult> rrs, string title,Func<CrossLinkSite,double> scoreSelector) {
            var sdd = new ScoreDistributionData(title, "Score (" + ScoreUnits+")", "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).SelectMany((rr)=>rr.CrossLinkSites).Where((s)=>s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy).SelectMany((rr)=>rr.CrossLinkSites).Where((s)=>!s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => rr.Decoy && rr.DecisionStatus==RunResultDecisionStatus.Accepted).SelectMany((rr)=>rr.CrossLinkSites).Where((s)=>s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => rr.Decoy).SelectMany((rr)=>rr.CrossLinkSites).Where((s)=>!s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Sorting here uses only Decoy and IsValid, so every item lands in exactly one of the four
        /// series. scoreSelector decides the plotted value.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries<T>(List<T> rrs, string title, string xLabel, Func<T,double> scoreSelector) where T : IAggregateMatch {
            var sdd = new ScoreDistributionData(title, xLabel, "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy && !rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => (rr.Decoy||rr.Decoy) && rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => (rr.Decoy||rr.Decoy) && !rr.IsValid).Where((s)=>!s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Same split as the overload above, but the x value is always the item's Score.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries<T>(List<T> rrs, string title, string xLabel) where T : IAggregateMatch {
            var sdd = new ScoreDistributionData(title, xLabel, "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.IsValid).Select((t) => (t.Score, 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy && !rr.IsValid).Select((t) => (t.Score, 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => (rr.Decoy||rr.Decoy) && rr.IsValid).Select((t) => (t.Score, 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => (rr.Decoy||rr.Decoy) && !rr.IsValid).Where((s)=>!s.IsValid).Select((t) => (t.Score, 1.0)).ToList(),Colors.Sienna)
                });

            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Scatter form: the caller supplies decoy and validity tests and a y value per point,
        /// instead of a count of 1.0. The line series is turned off, and xLabel labels both axes.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries<T>(List<T> rrs,  string title,  string xLabel,Func<T,bool> isDecoy, Func<T,bool> isValid, Func<T, double> xSelector, Func<T,double> ySelector) {
            var sdd = new ScoreDistributionData(title, xLabel, xLabel, 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !isDecoy(rr) && isValid(rr)).Select((rr) => (xSelector(rr), ySelector(rr))).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !isDecoy(rr) && !isValid(rr)).Select((rr) => (xSelector(rr), ySelector(rr))).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => isDecoy(rr) && isValid(rr)).Select((rr) => (xSelector(rr), ySelector(rr))).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => isDecoy(rr) && !isValid(rr)).Select((rr) => (xSelector(rr), ySelector(rr))).ToList(),Colors.Sienna)
                }) {
                    AddLineSeries = false
                };

            // Here the cutoff total sums y values. Accepted targets at (60, 3) and (20, 5) with a
            // cutoff of 50 give 3.
            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Entrapment series hold non-decoys that falseSelector marks. Decoys that falseSelector
        /// marks match neither decoy series and none of the others, so they are not drawn.
        /// </summary>
        protected ScoreDistributionData CreateGTDistributionDataSeries<T>(List<T> rrs, string title, string xLabel, Func<T,bool> falseSelector, Func<T,double> xSelector) where T: IAggregateMatch {
            var sdd = new ScoreDistributionData(title, xLabel, "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.IsValid && !falseSelector(rr)).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy && !rr.IsValid && !falseSelector(rr)).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Entrapment", rrs.Where((rr) => !rr.Decoy && rr.IsValid && falseSelector(rr)).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Coral),
                    ("Rejected Entrapment", rrs.Where((rr) => !rr.Decoy && !rr.IsValid && falseSelector(rr)).Where((s)=>!s.IsValid).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Purple),
                    ("Accepted Decoy", rrs.Where((rr) => rr.Decoy && rr.IsValid && !falseSelector(rr)).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => rr.Decoy && !rr.IsValid && !falseSelector(rr)).Where((s)=>!s.IsValid).Select((t) => (xSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            // Only "Accepted Target" contributes, so accepted entrapment hits above the cutoff are
            // left out of HitsAboveCutoff.
            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }

        /// <summary>
        /// Residue pairs are sorted by their own Decoy and IsValid flags. The x axis uses the
        /// current ScoreUnits.
        /// </summary>
        protected ScoreDistributionData CreateDistributionDataSeries(List<UniqueResiduePair> rrs, string title,Func<UniqueResiduePair,double> scoreSelector) {
            var sdd = new ScoreDistributionData(title, "Score (" + ScoreUnits+")", "Count", 
                new List<(string seriesTitle, IList<(double, double)> points, Color color)>() {
                    ("Accepted Target", rrs.Where((rr) => !rr.Decoy && rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Chartreuse),
                    ("Rejected Target", rrs.Where((rr) => !rr.Decoy && !rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Indigo),
                    ("Accepted Decoy", rrs.Where((rr) => rr.Decoy && rr.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Crimson),
                    ("Rejected Decoy", rrs.Where((rr) => rr.Decoy && !rr.IsValid).Where((s)=>!s.IsValid).Select((t) => (scoreSelector(t), 1.0)).ToList(),Colors.Sienna)
                });

            sdd.HitsAboveCutoff = sdd.SeriesCollection.FirstOrDefault((s) => s.Item1.Contains("Target")).Item2.Where((pt) => pt.Item1 >= sdd.ScoreCutoff).Sum((pt) => pt.Item2);
        
            return sdd;
        }
        
        /// <summary>
        /// Set once in the constructor from the result name; see the constructor for the null case.
        /// </summary>
        public string Title { get; }

        public string Name { get; }

        /// <summary>
        /// One entry per dictionary label. Every entry is created with false as its second
        /// constructor argument.
        /// </summary>
        public IList<ScoreDistDataSeriesItem> AvailableScoreDistributions { get; }
    }
}
