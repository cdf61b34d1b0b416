using System.ComponentModel.Composition;
using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Trypsin rules where only one peptide end must be a trypsin site.
    /// </summary>
    [DataContract]
    [Export(typeof(Digestion))]
    [Export(typeof(SemiSpecificTrypsinDigestion))]
    public class SemiSpecificTrypsinDigestion : TrypsinDigestion
    {
        public SemiSpecificTrypsinDigestion()
        {
            Name = "Trypsin (semi-specific)";
            DigestionType = DigestionType.SemiSpecific;
        }
    }
}
