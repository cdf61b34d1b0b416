/*
 * Configures a semi-specific digestion that cuts on the C-terminal side of proline, so a peptide
 * qualifies when at least one of its ends lies at such a site.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Semi-specific cleavage after proline (prolyl endopeptidase).
    /// </summary>
    [DataContract]
    [Export(typeof(Digestion))]
    [Export(typeof(SemiSpecificProCDigestion))]
    public class SemiSpecificProCDigestion : Digestion
    {
        public SemiSpecificProCDigestion()
        {
            Name = "Pro-C (semi-specific)";
            CleaveSiteType = CleaveSiteType.CTerminalCleaveSite;
            DigestionType = DigestionType.SemiSpecific;
            CleaveSites = new List<char>() { 'P' };
        }
    }
}
