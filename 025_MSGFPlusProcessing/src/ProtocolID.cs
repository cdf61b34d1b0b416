/*
 * Lists search protocols sent to the jar as -protocol by integer value; no member has the value 2.
 */
using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum ProtocolID
    {
        [EnumDisplayName("No Protocol")]
        NoProtocol = 0,
        [EnumDisplayName("Phosphorylation")]
        Phosphorylation = 1,
        [EnumDisplayName("ITRAQ Phosopho")]
        ITRAQPhospho = 3
    }
}
