using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Fixed rules apply at every matching site, variable ones are tried on and off; the others
    /// mark elemental, static and cross-linker modifications.
    /// </summary>
    [DataContract]
    public enum AminoAcidModificationRuleType
    {
        [EnumMember] Fixed,
        [EnumMember] Variable,
        [EnumMember] Elemental,
        [EnumMember] Static,
        [EnumMember] CrosslinkElementalAdduct,
        [EnumMember] NonCrossLinking,
        [EnumMember] BondingSite
    }
}
