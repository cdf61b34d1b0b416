using System.Runtime.Serialization;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Which side of the matched residue an enzyme cleaves: after it (C-terminal, a post-site
    /// cleaver such as trypsin), before it (N-terminal, a pre-site cleaver such as Lys-N), or both.
    /// </summary>
    [DataContract]
    public enum CleaveSiteType
    {
        [EnumMember] CTerminalCleaveSite,
        [EnumMember] NTerminalCleaveSite,
        [EnumMember] Both,
        PostSiteCleaver = CTerminalCleaveSite,
        PreSiteCleaver = NTerminalCleaveSite,
        C = CTerminalCleaveSite,
        N = NTerminalCleaveSite
    }
}
