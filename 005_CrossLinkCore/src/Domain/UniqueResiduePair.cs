/*
 * Models one unique linked residue pair: a site on one protein linked to a site on a second
 * protein, or on no second protein. It also holds the site matches and run groups that support the
 * pair, along with its score, q-value and validity. Decoy, homotypic and category flags are
 * derived from the two proteins. The merging constructor folds several redundant pairs into one.
 * The class is a reference-preserving data contract, so shared objects keep their identity when
 * serialized.
 */
namespace CrossLink.Core.Domain
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ObriRia.Core.Domain;

    [System.Runtime.Serialization.DataContractAttribute(IsReference = true)]
    public class UniqueResiduePair : IAggregateMatch
    {
        #region Fields

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ID { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RunIdentifier { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RunGroup { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string StateGroup { get; set; }

        /// <summary>
        /// The first entry supplies FirstSiteLabel, SecondSiteLabel and Key, so the order of this
        /// list decides those values.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public List<(SiteMatch Site, RunResultGroup RunResultGroup)> Support { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Protein FirstSiteProtein { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Protein SecondSiteProtein { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FirstSiteAbsolute { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int SecondSiteAbsolute { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Score { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Q { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsValid { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Notes { get; set; }

        /// <summary>
        /// Stays null until IsObligate is first read, then holds the computed answer.
        /// </summary>
        private bool? _isObligate;

        #endregion

        #region Properties

        /// <summary>
        /// A missing second protein counts as not decoy; FirstSiteProtein must be set or this
        /// throws.
        /// </summary>
        public bool Decoy => FirstSiteProtein.IsDecoy || (SecondSiteProtein?.IsDecoy ?? false);
        public bool IsDD => FirstSiteProtein.IsDecoy && SecondSiteProtein != null && SecondSiteProtein.IsDecoy && !IsObligate;

        /// <summary>
        /// &amp;&amp; binds tighter than ||: true when exactly one side is decoy, or when a decoy
        /// pair joins a protein to itself. For example, two decoy sides on the same protein give
        /// false from the XOR but true from the second term, while two decoy sides on different
        /// proteins give false here and true in IsDD.
        /// </summary>
        public bool IsTD => (FirstSiteProtein.IsDecoy ^ (SecondSiteProtein?.IsDecoy ?? false)) || Decoy && IsObligate;

        #endregion
        /// <summary>
        /// Replace strips every occurrence of the prefix in a name, not only the leading one,
        /// before the two names are compared.
        /// </summary>
        public bool IsObligate
        {
            get
            {
                // Cached after the first read, so a later change to either protein does not update
                // it. Names starting with the decoy prefix have it removed before the ordinal
                // compare.
                if (!_isObligate.HasValue)
                    _isObligate = SecondSiteProtein != null && string.Compare(SecondSiteProtein.Name.StartsWith(Constants.DecoyPrefix) ? SecondSiteProtein.Name.Replace(Constants.DecoyPrefix, "") : SecondSiteProtein.Name, FirstSiteProtein.Name.StartsWith(Constants.DecoyPrefix) ? FirstSiteProtein.Name.Replace(Constants.DecoyPrefix, "") : FirstSiteProtein.Name, StringComparison.Ordinal) == 0;

                return _isObligate.Value;
            }
        }

        public bool IsHomoDimer => IsObligate;

        /// <summary>
        /// An empty Support list yields an empty label rather than an exception.
        /// </summary>
        public string FirstSiteLabel => !Support.Any() ? "" : Support.First().Item1.Site.FirstSiteAbsoluteLabel;

        public string SecondSiteLabel => !Support.Any() ? "" : Support.First().Item1.Site.SecondSiteAbsoluteLabel;

        /// <summary>
        /// Unlike the labels, this throws when Support is empty.
        /// </summary>
        public string Key => Support.First().Item1.Site.GetURPKey();

        public bool InterProteinStatus => SecondSiteProtein != null && !IsHomoDimer;

        /// <summary>
        /// Only valid run results count; each area is floored to a long, and entries sharing a
        /// floored value are counted once, e.g. areas 10.7, 10.2 and 5.9 give keys 10, 10 and 5,
        /// summing to 15.
        /// </summary>
        public double XICArea => Support.Where(t => t.Item1.RunResult.IsValid).GroupBy(t => (long)Math.Floor(t.Item1.RunResult.XICArea)).Sum(g => g.Key);

        /// <summary>
        /// A pair with no second protein, or with the same protein on both sides, reports "Intra
        /// Protein"; every other pair reports "Heterotypic Inter Protein".
        /// </summary>
        public string CategoryName => !InterProteinStatus ? "Intra Protein" : !IsObligate ? "Heterotypic Inter Protein" : "Homotypic Inter Protein";

        /// <summary>
        /// Leaves Support null, so the label, Key and XICArea properties fail until it is assigned.
        /// </summary>
        public UniqueResiduePair()
        {

        }

        /// <summary>
        /// Needs a non-empty collection; ID, proteins and positions come from the first element.
        /// </summary>
        public UniqueResiduePair(ICollection<UniqueResiduePair> redundant)
        {
            ID = redundant.First().ID;
            // Tuple Distinct compares elements with Equals, so support shared by several inputs is
            // kept once.
            Support = redundant.SelectMany(x => x.Support).Distinct().ToList();
            FirstSiteProtein = redundant.First().FirstSiteProtein;
            SecondSiteProtein = redundant.First().SecondSiteProtein;
            FirstSiteAbsolute = redundant.First().FirstSiteAbsolute;
            SecondSiteAbsolute = redundant.First().SecondSiteAbsolute;

            // The best score is counted twice and the divisor is padded by two; for example scores
            // 3 and 5 give (8 + 5) / 4 = 3.25.
            Score = (redundant.Sum(p => p.Score) + redundant.Max(p => p.Score)) / (redundant.Count + 2);
            // Harmonic mean of the q-values: 0.01 and 0.04 give 2 / (100 + 25) = 0.016; a zero
            // q-value makes the sum infinite and the result 0.
            Q = redundant.Count / redundant.Sum(x => 1 / x.Q);
            IsValid = redundant.Any(x => x.IsValid);

            // Takes the run of the support entry with the highest aggregate score; since the sort
            // is stable, ties go to the earliest entry.
            RunIdentifier = Support.OrderByDescending(x => x.Item2.AggregateScore).First().Item1.RunResult.RunIdentifier;
            // Distinct groups are sorted and joined with underscores, so inputs "B", "A", "B" give
            // "A_B".
            RunGroup = string.Join("_", redundant.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
            StateGroup = string.Join("_", redundant.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
        }
    }
}
