using System.ComponentModel;
using SelvaTor.Core.Utility;

namespace CLApp.Modules.Results.Views
{
    /// <summary>
    /// An enum representing the sequence view mode 
    /// </summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum SequenceViewMode
    {
        /// <summary>
        /// The peptide absolute value
        /// </summary>
        [EnumDisplayName("Peptide (Absolute)")] PeptideAbsolute,

        /// <summary>
        /// The peptide protection factor
        /// </summary>
        [EnumDisplayName("Peptide (Protection Factor)")]
        PeptideNormalized,

        /// <summary>
        /// The residue absolute value
        /// </summary>
        [EnumDisplayName("Residue (Absolute)")]
        ResidueAbsolute,

        /// <summary>
        /// The residue protection factor
        /// </summary>
        [EnumDisplayName("Residue (Protection Factor)")]
        ResidueNormalized
    }
}
