using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Trypsin preset: cuts after K or R, except before P unless the pair is WKP or MRP.
    /// </summary>
    [DataContract]
    [Export(typeof(Digestion))]
    [Export(typeof(TrypsinDigestion))]
    public class TrypsinDigestion : Digestion
    {
        public TrypsinDigestion()
        {
            Name = "Trypsin";
            CleaveSiteType = CleaveSiteType.CTerminalCleaveSite;
            DigestionType = DigestionType.Specific;
            CleaveSites = new List<char>() { 'K', 'R' };
            Exceptions.Add(ProlineException('K', 'W'));
            Exceptions.Add(ProlineException('R', 'M'));
        }

        /// <summary>
        /// Blocks the cut before a proline, unless the residue before the site is the given one.
        /// </summary>
        internal static DigestionException ProlineException(char site, char allowedBefore)
        {
            var exception = new DigestionException(site);
            exception.AminoAcids.Add(new Tuple<int, char>(1, 'P'));
            var negative = new DigestionException(site);
            negative.AminoAcids.Add(new Tuple<int, char>(-1, allowedBefore));
            negative.AminoAcids.Add(new Tuple<int, char>(1, 'P'));
            exception.NegativeExceptions.Add(negative);
            return exception;
        }
    }
}
