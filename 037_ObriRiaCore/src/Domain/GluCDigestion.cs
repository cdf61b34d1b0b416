/*
 * Configures a Glu-C rule: a specific digestion that cuts after every E residue, with no
 * exceptions. It is exported through MEF both as a Digestion and under its own type.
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
    [Export(typeof(GluCDigestion))]
    public class GluCDigestion : Digestion
    {
        public GluCDigestion()
        {
            Name = "Glu-C";
            CleaveSiteType = CleaveSiteType.CTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'E' };
        }
    }
}
