namespace CrossLink.Processing
{
    using System.ComponentModel;

    using SelvaTor.Core.Utility;

    /// <summary>Specifies different enums for searches</summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum SiteScoringModelOption
    {
        /// <summary>Solid Single model scoring resides at cross-link pair (site).</summary>
        [EnumDisplayName("Single")]
        Single,

        /// <summary>Dedicated site scoring model by ground truth</summary>
        [EnumDisplayName("Multiple (per-site)")]
        Multi,

        /// <summary>
        /// Combines the single and per-site models.
        /// </summary>
        [EnumDisplayName("Hybrid")]
        Hybrid,

        /// <summary>
        /// Uses the per-site models, taking the maximum.
        /// </summary>
        [EnumDisplayName("Max Multiple")]
        MaxMulti
    }
}
