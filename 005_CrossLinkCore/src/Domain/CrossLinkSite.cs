/*
 * Represents one cross-link between two residues of a CrossLinkPeptide, either as a search
 * candidate or as a result, and carries scores, supporting fragments and validation state as a
 * data contract. The validating constructor checks the site indices against the peptide type,
 * while BuildWithoutPrecursorTypeRestriction skips those checks. Computed properties turn the site
 * indices into proteins, absolute protein positions and readable labels. GetURPKey and GetSiteKey
 * combine those labels and protein names into grouping keys. The labels and keys read
 * LinkedPeptide, so it must be set before they are used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// CrossLinkSite objects represent two amino acids, with optional modifications, that are bound together by a cross-linking 
    ///  agent, forming a cross-link bond.
    /// A given CrossLinkSite can be a search candidate, or can represent the linkage between results in a protein.
    /// </summary>
    /// <remarks>
    /// This is a simplification of the way tof-crosslink stores results.
    ///  In that program, candidates have associated CrossLinkPeptides, but not sites.
    /// Process that have completed candidates generate CrossLinkSites from them.
    /// </remarks>
    [DataContract(IsReference = true)]
    [DebuggerDisplay("CrossLinkSite CrossLinkPeptide = {LinkedPeptide} site1 = {FirstSite} site2 = {SecondSite} ")]
    public class CrossLinkSite : ILinkedPeptideContainer
    {
        /// <summary>
        /// Sentinel defaults: -1 marks a missing site, NaN marks an unknown distance, and the lists
        /// start empty rather than null.
        /// </summary>
        public CrossLinkSite()
        {
            DistanceAngstroms = double.NaN;
            IsValid = false;
            FirstSite = -1;
            SecondSite = -1;
            SupportingFragments = new List<CrossLinkFragment>();
            UnsupportingFragments=new List<CrossLinkFragment>();
            SpectrumMatches = new List<SiteMatch>();
        }

        public CrossLinkSite(CrossLinkPeptide peptide, int site1, int site2) : this()
        {
            // The second clause applies to all types: a site1 at or past the alpha sequence length
            // is always rejected, while a negative site1 is allowed only for
            // CrossLinkedPlusDeadEnd.
            if (peptide.Type == CrossLinkType.Free)
                throw new ArgumentException("Cross link sites not defined for free peptide.", nameof(peptide));
            if ((peptide.Type != CrossLinkType.CrossLinkedPlusDeadEnd && (site1 < 0)) || (site1 >= peptide.AlphaPeptide.Sequence.Length))
                throw new ArgumentException("Site 1 out of range for linked alpha peptide sequence.", nameof(site1));

            // Site 2 is range-checked only for SelfLinked (against alpha) and CrossLinked (against
            // beta); other types accept any site2.
            if (peptide.Type == CrossLinkType.SelfLinked)
            {
                if ((site2 < 0) || (site2 >= peptide.AlphaPeptide.Sequence.Length))
                    throw new ArgumentException("Site 2 out of range for loop-linked peptide sequence.", nameof(site2));
            }
            if (peptide.Type == CrossLinkType.CrossLinked)
            {
                if ((site2 < 0) || (site2 >= peptide.BetaPeptide.Sequence.Length))
                    throw new ArgumentException("Site 2 out of range for linked beta peptide sequence.", nameof(site2));
            }
 
            LinkedPeptide = peptide;
            
            FirstSite = site1;
            SecondSite = site2;
            

        }

        /// <summary>
        /// Sets the peptide and sites directly with no type or range checks, so a free peptide or
        /// out-of-range indices are accepted here.
        /// </summary>
        public static CrossLinkSite BuildWithoutPrecursorTypeRestriction(CrossLinkPeptide xlp, int site1, int site2)
        {
            return new CrossLinkSite {LinkedPeptide = xlp, FirstSite = site1, SecondSite = site2};
        }

        [DataMember(Order = 1, IsRequired = false)]
        public virtual CrossLinkPeptide LinkedPeptide { get; internal set; }

        /// <summary>
        /// The index of the first amino acid of the two that are cross-linked together
        /// in the CrossLinkPeptide
        /// </summary>
        [DataMember(Order = 2)]
        public virtual int FirstSite { get; private set; }

        /// <summary>
        /// The index of the second amino acid of the two that are cross-linked together
        /// in the CrossLinkPeptide
        /// </summary>
        [DataMember(Order = 3)]
        public virtual int SecondSite { get; private set; }

        [DataMember(Order = 4)]
        public virtual double SiteScore { get; set; }

        [DataMember(Order = 5)]
        public virtual List<CrossLinkFragment> SupportingFragments { get; set; }

        [DataMember(Order = 5)]
        public virtual List<CrossLinkFragment> UnsupportingFragments { get; set; }

        [DataMember(Order = 7)]
        public virtual bool IsValid { get; set; }

        [DataMember(Order = 7)]
        public virtual bool IsValidManuallySet { get; set; }

        [DataMember(Order = 8)]
        public virtual double DistanceAngstroms { get; set; }

        [DataMember(Order = 9)]
        public int ID { get; set; }

        [DataMember(Order=10)]
        public double Q { get; set; }

        [DataMember(Order=11)]
        public int URPID { get; set; }

        [DataMember(Order = 12)]
        public double FirstResidueScore { get; set; }

        [DataMember(Order = 13)]
        public double SecondResidueScore { get; set; }

        [DataMember(Order = 14)]
        public double InternalShare { get; set; }
        
        [DataMember(Order = 15)]
        public double FirstSiteProteinScore { get; set; }

        [DataMember(Order = 16)]
        public double SecondSiteProteinScore { get; set; }

        [DataMember(Order = 17)]
        public double ParentScore { get; set; }

        [DataMember(Order = 18)]
        public double ExternalShare { get; set; }

        [DataMember(Order = 19)]
        public double InternalResolution { get; set; }

        [DataMember(Order = 20)]
        public double ExternalResolution { get; set; }
        
        [DataMember(Order = 21)]
        public string StateGroup { get; set; }

        [DataMember(Order = 22)]
        public string RunGroup { get; set; }

        [DataMember(Order = 23)]
        public virtual double NegativeScore { get; set; }

        [DataMember(Order = 25)]
        public virtual double PositiveScore { get; set; }

        [DataMember]
        public virtual double NegativeShare { get; set; }

        [DataMember(Order = 26)]
        public double BestRT { get; set; }

        /// <summary>
        /// Used to copy in validate notes from high confidence viewer.
        /// </summary>
        [DataMember(Order = 27)]
        public string Notes { get; set; }

        /// <summary>
        /// % representation of the left-over intensity after matching the fragments found for this cross linked site.
        /// </summary>
        [DataMember(Order = 28)]
        public double PercentIntensity { get; set; }

        /// <summary>
        /// This is the consistent distance common to the fragments.
        /// </summary>
        [DataMember(Order = 29)]
        public double SpectrumDistance { get; set; }

        /// <summary>
        /// Per site parentrunidentifier determined by the fragment np that produced a score.
        /// </summary>
        [DataMember]
        public string RunIdentifier { get; set; }

        /// <summary>
        /// This property has no DataMember, so the data contract serializer does not write it, and
        /// it is empty again after deserialization.
        /// </summary>
        public List<SiteMatch> SpectrumMatches { get; set; }//observed peaks that were used to find these variables only used in a candidate of a site.
        
        #region computed properties

        public virtual bool IsSelfLinked => LinkedPeptide.Type == CrossLinkType.SelfLinked;

        public virtual Protein FirstSiteProtein => LinkedPeptide.AlphaPeptide.Protein;

        public virtual Protein SecondSiteProtein
        {
            get
            {
                // The second peptide's protein comes from beta for the two cross-linked types and
                // from alpha for self-linked; any other type yields null.
                if ((LinkedPeptide.Type == CrossLinkType.CrossLinked) || (LinkedPeptide.Type == CrossLinkType.CrossLinkedPlusDeadEnd))
                    return LinkedPeptide.BetaPeptide.Protein;
                return LinkedPeptide.Type == CrossLinkType.SelfLinked ? LinkedPeptide.AlphaPeptide.Protein : null;
            }
        }

        /// <summary>
        /// Absolute position is the peptide start plus the zero-based site: a peptide starting at
        /// 100 with FirstSite 2 gives 102.
        /// </summary>
        public virtual int FirstSiteAbsolute => FirstSitePeptide.AminoAcidStart + FirstSite;

        public virtual int SecondSiteAbsolute
        {
            get
            {
                // When there is no second peptide the start falls back to 0, so the result is just
                // SecondSite.
                int start = SecondSitePeptide?.AminoAcidStart ?? 0;
                return start + SecondSite;
            }
        }

        /// <summary>
        /// A negative FirstSite returns the fixed text "free-mock". Otherwise the label is the
        /// residue letter plus the absolute position, so residue K at position 102 gives "K102".
        /// </summary>
        public virtual string FirstSiteAbsoluteLabel => FirstSite < 0 ? "free-mock" : FirstSitePeptide.Sequence[FirstSite] + FirstSiteAbsolute.ToString();

        public virtual Peptide FirstSitePeptide => LinkedPeptide.AlphaPeptide;

        public virtual Peptide SecondSitePeptide
        {
            get
            {
                if (IsSelfLinked)
                    return LinkedPeptide.AlphaPeptide;
                if ((LinkedPeptide.Type == CrossLinkType.CrossLinked) ||
                    (LinkedPeptide.Type == CrossLinkType.CrossLinkedPlusDeadEnd))
                    return LinkedPeptide.BetaPeptide;
                return null;
            }
        }

        public virtual string FirstSiteRelativeLabel
        {
            get
            {
                // Relative labels are one-based within the peptide: FirstSite 2 on "PEKTIDE" gives
                // "K3". An out-of-range index gives an empty string.
                if ((FirstSite >= 0) && (FirstSite < LinkedPeptide.AlphaPeptide.Sequence.Length))
                    return LinkedPeptide.AlphaPeptide.Sequence[FirstSite] + (FirstSite + 1).ToString();
                return string.Empty;
            }
        }

        public virtual string SecondSiteAbsoluteLabel
        {
            get
            {
                // DeadEnd and Free have no second residue. For the other types the label uses beta
                // when it exists, otherwise alpha, which covers self-linked peptides.
                if ((LinkedPeptide.Type == CrossLinkType.DeadEnd) || (LinkedPeptide.Type == CrossLinkType.Free))
                    return string.Empty;
                if (LinkedPeptide.BetaPeptide != null)
                {
                    if ((SecondSite >= 0) && (SecondSite < LinkedPeptide.BetaPeptide.Sequence.Length))
                        return LinkedPeptide.BetaPeptide.Sequence[SecondSite] + SecondSiteAbsolute.ToString();
                }
                else
                {
                    if ((SecondSite >= 0) && (SecondSite < LinkedPeptide.AlphaPeptide.Sequence.Length))
                        return LinkedPeptide.AlphaPeptide.Sequence[SecondSite] + SecondSiteAbsolute.ToString();
                }
                return string.Empty;
            }
        }

        public virtual string SecondSiteRelativeLabel
        {
            get
            {
                // Unlike SecondSiteAbsoluteLabel, only DeadEnd is excluded here. Any other type
                // follows the same beta-or-alpha choice with a one-based position.
                if (LinkedPeptide.Type == CrossLinkType.DeadEnd)
                    return string.Empty;
                if (LinkedPeptide.BetaPeptide != null)
                {
                    if ((SecondSite >= 0) && (SecondSite < LinkedPeptide.BetaPeptide.Sequence.Length))
                        return LinkedPeptide.BetaPeptide.Sequence[SecondSite] + (SecondSite + 1).ToString();
                }
                else
                {
                    if ((SecondSite >= 0) && (SecondSite < LinkedPeptide.AlphaPeptide.Sequence.Length))
                        return LinkedPeptide.AlphaPeptide.Sequence[SecondSite] + (SecondSite + 1).ToString();
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Depends only on the sentinel: any SecondSite of 0 or more counts as having a beta site,
        /// whatever the peptide type.
        /// </summary>
        public bool HasBeta => SecondSite >= 0;

        public bool InterProtein => LinkedPeptide.InterProteinStatus || LinkedPeptide.IsHomotypicInterLink;

        #endregion

        public string GetURPKey()
        {
            // Key order depends on protein names: when prot2 sorts ordinally after prot1, the
            // second site comes first. For example, "ALB" and "BSA" give "BSA_site2_ALB_site1", so
            // the ordinally later name leads.
            var site1 = FirstSiteAbsoluteLabel ?? "+";
            var site2 = SecondSiteAbsoluteLabel ?? "-";
            var prot1 = FirstSiteProtein?.Name ?? ".";
            var prot2 = SecondSiteProtein?.Name ?? "]";
            if (string.Compare(prot2, prot1, StringComparison.Ordinal) > 0)
                return prot2 + "_" + site2 + "_" + prot1 + "_" + site1;
            return prot1 + "_" + site1 + "_" + prot2 + "_" + site2;
        }

        public string GetSiteKey()
        {
            var site1 = FirstSiteAbsoluteLabel ?? "+";
            var site2 = SecondSiteAbsoluteLabel ?? "-";
            var prot1 = FirstSiteProtein?.Name ?? ".";
            var prot2 = SecondSiteProtein?.Name ?? "]";
            // This key uses the opposite order to GetURPKey: the ordinally smaller protein name
            // leads. The -A- and -B- markers keep each site's original role even when the halves
            // are swapped.
            if (string.Compare(prot1, prot2, StringComparison.Ordinal) > 0)
                return prot2 + "-B-" + site2 + "_" + prot1 + "-A-" + site1;
            return prot1 + "-A-" + site1 + "_" + prot2 + "-B-" + site2;
        }

        public (int, int, int) CodifyResidues()
        {
            // The encoding is delegated entirely to the cross-linker of the linked peptide, which
            // must therefore be set.
            return LinkedPeptide.CrossLinker.CodifyLinkedResidues(this);
        }

        public override string ToString()
        {
            return $"CrossLinkSite Peptide = {LinkedPeptide} site1 = {FirstSite} site2 = {SecondSite} ";
        }
    }
}
