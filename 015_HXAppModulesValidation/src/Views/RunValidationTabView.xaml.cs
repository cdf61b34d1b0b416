/*
 * Lists the scopes a validation change can be applied to, each labelled for display and converted
 * through a custom enum type converter.
 */
using System.ComponentModel;

using SelvaTor.Core.Utility;

namespace HXApp.Modules.Validation.Views
{
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum ApplyChangesOption : ushort
    {
        [EnumDisplayName("Selected run (single replicate)")]
        Run,

        [EnumDisplayName("Selected state (all timepoints)")]
        ProteinState,

        [EnumDisplayName("Selected timepoint (all states)")]
        Labeling,

        [EnumDisplayName("Selected state and timepoint (replicate set)")]
        ProteinStateAndLabeling,

        /// <summary>
        /// Run through ProteinStateAndLabeling implicitly take 0 to 3, so AllRuns is pinned apart
        /// at 255.
        /// </summary>
        [EnumDisplayName("All runs")]
        AllRuns = 255
    }
}
