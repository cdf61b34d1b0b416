using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Sent to the jar as -e by integer value; the numbers must stay as they are, and Unspecific
    /// (0) and None (9) are separate IDs.
    /// </summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum EnzymeID
    {
        [EnumDisplayName("Unspecific")]
        Unspecific = 0,
        [EnumDisplayName("Trypsin")]
        Trypsin = 1,
        [EnumDisplayName("Chymotrypsin")]
        Chymotrypsin = 2,
        [EnumDisplayName("Lys-C")]
        LysC = 3,
        [EnumDisplayName("Lys-N")]
        LysN = 4,
        [EnumDisplayName("Glu-C")]
        GlutamylEndopeptidase = 5,
        [EnumDisplayName("Arg-C")]
        ArgC = 6,
        [EnumDisplayName("Asp-N")]
        AspN = 7,
        [EnumDisplayName("Alpha-LP")]
        AlphaLP = 8,
        [EnumDisplayName("No Enzyme")]
        None = 9,
    }
}
