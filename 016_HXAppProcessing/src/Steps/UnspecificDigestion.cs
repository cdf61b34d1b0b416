using System.ComponentModel.Composition;
using System.Runtime.Serialization;
using ObriRia.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Digestion preset that cuts between any two residues, the default of the peptide generator.
    /// </summary>
    [DataContract]
    [Export(typeof(Digestion))]
    public class UnspecificDigestion : Digestion
    {
        public UnspecificDigestion()
        {
            Name = "Unspecific";
            DigestionType = DigestionType.Unspecific;
        }
    }
}
