/*
 * Three choices for a peptide database creator setting: Dynamic, Enabled Globally and Disabled
 * Globally. The attributes give each member a display name for the enum type converter.
 */
namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    using CrossLink.Core.Domain;
    using CrossLink.Processing.Steps.Scoring;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Processing;
    using SelvaTor.Core.Utility;
    using ObriRia.Core.Domain;
    using ObriRia.Processing;
    using System.ComponentModel;
    using IntegrationTarget = Core.Domain.IntegrationTarget;

    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum MPFOption
    {
        [EnumDisplayName("Dynamic")] Dynamic,
        [EnumDisplayName("Enabled Globally")] EnabledGlobally,
        [EnumDisplayName("Disabled Globally")] DisabledGlobally
    }

}
