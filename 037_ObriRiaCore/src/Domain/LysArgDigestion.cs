/*
 * Configures a specific digestion that cuts before every K and R, with no exceptions; for "AKRG"
 * the cut positions are 1 and 2. Exported through MEF as a Digestion.
 */
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract]
    [Export(typeof(Digestion))]
    public class LysArgDigestion : Digestion
    {
        public LysArgDigestion()
        {
            Name = "Lys-Arg";
            CleaveSiteType = CleaveSiteType.NTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'K', 'R' };
        }
    }
}
