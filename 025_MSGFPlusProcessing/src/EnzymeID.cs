using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Sent to the jar as -e by integer value; the numbers must stay as they are, and FullUnspecific
    /// (0) and None (9) are separate IDs.
    /// </summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum EnzymeID
    {
        [EnumDisplayName("Unspecific")]
        FullUnspecific = 0,
        [EnumDisplayName("Trypsin")]
        Trypsin = 1,
        [EnumDisplayName("Chymotrypsin")]
        Chymotrypsin = 2,
        [EnumDisplayName("Lys-C")]
        Lys_C = 3,
        [EnumDisplayName("Lys-N")]
        Lys_N = 4,
        [EnumDisplayName("Glu-C")]
        GluC = 5,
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
