/*
 * Holds scored evidence for a single protein together with the peptide-pair groups that support
 * it. An instance is built empty, around a Protein, or merged from redundant entries. Merging uses
 * the same score and Q formulas as PPI and takes the distinct union of the support groups. XICArea
 * is computed from the valid support groups on each read, and the entry counts as TD exactly when
 * its protein is a decoy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using CrossLink.Core.Domain;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps.Scoring
{
    [DataContract(IsReference = true)]
    public class UniqueProtein : IAggregateMatch
    {
        /// <summary>
        /// The support list is created up front so that XICArea and merging can enumerate it
        /// without a null check.
        /// </summary>
        public UniqueProtein()
        {
            UniquePeptidePairSupport = new List<RunResultGroup>();
        }

        public UniqueProtein(Protein p)
        {
            Protein = p;
            UniquePeptidePairSupport = new List<RunResultGroup>();
        }


        public UniqueProtein(ICollection<UniqueProtein> redundant)
        {
            Protein = redundant.First().Protein;
            // Scores 3 and 5 give (8 + 5) / (2 + 2) = 3.25; an empty collection throws in First
            // and Max.
            Score = (redundant.Sum(p => p.Score) + redundant.Max(p => p.Score)) / (redundant.Count + 2);
            Q = redundant.Count / redundant.Sum(x => 1 / x.Q);
            IsValid = redundant.Any(p => p.IsValid);
            // Duplicates are removed with RunResultGroup's own equality, so groups shared by
            // several redundant entries are counted once.
            UniquePeptidePairSupport = redundant.SelectMany(x => x.UniquePeptidePairSupport).Distinct().ToList();
            // The run comes from the support group with the highest AggregateScore, or is "_" when
            // no support remains.
            RunIdentifier = UniquePeptidePairSupport.OrderByDescending(x => x.AggregateScore).FirstOrDefault()?.RunIdentifier ?? "_";
            RunGroup = string.Join("_", redundant.Select(x => x.RunGroup).Distinct().OrderBy(x => x));
            StateGroup = string.Join("_", redundant.Select(x => x.StateGroup).Distinct().OrderBy(x => x));
        }

        public string Key { get { return Protein.Name; } }
        [DataMember(Order = 1)]
        public Protein Protein { get; set; }
        [DataMember(Order = 2)]
        public double Score { get; set; }
        [DataMember(Order = 3)]
        public double Q { get; set; }
        [DataMember(Order = 4)]
        public bool IsValid { get; set; }
        [DataMember(Order = 5)]
        public List<RunResultGroup> UniquePeptidePairSupport { get; set; }
        [DataMember(Order = 6)]
        public string StateGroup { get; set; }
        [DataMember(Order = 7)]
        public string RunGroup { get; set; }
        [DataMember(Order = 8)]
        public string RunIdentifier { get; set; }

        [DataMember]
        public string Notes { get; set; }
        /// <summary>
        /// A missing Protein counts as not a decoy.
        /// </summary>
        public bool Decoy { get { return Protein?.IsDecoy ?? false; } }
        public bool IsDD { get { return false; } }
        public bool IsTD { get { return Decoy; } }
        public double XICArea
        {
            get
            {
                // Only valid groups count, and the sum is 0 when there are none.
                return UniquePeptidePairSupport.Where(upp => upp.IsValid).Sum(upp => upp.XICArea);
            }
        }
        public string CategoryName { get { return "Unique Protein"; } }
    }
}
