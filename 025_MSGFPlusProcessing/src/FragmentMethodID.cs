/*
 * Lists fragmentation methods; ToArgsString sends the integer value as -m, and 0 keeps the method
 * recorded in the spectrum file.
 */
using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum FragmentMethodID
    {
        [EnumDisplayName("Inherited from file")]
        Inherited = 0,
        [EnumDisplayName("CID")]
        CID = 1,
        [EnumDisplayName("ETD")]
        ETD = 2,
        [EnumDisplayName("HCD")]
        HCD = 3,
        [EnumDisplayName("UVPD")]
        UVPD = 4,
    }
}
