/*
 * Wraps a CrossLinkSite for display and editing. Nearly every property reads straight through to
 * the wrapped site, and only the two setters write back to it and raise property-change
 * notification so bound views refresh. The wrapper holds no copy of the data, so a change made to
 * the site elsewhere shows up on the next read.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core;
using System.Collections.Generic;

namespace CrossLink.Modules.Validation
{
    public class CrossLinkSiteWrapper : ViewModelBase
    {

        public CrossLinkSiteWrapper(CrossLinkSite site)
        {
            this.Site = site;
        }

        public CrossLinkSite Site { get; }

        public bool IsValid
        {
            get { return this.Site.IsValid; }
            // Besides storing the value, this marks the site as manually set, so the flag becomes
            // true even when the assigned value equals the current one.
            set
            {
                this.Site.IsValid = value;
                this.Site.IsValidManuallySet = true;
                NotifyPropertyChanged(() => this.IsValid);
            }
        }

        public double DistanceAngstroms
        {
            get { return this.Site.DistanceAngstroms; }
            set
            {
                this.Site.DistanceAngstroms = value;
                NotifyPropertyChanged(() => this.DistanceAngstroms);
            }
        }


        /// <summary>
        /// Weight and InternalShare both return the same site value.
        /// </summary>
        public double Weight => Site.InternalShare;

        public double BestRT => Site.BestRT;


        public double SiteScore => Site.SiteScore;

        public double Contradiction => Site.NegativeScore;

        public double InternalShare => Site.InternalShare;

        public double ExternalShare => Site.ExternalShare;

        public double InternalResolution => Site.InternalResolution;

        public double ExternalResolution => Site.ExternalResolution;

        public CrossLinkPeptide LinkedPeptide => Site.LinkedPeptide;

        public bool IsSelfLinked => Site.IsSelfLinked;

        public int FirstSite => Site.FirstSite;

        public int SecondSite => Site.SecondSite;

        public string FirstSiteRelativeLabel => Site.FirstSiteRelativeLabel;

        public string SecondSiteRelativeLabel => Site.SecondSiteRelativeLabel;

        public string FirstSiteLabel => $"{FirstSiteRelativeLabel}/{Site.FirstSiteAbsolute}";

        /// <summary>
        /// This is empty when the link has no beta peptide and is not self-linked. Otherwise it
        /// joins the relative label and the absolute position with a slash, so relative label R and
        /// absolute position 120 give "R/120".
        /// </summary>
        public string SecondSiteLabel => 
            Site.LinkedPeptide.BetaPeptide is null && !Site.IsSelfLinked
                ? ""
                : $"{SecondSiteRelativeLabel}/{Site.SecondSiteAbsolute}";

        public IList<CrossLinkFragment> SupportingFragments => Site.SupportingFragments;

        public IList<CrossLinkFragment> UnsupportingFragments => Site.UnsupportingFragments;
    }
}
