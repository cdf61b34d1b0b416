/*
 * Turns a run result into a PeptideLight with its charge, its RT and, in one overload, an indexed
 * RT. The result is keyed by a string built from the charged peptide key and the best-scoring
 * site.
 */
namespace CrossLink.Core.Domain
{
    using ObriRia.Core.Domain.Alignment;
    using System.Linq;

    /// <summary>
    /// Defines the <see cref="RunResultLighter" />
    /// </summary>
    public class RunResultLighter : IPeptideLightFactory<RunResult>
    {
        /// <summary>
        /// The New
        /// </summary>
        /// <param name="item">The item<see cref="RunResult"/></param>
        /// <returns>The <see cref="PeptideLight"/></returns>
        public PeptideLight New(RunResult item) => new PeptideLight()
        {
            ModdedSequence = ExtractModifiedSequence(item),
            Charge = item.Charge,
            RT = item.RT,
        };

        public PeptideLight New(RunResult item, double iRT) => new PeptideLight()
        {
            ModdedSequence = ExtractModifiedSequence(item),
            Charge = item.Charge,
            RT = item.RT,
            IndexedRT = iRT,
        };

        /// <summary>
        /// Joins the linked peptide's charged key and the highest-scoring site's key with an
        /// underscore. When the site list is null or empty, the null site key concatenates as an
        /// empty string, which leaves a trailing underscore.
        /// </summary>
        public string ExtractModifiedSequence(RunResult item)
        {
            return item.LinkedPeptide.ChargedPeptideKey(true) + "_" + item.CrossLinkSites?.OrderByDescending(s => s.SiteScore).FirstOrDefault()?.GetSiteKey();
        }
    }

}
