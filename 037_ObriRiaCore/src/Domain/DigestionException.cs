/*
 * Describes a context in which a cleave site is suppressed. The residue at the site must equal
 * CleaveSite, and every (offset, residue) pair in AminoAcids must match the residue at that offset
 * from the site. A match is cancelled if any nested NegativeException also matches at the same
 * index. Digestion.GetCleaveSiteIndexes drops a site as soon as one exception reports true.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract]
    [KnownType(typeof(List<Tuple<int, char>>))]
    [KnownType(typeof(List<DigestionException>))]
    public class DigestionException
    {
        public DigestionException(char cleaveSite) 
        {
            this.cleaveSite = cleaveSite;
        }

        private IList<Tuple<int, char>> aminoAcids;
        private IList<DigestionException> negativeExceptions;
        private char cleaveSite;

        [DataMember(Order = 1)]
        public char CleaveSite { get { return cleaveSite; } set { cleaveSite = value; } }

        [DataMember(Order = 2)]
        public IList<Tuple<int, char>> AminoAcids { get { if (aminoAcids == null) { aminoAcids = new List<Tuple<int, char>>(); } return aminoAcids; } internal set { aminoAcids = value; } }

        [DataMember(Order = 3)]
        public IList<DigestionException> NegativeExceptions { get { if (negativeExceptions == null) { negativeExceptions = new List<DigestionException>(); } return negativeExceptions; } internal set { negativeExceptions = value; } }

        /// <summary>
        /// Example: with CleaveSite 'K' and AminoAcids [(1,'P')], "AKPG" at index 1 returns true
        /// because index 2 holds 'P', while "AKGG" returns false. An offset that falls outside the
        /// sequence counts as a mismatch instead of throwing.
        /// </summary>
        public bool ExceptionTriggered(string sequence, int cleaveSiteIndex)
        {
            if (sequence[cleaveSiteIndex] == cleaveSite)
            {
                bool triggered = true;
                foreach (var aminoAcid in AminoAcids)
                {
                    var aaOffset = aminoAcid.Item1;
                    var aaConstituent = aminoAcid.Item2;

                    if (cleaveSiteIndex + aaOffset >= sequence.Length || cleaveSiteIndex + aaOffset < 0 || sequence[cleaveSiteIndex + aaOffset] != aaConstituent)
                    {
                        triggered = false;
                    }
                }
                if (triggered)
                {
                    var negativeIsTriggered = true;
                    foreach (var nE in NegativeExceptions)
                    {
                        if (nE.ExceptionTriggered(sequence, cleaveSiteIndex))
                        {
                            negativeIsTriggered = false;
                        }
                    }
                    return negativeIsTriggered;
                }
            }
            return false;
        }
    }
}
