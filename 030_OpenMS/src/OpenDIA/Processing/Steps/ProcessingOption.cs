/*
 * Lists the two ways processing can run: locally, or by generating a bundle for NextFlow.
 */
using System.ComponentModel;
using SelvaTor.Core.Utility;

namespace OpenDIA.Processing.Steps {
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum ProcessingOption {
        [EnumDisplayName("Run locally")]
        Local,

        [EnumDisplayName("Run on NextFlow (generate bundle)")]
        NextFlow
    }
}
