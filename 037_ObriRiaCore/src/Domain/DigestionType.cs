using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Specific: both peptide ends at cleave sites; semi-specific: at least one; unspecific: any.
    /// </summary>
    [DataContract]
    public enum DigestionType
    {
        [EnumMember] Specific,
        [EnumMember] SemiSpecific,
        [EnumMember] Unspecific
    }
}
