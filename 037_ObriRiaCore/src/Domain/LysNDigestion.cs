/*
 * Configures a specific digestion that cuts before every K, with no exceptions; for "AKG" the only
 * cut position is 1. Exported through MEF as a Digestion.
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
    public class LysNDigestion : Digestion
    {
        public LysNDigestion()
        {
            Name = "Lys-N";
            CleaveSiteType = CleaveSiteType.NTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'K'};
        }
    }
}
