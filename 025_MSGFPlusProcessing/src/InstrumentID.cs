/*
 * Lists instrument types that ToArgsString sends to the jar as -inst by integer value, so the
 * numbers must match its IDs.
 */
using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum InstrumentID
    {
        [EnumDisplayName("Low-res LCQ/LTQ")]
        LowResLCQLTQ = 0,
        [EnumDisplayName("High-res LTQ")]
        HighResLTQ = 1,
        [EnumDisplayName("TOF")]
        TOF = 2,
        [EnumDisplayName("Q Exactive")]
        QExactive = 3
    }
}
