/*
 * Holds one scored interaction between two UniqueProtein entries, A and B. A PPI is either built
 * empty, copied field by field, or merged from a collection of redundant entries for the same
 * pair. Merging combines their scores, Q values, areas, validity flags and group labels into one
 * entry. Derived properties give an order-independent key for the pair and flag whether both sides
 * name the same protein once the decoy prefix is removed. They also classify the pair by decoy
 * status. Key and IsObligate are cached on first read, so changing A or B after that leaves stale
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CrossLink.Core;
using CrossLink.Core.Domain;

namespace CrossLink.Processing.Steps.Scoring
{
    [DataContract(IsReference = true)]
    public class PPI : IAggregateMatch
    {
        public PPI() { }

        private string _key;
        private bool? _isObligate;

        /// <summary>
        /// The collection must not be empty, since First and Max throw on an empty sequence; A and
        /// B are taken from the first entry.
        /// </summary>
        public PPI(ICollection<PPI> redundant)
        {
            StateGroup = "";
            RunGroup = "";

            A = redundant.First().A;
            B = redundant.First().B;
            // The sum plus the best score is divided by count plus two, which pulls small groups
            // down toward the best score; for example, scores 2 and 4 give (6 + 4) / (2 + 2) =
            // 2.5.
            Score = (redundant.Sum(p => p.Score) + redundant.Max(p => p.Score)) / (redundant.Count + 2);
            // Harmonic mean of the Q values: 0.01 and 0.04 give 2 / (100 + 25) = 0.016, and a Q of
            // zero makes the sum infinite and the result 0.
            Q = redundant.Count / redundant.Sum(x => 1 / x.Q);
            XICArea = redundant.Average(x => x.XICArea);
            IsValid = redundant.Any(p => p.IsValid);
            // The run of the highest-scoring entry is used, with every "_i" removed from it.
            RunIdentifier = redundant.OrderByDescending(x => x.Score).First().RunIdentifier.Replace("_i", "");
            // Distinct labels are sorted before joining, so inputs "b", "a", "b" give "a_b"
            // whatever their order.
            RunGroup = string.Join("_", redundant.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
            StateGroup = string.Join("_", redundant.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
        }

        /// <summary>
        /// The cached key and obligate flag are not copied; the new instance computes them again on
        /// first read.
        /// </summary>
        public PPI(PPI clone)
        {
            RunIdentifier = clone.RunIdentifier;
            StateGroup = clone.StateGroup;
            RunGroup = clone.RunGroup;
            A = clone.A;
            B = clone.B;
            Score = clone.Score;
            Q = clone.Q;
            XICArea = clone.XICArea;
            IsValid = clone.IsValid;
            Notes = clone.Notes;
        }

        [DataMember(Order = 1)]
        public UniqueProtein A { get; set; }

        [DataMember(Order = 2)]
        public UniqueProtein B { get; set; }

        [DataMember(Order = 3)]
        public double Score { get; set; }

        [DataMember(Order = 4)]
        public double Q { get; set; }

        [DataMember(Order = 5)]
        public bool IsValid { get; set; }

        [DataMember(Order = 9)]
        public string StateGroup { get; set; }

        [DataMember(Order = 10)]
        public string RunGroup { get; set; }

        [DataMember(Order = 11)]
        public string Notes { get; set; }

        [DataMember(Order = 12)]
        public string RunIdentifier { get; set; }
        [DataMember(IsRequired = false)]
        public double XICArea { get; set; }

        public ProteinProteinInteraction ToExportWrapper()
        {
            // Support lists start empty here; only the scalar fields and the two Protein objects
            // carry over.
            return new ProteinProteinInteraction
            {
                BestRun = RunIdentifier,
                StateGroup = StateGroup,
                RunGroup = RunGroup,
                A = A.Protein,
                B = B.Protein,
                Score = Score,
                AlphaProteinScore = A.Score,
                BetaProteinScore = B.Score,
                IsValid = IsValid,
                XICArea = XICArea,
                Q = Q,
                UPPs = new List<RunResultGroup>(),
                URPs = new List<CrossLinkSite>(),
                Notes = Notes
            };
        }


        public string CategoryName { get { return IsObligate ? "Homotypic Interaction" : "Heterotypic Interaction"; } }
        public string Key
        {
            get
            {
                // The name that sorts later under CompareTo comes first, so A "P1" with B "P2" and
                // A "P2" with B "P1" both give "P2_P1".
                if (string.IsNullOrEmpty(_key))
                    _key = A.Protein.Name.CompareTo(B.Protein.Name) >= 0
                        ? A.Protein.Name + "_" + B.Protein.Name
                        : B.Protein.Name + "_" + A.Protein.Name;
                return _key;
            }
        }

        public bool Decoy { get { return A.Protein.IsDecoy || B.Protein.IsDecoy; } }
        /// <summary>
        /// True only when both sides are decoys of two different proteins.
        /// </summary>
        public bool IsDD { get { return A.Protein.IsDecoy && B.Protein.IsDecoy && !IsObligate; } }
        public bool IsObligate
        {
            get
            {
                // For example, "DECOY_X" paired with "X" counts as the same protein.
                if (!_isObligate.HasValue)
                {
                    // Strips the decoy prefix from names that start with it, then compares
                    // ordinally. The result is cached on first read.
                    _isObligate = string.Compare(B.Protein.Name.StartsWith(Constants.DecoyPrefix) ?
                        B.Protein.Name.Replace(Constants.DecoyPrefix, "") : B.Protein.Name,
                        A.Protein.Name.StartsWith(Constants.DecoyPrefix) ?
                        A.Protein.Name.Replace(Constants.DecoyPrefix, "") : A.Protein.Name,
                        StringComparison.Ordinal) == 0;
                }

                return _isObligate.Value;
            }
        }
        public bool IsTD
        {
            get
            {
                // True when exactly one side is a decoy, or when a self-pair has any decoy side;
                // "DECOY_X" with "DECOY_X" is therefore TD and not DD.
                return (A.Protein.IsDecoy ^ B.Protein.IsDecoy) ||
                       (IsObligate && Decoy);
            }
        }

        /// <summary>
        /// Gives 0 for a self-pair and 1 for a pair of two different proteins.
        /// </summary>
        public int CorrectionKey { get { return IsObligate ? 0 : 1; } }
    }
}
