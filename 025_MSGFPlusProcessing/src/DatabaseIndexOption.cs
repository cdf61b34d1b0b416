/*
 * Chooses which database index BuildSA builds; the integer value is sent to the jar as -tda.
 */
using SelvaTor.Core.Utility;
using System.ComponentModel;

namespace MSGFPlus.Processing
{
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum DatabaseIndexOption
    {
        [EnumDisplayName("Target Only")]
        TargetOnly = 0,
        [EnumDisplayName("Decoy Only")]
        DecoyOnly = 1,
        [EnumDisplayName("Both")]
        Both = 2
    }
}
