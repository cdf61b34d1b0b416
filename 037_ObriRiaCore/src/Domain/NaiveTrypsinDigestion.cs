/*
 * Configures a specific digestion that cuts after every K and R unless the next residue is P. Each
 * of the two exceptions pairs its residue with 'P' at offset +1, which makes GetCleaveSiteIndexes
 * drop that site. For "AKPRG" the only cut position is 4, after R.
 */
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    [DataContract]
    [Export(typeof(Digestion))]
    [Export(typeof(NaiveTrypsinDigestion))]
    public class NaiveTrypsinDigestion : Digestion
    {
        public NaiveTrypsinDigestion()
        {
            Name = "Trypsin (K/R only)";
            CleaveSiteType = CleaveSiteType.CTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'K', 'R' };
            var k = new DigestionException('K');
            k.AminoAcids.Add(new Tuple<int, char>(1, 'P'));
            Exceptions.Add(k);
            var r = new DigestionException('R');
            r.AminoAcids.Add(new Tuple<int, char>(1, 'P'));
            Exceptions.Add(r);
        }
    }
}
