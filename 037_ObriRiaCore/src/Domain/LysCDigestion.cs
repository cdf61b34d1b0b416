/*
 * Configures a specific digestion that cuts after every K, with no exceptions; for "AKG" the only
 * cut position is 2. Exported through MEF as a Digestion.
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
    public class LysCDigestion : Digestion
    {
        public LysCDigestion()
        {
            Name = "Lys-C";
            CleaveSiteType = CleaveSiteType.CTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'K' };
        }
    }
}
