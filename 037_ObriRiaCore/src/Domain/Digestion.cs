/*
 * Turns an amino-acid sequence string into candidate peptides according to a configurable cleavage
 * rule. GetCleaveSiteIndexes finds the cut positions, and Digest combines them into half-open
 * [begin, end) ranges according to DigestionType. PerformCut turns each range into zero or more
 * Peptide objects, one per allowed charge, and AddPeptides merges them into one HashSet, numbering
 * each newly added peptide. GetCleaveSiteIndexes and Digest each have a serial overload and a
 * ParallelOptions overload that uses Parallel.For, with locks guarding the shared list and set.
 * Subclasses configure a rule by setting Name, CleaveSiteType, DigestionType, CleaveSites and
 * Exceptions in their constructors.
 */
using SelvaTor.Core.Serialization;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using ObriRia.Core.Utility;
using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    [DataContract]
    public class Digestion : DerivableDataContractBase
    {
        public Digestion()
        {

        }

        private string name;
        private List<char> cleaveSites;
        private List<DigestionException> exceptions;
        private CleaveSiteType cleaveSiteType;
        private DigestionType digestionType;
        /// <summary>
        /// Peptide length limits in residues, inclusive on both ends, which PerformCut checks
        /// against end - begin.
        /// </summary>
        private int minPeptideSize = 4;
        private int maxPeptideSize = 50;
        /// <summary>
        /// Inclusive charge range; PerformCut emits one peptide for each charge in it whose mass
        /// passes the mass window.
        /// </summary>
        private int minCharge = 1;
        private int maxCharge = 10;
        /// <summary>
        /// Inclusive mass window. Charge 1 is tested on the monoisotopic mass itself, and other
        /// charges on the mass converted to that charge in PerformCut.
        /// </summary>
        private double minMassCharge = 300;
        private double maxMassCharge = 1400;

        [DataMember(Order = 1)]
        public virtual string Name { get { return name; } set { name = value; } }

        [DataMember(Order = 2)]
        public virtual int MinPeptideSize { get { return minPeptideSize; } set { minPeptideSize = value; } }

        [DataMember(Order = 3)]
        public virtual DigestionType DigestionType { get { return digestionType; } set { digestionType = value; } }

        [DataMember(Order = 4)]
        public virtual int MaxPeptideSize { get { return maxPeptideSize; } set { maxPeptideSize = value; } }

        [DataMember(Order = 5)]
        public virtual int MinPeptideCharge { get { return minCharge; } set { minCharge = value; } }

        [DataMember(Order = 6)]
        public virtual int MaxPeptideCharge { get { return maxCharge; } set { maxCharge = value; } }

        [DataMember(Order = 7)]
        public virtual CleaveSiteType CleaveSiteType { get { return cleaveSiteType; } set { cleaveSiteType = value; } }

        [DataMember(Order = 8)]
        public virtual double MinMassCharge { get { return minMassCharge; } set { minMassCharge = value; } }

        [DataMember(Order = 9)]
        public virtual double MaxMassCharge { get { return maxMassCharge; } set { maxMassCharge = value; } }

        /// <summary>
        /// Created empty on first read, so callers can add residues without a null check; the
        /// setter is internal, so outside assemblies can only edit the list itself.
        /// </summary>
        [DataMember(Order = 10)]
        public virtual List<char> CleaveSites { get { return cleaveSites ?? (cleaveSites = new List<char>()); } internal set { cleaveSites = value; } }

        /// <summary>
        /// Created lazily, like CleaveSites; a single entry that triggers is enough to drop a
        /// cleave site in GetCleaveSiteIndexes.
        /// </summary>
        [DataMember(Order = 11)]
        public virtual List<DigestionException> Exceptions
        {
            get
            {
                if (exceptions == null)
                {
                    exceptions = new List<DigestionException>();
                }
                return exceptions;
            }
            internal set { exceptions = value; }
        }

        /// <summary>
        /// Returns sorted, distinct cut positions, where position p means a cut between
        /// sequence[p-1] and sequence[p]. For Unspecific, every interior boundary 1..Length-1 is
        /// returned. Otherwise, each residue found in CleaveSites and not vetoed by an exception
        /// yields a cut after it (C-terminal), before it (N-terminal) or on both sides. Example: in
        /// "GAKLM", K as a C-terminal site gives [3], and as an N-terminal site gives [2]. An empty
        /// sequence gives an empty list.
        /// </summary>
        public virtual IList<int> GetCleaveSiteIndexes(string sequence)
        {
            var list = new List<int>();
            if (digestionType == DigestionType.Unspecific)
            {
                for (int i = 1; i < sequence.Length; i++)
                {
                    list.Add(i);
                }
                return list;
            }
            // i is one past the residue being tested, so i is the boundary after it and i - 1 the
            // boundary before it; a site on the first residue can therefore yield 0, and one on
            // the last residue can yield Length.
            for (int i = 1; i <= sequence.Length; i++)
            {
                if (CleaveSites.Contains(sequence[i - 1]))
                {
                    bool exceptionAdded = true;

                    // One triggered exception is enough to drop this site, so the loop stops at
                    // the first hit.
                    foreach (var e in Exceptions)
                    {
                        if (e.ExceptionTriggered(sequence, i - 1))
                        {
                            exceptionAdded = false;
                            break;
                        }
                    }

                    if (exceptionAdded)
                    {
                        if (cleaveSiteType == CleaveSiteType.CTerminalCleaveSite)
                        {
                            list.Add(i);
                        }
                        else if (cleaveSiteType == CleaveSiteType.NTerminalCleaveSite)
                        {
                            list.Add(i - 1);
                        }
                        else if (cleaveSiteType == CleaveSiteType.Both)
                        {
                            list.Add(i);
                            // Both sides of the residue become boundaries, so "GAKLM" with K adds
                            // 3 and 2.
                            list.Add(i - 1);
                        }
                    }
                }
            }

            // Distinct matters for Both, where neighbouring site residues add the same boundary
            // twice: "KK" adds 1, 0, then 2, 1.
            return list.Distinct().OrderBy(item => item).ToList();
        }

        /// <summary>
        /// Gives the same positions as the serial overload. Iterations run concurrently under po,
        /// so additions are made under a lock on the list and arrive in no fixed order; the final
        /// Distinct and OrderBy restore ascending order.
        /// </summary>
        public virtual IList<int> GetCleaveSiteIndexes(ParallelOptions po, string sequence)
        {
            var cleaveSiteIndexes = new List<int>();
            if (digestionType == DigestionType.Unspecific)
            {
                for (int i = 1; i < sequence.Length; i++)
                {
                    cleaveSiteIndexes.Add(i);
                }
                return cleaveSiteIndexes;
            }
            // The upper bound is exclusive, so i runs 1..Length, as in the serial loop.
            Parallel.For(1, sequence.Length + 1, po, i =>
            {
                if (CleaveSites.Contains(sequence[i - 1]))
                {
                    var exceptionAdded = true;

                    foreach (var e in Exceptions)
                    {
                        if (e.ExceptionTriggered(sequence, i - 1))
                        {
                            exceptionAdded = false;
                            break;
                        }
                    }

                    if (exceptionAdded)
                    {
                        if (cleaveSiteType == CleaveSiteType.CTerminalCleaveSite)
                        {
                            lock (cleaveSiteIndexes)
                            {
                                cleaveSiteIndexes.Add(i);
                            }
                        }
                        else if (cleaveSiteType == CleaveSiteType.NTerminalCleaveSite)
                        {
                            lock (cleaveSiteIndexes)
                            {
                                cleaveSiteIndexes.Add(i - 1);
                            }
                        }
                        else if (cleaveSiteType == CleaveSiteType.Both)
                        {
                            lock (cleaveSiteIndexes)
                            {
                                cleaveSiteIndexes.Add(i);
                                cleaveSiteIndexes.Add(i - 1);
                            }
                        }
                    }
                }
            });

            return cleaveSiteIndexes
                .Distinct()
                .OrderBy(item => item)
                .ToList();
        }

        /// <summary>
        /// Parallel counterpart of Digest(string). The HashSet and id counter are captured by the
        /// lambdas and shared, and AddPeptides makes every write under a lock on the set. Ids
        /// depend on which iteration reaches AddPeptides first, so their numbering can vary between
        /// runs.
        /// </summary>
        public virtual IList<Peptide> Digest(ParallelOptions po, string sequence)
        {
            var peptideIdCount = 1;
            var peptideMap = new HashSet<Peptide>();
            var digestionType = DigestionType;
            switch (digestionType)
            {
                case DigestionType.Specific:
                    var cleaveSiteIndexes = GetCleaveSiteIndexes(po, sequence);
                    // Prepending 0 makes the sequence start a boundary, so the first fragment can
                    // begin at residue 0; the sequence end is not stored but is paired with each
                    // start below.
                    cleaveSiteIndexes.Insert(0, 0);
                    // Each start boundary is paired with every later boundary and with the
                    // sequence end, so maxPeptideSize is the only limit on spanned sites. Example:
                    // boundaries [0, 5, 9] on a length-12 sequence give (0,5), (0,9), (0,12),
                    // (5,9), (5,12), (9,12).
                    Parallel.For(0, cleaveSiteIndexes.Count, po, i =>
                    {
                        for (int j = 1; j <= cleaveSiteIndexes.Count; j++)
                        {
                            // j runs past the end of the list and relies on this break; without
                            // it, i + j would index beyond cleaveSiteIndexes.
                            if (i + j >= cleaveSiteIndexes.Count)
                                break;
                            AddPeptides(PerformCut(sequence, cleaveSiteIndexes[i], cleaveSiteIndexes[i + j]), ref peptideMap, ref peptideIdCount);
                        }

                        AddPeptides(PerformCut(sequence, cleaveSiteIndexes[i], sequence.Length), ref peptideMap, ref peptideIdCount);
                    });
                    break;
                case DigestionType.SemiSpecific:
                    // Semi-specific ranges need only one end on a cleave site, so no 0 is inserted
                    // here.
                    var semiSpecificCleaveSiteIndexes = GetCleaveSiteIndexes(po, sequence);
                    Parallel.For(0, semiSpecificCleaveSiteIndexes.Count, po, i =>
                    {
                        // Every range ending at site s and starting anywhere before it, and every
                        // range starting at s and ending anywhere up to Length, is cut. The
                        // zero-length (s, s) is rejected by PerformCut's size check while
                        // minPeptideSize is above 0. Example: s = 3 with Length 6 gives (0,3),
                        // (1,3), (2,3), (3,3), (3,4), (3,5), (3,6).
                        for (int j = 0; j < semiSpecificCleaveSiteIndexes[i]; j++)
                        {
                            AddPeptides(PerformCut(sequence, j, semiSpecificCleaveSiteIndexes[i]), ref peptideMap, ref peptideIdCount);
                        }
                        for (int j = semiSpecificCleaveSiteIndexes[i]; j <= sequence.Length; j++)
                        {
                            AddPeptides(PerformCut(sequence, semiSpecificCleaveSiteIndexes[i], j), ref peptideMap, ref peptideIdCount);
                        }
                    });
                    break;
                case DigestionType.Unspecific:
                    // Every start from 0 to Length-1 is paired with every later end, which gives
                    // all substrings before filtering.
                    Parallel.For(0, sequence.Length, po, start =>
                    {
                        for (var end = start + 1; end <= sequence.Length; end++)
                        {
                            AddPeptides(PerformCut(sequence, start, end), ref peptideMap, ref peptideIdCount);
                        }
                    });
                    break;
            }
            return peptideMap.ToList();
        }

        /// <summary>
        /// Serial form of the digestion; peptides are numbered in the order they are first added.
        /// </summary>
        public virtual IList<Peptide> Digest(string sequence)
        {
            var peptideIdCount = 1;
            var peptideMap = new HashSet<Peptide>();
            var digestionType = DigestionType;
            switch (digestionType)
            {
                case DigestionType.Specific:
                    // Same boundary pairing as in the parallel overload, run in order.
                    var cleaveSiteIndexes = GetCleaveSiteIndexes(sequence);
                    cleaveSiteIndexes.Insert(0, 0);
                    for (int i = 0; i < cleaveSiteIndexes.Count; i++)
                    {
                        for (int j = 1; j <= cleaveSiteIndexes.Count; j++)
                        {
                            if (i + j >= cleaveSiteIndexes.Count)
                                break;
                            AddPeptides(PerformCut(sequence, cleaveSiteIndexes[i], cleaveSiteIndexes[i + j]), ref peptideMap, ref peptideIdCount);
                        }

                        AddPeptides(PerformCut(sequence, cleaveSiteIndexes[i], sequence.Length), ref peptideMap, ref peptideIdCount);
                    }
                    break;
                case DigestionType.SemiSpecific:
                    var semiSpecificCleaveSiteIndexes = GetCleaveSiteIndexes(sequence);
                    for (int i = 0; i < semiSpecificCleaveSiteIndexes.Count; i++)
                    {
                        for (int j = 0; j < semiSpecificCleaveSiteIndexes[i]; j++)
                        {
                            AddPeptides(PerformCut(sequence, j, semiSpecificCleaveSiteIndexes[i]), ref peptideMap, ref peptideIdCount);
                        }
                        for (int j = semiSpecificCleaveSiteIndexes[i]; j <= sequence.Length; j++)
                        {
                            AddPeptides(PerformCut(sequence, semiSpecificCleaveSiteIndexes[i], j), ref peptideMap, ref peptideIdCount);
                        }
                    }
                    break;
                case DigestionType.Unspecific:
                    // Starts stop at Length - 2 here, so a range beginning at the last residue is
                    // never cut; with the default minPeptideSize of 4, such a one-residue range
                    // would be rejected anyway.
                    for (int i = 0; i < sequence.Length - 1; i++)
                    {
                        for (int j = i + 1; j <= sequence.Length; j++)
                        {
                            AddPeptides(PerformCut(sequence, i, j), ref peptideMap, ref peptideIdCount);
                        }
                    }
                    break;
            }
            return peptideMap.ToList();
        }

        /// <summary>
        /// Returns Name, which is null unless a subclass or caller sets it.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Each peptide is checked and added under a lock on the set, so concurrent Parallel.For
        /// iterations can call this. A peptide the set already contains (by Peptide's own equality)
        /// is skipped without getting an id. New peptides get consecutive ids counting up from
        /// peptideIdCount.
        /// </summary>
        protected virtual void AddPeptides(IEnumerable<Peptide> peptides, ref HashSet<Peptide> peptideMap, ref int peptideIdCount)
        {
            foreach (var peptide in peptides)
            {
                lock (peptideMap)
                {
                    if (peptideMap.Contains(peptide))
                        continue;
                    peptide.Id = peptideIdCount;
                    peptideMap.Add(peptide);
                    peptideIdCount++;
                }
            }
        }

        /// <summary>
        /// Lazy iterator: nothing here runs until AddPeptides enumerates it. It yields nothing when
        /// end - begin is outside [minPeptideSize, maxPeptideSize] or the fragment contains '-' or
        /// 'X'. Otherwise it yields the charge-1 peptide if 1 is in the charge range and its mass
        /// is inside the window, then one peptide for each other charge whose converted mass is
        /// inside the window.
        /// </summary>
        protected virtual IEnumerable<Peptide> PerformCut(string sequence, int begin, int end)
        {
            if (end - begin < minPeptideSize || end - begin > maxPeptideSize)
                yield break;
            var seq = sequence.Substring(begin, end - begin);
            if (seq.Contains("-") || seq.Contains("X"))
                yield break;
            // AminoAcidStart is 1-based and AminoAcidStop is the 1-based last residue; begin 2,
            // end 6 covers sequence[2..5] with start 3 and stop 6.
            var modelPep = new Peptide
            {
                Sequence = seq,
                Charge = 1,
                AminoAcidStart = begin + 1,
                AminoAcidStop = end
            };
            // Flanks are set only where a neighbouring residue exists, so a peptide at either
            // sequence end leaves that flank unset.
            if (begin > 0)
            {
                modelPep.FlankNAminoAcid = sequence[begin - 1].ToString();
            }
            if (end < sequence.Length)
            {
                modelPep.FlankCAminoAcid = sequence[end].ToString();
            }
            // This charge-1 mass is the base from which every other charge's mass is converted
            // below.
            modelPep.MonoIsotopicMass = PeptideUtility.GetMonoIsotopicMass(modelPep);
            if (minCharge <= 1 && maxCharge >= 1)
            {
                if (modelPep.MonoIsotopicMass >= minMassCharge && modelPep.MonoIsotopicMass <= maxMassCharge)
                {
                    yield return modelPep;
                }
            }
            for (int charge = minCharge; charge <= maxCharge; charge++)
            {
                // Charge 1 was handled above, using the model peptide itself.
                if (charge == 1)
                    continue;
                var mass = PeptideUtility.GetChargedMassFromDifferentCharge(modelPep.MonoIsotopicMass, 1, charge);
                if (mass < minMassCharge || mass > maxMassCharge)
                    continue;
                // Each charge gets its own Peptide that copies the model's sequence, positions and
                // flanks.
                var pep = new Peptide
                {
                    Charge = charge,
                    MonoIsotopicMass = mass,
                    Sequence = modelPep.Sequence,
                    AminoAcidStart = modelPep.AminoAcidStart,
                    AminoAcidStop = modelPep.AminoAcidStop,
                    FlankNAminoAcid = modelPep.FlankNAminoAcid,
                    FlankCAminoAcid = modelPep.FlankCAminoAcid
                };
                yield return pep;

            }
        }
    }
}
