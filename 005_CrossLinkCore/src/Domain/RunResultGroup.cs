/*
 * Gathers run results into one aggregate match. Key, Decoy, IsDD, IsTD and CategoryName all read
 * the representative run result. A group is built from run results or by merging other groups, and
 * it can be split again by mass modification or by FDR class. The merge and split paths combine
 * Score as sum plus max over count plus two, and Q as a harmonic mean. Score and IsValid are views
 * over AggregateScore and DecisionStatus.
 */
namespace CrossLink.Core.Domain
{
    using SelvaTor.Core.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the <see cref="RunResultGroup" />
    /// </summary>
    [DataContract(IsReference = true)]
    public class RunResultGroup: DerivableDataContractReferenceBase, IAggregateMatch
    {
        #region Fields
        private double _shareScore;
        private double _relativeShareScore;
        private double _expectationScore;
        private double _siteScore;
        /// <summary>
        /// Null until SelectedSites is assigned. While it is null, SelectedSites is rebuilt from
        /// the run results and WeighedSites has entries. Once it is set, SelectedSites returns this
        /// list and WeighedSites is empty.
        /// </summary>
        private List<CrossLinkSite> _selectedSites;
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with an empty list, so RunResults is not null after this constructor. The group
        /// labels and scores keep their defaults.
        /// </summary>
        public RunResultGroup()
        {
            RunResults = new List<RunResult>();
        }

        /// <summary>
        /// Copies the given results, then labels the group with the distinct RunGroup and
        /// StateGroup values, sorted and joined by underscores: run groups B, A, B give "A_B".
        /// RunIdentifier comes from the representative result's sample, or is empty when there is
        /// no representative.
        /// </summary>
        public RunResultGroup(IEnumerable<RunResult> runResults) : this()
        {
            RunResults.AddRange(runResults);

            this.RunGroup = string.Join("_", runResults.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
            this.StateGroup = string.Join("_", runResults.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
            RunIdentifier = RepresentativeRunResult?.Run?.Sample.Identifier ?? string.Empty;
        }

        /// <summary>
        /// Merges several groups: their run results are concatenated and passed through Distinct.
        /// DecisionStatus becomes Accepted if any input group is valid, else Rejected. The
        /// collection must be non-empty, since Max throws on an empty sequence.
        /// </summary>
        public RunResultGroup(ICollection<RunResultGroup> redundant)
        {
            RunResults = redundant.SelectMany(x => x.RunResults).Distinct().ToList();

            // Combined score is the sum plus the best score, over count+2, as in the other merges.
            // Example: scores 4 and 2 give 10/4 = 2.5.
            Score = (redundant.Sum(p => p.Score) + redundant.Max(p => p.Score)) / (redundant.Count + 2);
            // Q is the harmonic mean of the group Q values: Q 0.01 and 0.02 give 2 / (100 + 50),
            // about 0.0133. A zero Q makes the sum infinite, so the result is 0.
            Q = redundant.Count / redundant.Sum(x => 1.0 / x.Q);
            IsValid = redundant.Any(p => p.IsValid);
            
            // Runs after RunResults is filled, so the representative is taken from the merged
            // list.
            RunIdentifier = RepresentativeRunResult?.Run?.Sample.Identifier ?? string.Empty;
            this.RunGroup = string.Join("_", redundant.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
            this.StateGroup = string.Join("_", redundant.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
        }
        #endregion


        #region Properties

        /// <summary>
        /// Prefers accepted results and falls back to all results when none is accepted. Among the
        /// candidates the highest Score wins, and because OrderByDescending is stable, ties go to
        /// the earliest in list order. A null or empty list gives null, and then Key, Decoy, IsDD
        /// and IsTD throw.
        /// </summary>
        public RunResult RepresentativeRunResult
        {
            get
            {
                if(RunResults == null || !RunResults.Any())
                {
                    return null;
                }

                var results = RunResults.Where(rr => rr.DecisionStatus == RunResultDecisionStatus.Accepted).ToList();
                if (!results.Any()) { results = RunResults; }

                return results.OrderByDescending(rr => rr.Score).First();
            }
        }



        /// <summary>
        /// The setter is private, so only the constructors replace the list; other code changes it
        /// through the list itself.
        /// </summary>
        [DataMember]
        public virtual List<RunResult> RunResults
        {
            get; private set;
        }


        /// <summary>
        /// Without an explicit assignment, each read builds a new list of the valid sites from
        /// every run result, treating a null site list as empty. The setter copies the given
        /// sequence into a list.
        /// </summary>
        public IEnumerable<CrossLinkSite> SelectedSites 
        {
            get
            {
                return _selectedSites ?? RunResults
                    .SelectMany(item => item.CrossLinkSites ?? new List<CrossLinkSite>())
                    .Where(item => item.IsValid)
                    .ToList();
            } 
            set
            {
                _selectedSites = value.ToList();
            }
        }

        /// <summary>
        /// The query is lazy, so each enumeration rereads RunResults and builds new SiteMatch
        /// objects.
        /// </summary>
        public IEnumerable<SiteMatch> WeighedSites
        {
            // This is empty once sites have been chosen explicitly. Otherwise it gives one entry
            // per run result that has a non-empty site list. If no site is valid, the highest-scoring
            // invalid one is used.
            get => (RunResults == null || _selectedSites != null)? new List<SiteMatch>() : 
                RunResults.Select(item =>
                {
                    if (item.CrossLinkSites == null || !item.CrossLinkSites.Any())
                    {
                        return null;
                    }

                    CrossLinkSite site = item.CrossLinkSites
                                             .Where(s => s.IsValid)
                                             .OrderByDescending(s => s.SiteScore)
                                             .FirstOrDefault();
                    
                    // Empty lists are skipped above, so First always finds a site here.
                    if (site == null) { site = item.CrossLinkSites.OrderByDescending(s => s.SiteScore).First(); }

                    // Each entry pairs the chosen site with its run result and that result's best
                    // fragment RT, and takes the result's Score. It is valid only when the site is
                    // valid and the result is accepted.
                    return new SiteMatch(site, item, item.BestFragmentRT)
                    {
                        IsValid = site.IsValid && item.DecisionStatus == RunResultDecisionStatus.Accepted,
                        Score = item.Score
                    };
                }).Where(x => x != null);
        }

        #region IAggregateMatch Requirements
        [DataMember]
        public string StateGroup { get; set; }

        [DataMember]
        public string RunIdentifier { get; set; }

        [DataMember]
        public string RunGroup { get; set; }

        [DataMember]
        public double AggregateScore {get;set;}

        /// <summary>
        /// Floors each valid result's area to a whole number, groups by that value and sums the
        /// keys, so equal floored areas count once: areas 10.4, 10.9 and 3.2 give 10 + 3 = 13.
        /// </summary>
        public double XICArea { get => RunResults.Where(rr => rr.IsValid).GroupBy(rr => (long)Math.Floor(rr.XICArea)).Sum(g => g.Key); }
        public string CategoryName => GetFDRClassString(this);

        [DataMember]
        public RunResultDecisionStatus DecisionStatus { get; set; }

        [DataMember]
        public double Q { get; set; }


        [DataMember]
        public string Notes { get; set; }
        #endregion

        /// <summary>
        /// Another name for AggregateScore; both read and write the same value.
        /// </summary>
        public double Score { get => AggregateScore; set { AggregateScore = value; } }

        /// <summary>
        /// True only for Accepted. Assigning false sets Rejected, replacing any other status.
        /// </summary>
        public bool IsValid { get => DecisionStatus == RunResultDecisionStatus.Accepted; set => DecisionStatus = value ? RunResultDecisionStatus.Accepted : RunResultDecisionStatus.Rejected; }

        public string Key => RepresentativeRunResult.LinkedPeptide.UniquePeptidePairKey();

        public bool Decoy => RepresentativeRunResult.Decoy;
        
        /// <summary>
        /// True when the representative is a decoy that has a beta peptide whose decoy flag matches
        /// the alpha peptide's, and IsHomotypicInterLink is false.
        /// </summary>
        public bool IsDD
        {
            get
            {
                return RepresentativeRunResult.Decoy 
                    && RepresentativeRunResult.LinkedPeptide.BetaPeptide != null 
                    && RepresentativeRunResult.LinkedPeptide.AlphaPeptide.IsDecoy == RepresentativeRunResult.LinkedPeptide.BetaPeptide.IsDecoy
                    && !RepresentativeRunResult.LinkedPeptide.IsHomotypicInterLink;
            }
        }

        /// <summary>
        /// Because == binds tighter than ^, this is Alpha.IsDecoy xor (Beta?.IsDecoy == true). A
        /// missing beta peptide counts as false, so a decoy alpha with no beta gives true. The ||
        /// branch also accepts a decoy representative whose link is a homotypic inter-link.
        /// </summary>
        public bool IsTD
        {
            get
            {
                return RepresentativeRunResult.LinkedPeptide.AlphaPeptide.IsDecoy ^ RepresentativeRunResult.LinkedPeptide.BetaPeptide?.IsDecoy == true
                    || Decoy && RepresentativeRunResult.LinkedPeptide.IsHomotypicInterLink;
            }
        }

        public double ShareScore { get => _shareScore; set => _shareScore = value; }
        public double RelativeShareScore { get => _relativeShareScore; set => _relativeShareScore = value; }
        public double SiteScore { get => _siteScore; set => _siteScore = value; }
        public double ExpectationScore { get => _expectationScore; set => _expectationScore = value; }
        #endregion


        #region Methods
        /// <summary>
        /// Splits the run results by mass modification name into lazily built groups, using
        /// "Unbound" when there is no modification. The constructor sets each group's labels, then
        /// the initializer overrides its scores. A group is valid only if this group is valid and
        /// at least one member is. Score and SiteScore use sum plus max over count plus two: scores
        /// 6, 3, 3 give (12 + 6) / 5 = 3.6. Q is the harmonic mean, and the share scores are plain
        /// averages.
        /// </summary>
        public IEnumerable<RunResultGroup> ToModifiedPeptidePairs() => RunResults.GroupBy(rr => rr.LinkedPeptide.MassModification?.Name ?? "Unbound")
              .Select(g => new RunResultGroup(g)
              {
                  IsValid = IsValid && g.Any(x => x.IsValid),
                  Score = (g.Sum(p => p.Score) + g.Max(p => p.Score)) / (g.Count() + 2),
                  Q = g.Count() / g.Sum(x => 1.0 / x.Q),
                  ShareScore = g.Average(x => x.SpectrumShare),
                  RelativeShareScore = g.Average(x => x.RelativeShareScore),
                  SiteScore = (g.Sum(p => p.BestSiteScore) + g.Max(p => p.BestSiteScore)) / (g.Count() + 2),
                  Notes = Notes,
              });

        /// <summary>
        /// Same aggregation as ToModifiedPeptidePairs, but grouped by each run result's integer FDR
        /// class.
        /// </summary>
        public IEnumerable<RunResultGroup> ToLinkedPeptidePairs() => RunResults.GroupBy(rr => rr.FDRClass)
              .Select(g => new RunResultGroup(g)
              {
                  IsValid = IsValid && g.Any(x => x.IsValid),
                  Score = (g.Sum(p => p.Score) + g.Max(p => p.Score)) / (g.Count() + 2),
                  Q = g.Count() / g.Sum(x => 1.0 / x.Q),
                  ShareScore = g.Average(x => x.SpectrumShare),
                  RelativeShareScore = g.Average(x => x.RelativeShareScore),
                  SiteScore = (g.Sum(p => p.BestSiteScore) + g.Max(p => p.BestSiteScore)) / (g.Count() + 2),
                  Notes = Notes,
              });

        /// <summary>
        /// An empty run result list gives an empty string; otherwise the representative's class
        /// decides the label.
        /// </summary>
        public static string GetFDRClassString(RunResultGroup rr)
        {
            if (rr.RunResults?.Any() == false) { return ""; }
            
            return GetFDRClassString(rr.RepresentativeRunResult.FDRClass);
        }

        public static string GetFDRClassString(RunResult rr)
        {
            if (rr == null) 
            {
                return "";
            }

            return GetFDRClassString(rr.FDRClass);
        }


        /// <summary>
        /// Maps classes 1 to 6 to their labels; 0 and any other value fall through to "Global".
        /// </summary>
        public static string GetFDRClassString(int c)
        {
            switch (c)
            {
                case 1: return "Unbound/Free";
                case 2: return "Mono-Link";
                case 3: return "Loop-Link";
                case 4: return "Intra-Protein";
                case 5: return "Homotypic Inter-Protein";
                case 6: return "Heterotypic Inter-Protein";
                default: return "Global";
            }
        }

        /// <summary>
        /// Reverses the label mapping above and also accepts a second set of spellings. Matching is
        /// exact and case-sensitive, apart from the two Global forms. Every label from
        /// GetFDRClassString(int) maps back to its class, Global maps to 0, and unknown text gives
        /// -1.
        /// </summary>
        public static int GetFDRClass(string c)
        {
            switch (c){
                case "Inter-protein  X-link": return 6;
                case "Intra-protein X-link": return 4;
                case "Free peptide": return 1;
                case "Mono-link": return 2;
                case "Loop-link": return 3;
                case "Obligate inter-protein X-link": return 5;
                case "Unbound/Free": return 1;
                case "Mono-Link": return 2;
                case "Loop-Link": return 3;
                case "Intra-Protein": return 4;
                case "Homotypic Inter-Protein": return 5;
                case "Heterotypic Inter-Protein": return 6;
                case "global": case "Global": return 0;
                default: return -1;
            }
        }

        #endregion
    }
}
