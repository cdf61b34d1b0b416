using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// Variable-modification sites of a fragment as one string key: "residue:name" pairs joined by
    /// ';', in the order given (FragmentHitMapWithVarMods keys its hits by this string).
    /// </summary>
    public static class ModUtility
    {
        public class ModSite
        {
            public int ResidueId { get; set; }
            public string Name { get; set; }
        }

        public static List<ModSite> DecodeModSites(string encodedMods)
        {
            if (string.IsNullOrEmpty(encodedMods))
            {
                return new List<ModSite>();
            }
            return encodedMods.Split(';').Select(s =>
            {
                int i = s.IndexOf(':');
                return new ModSite { ResidueId = int.Parse(s.Substring(0, i), CultureInfo.InvariantCulture), Name = s.Substring(i + 1) };
            }).ToList();
        }

        public static string EncodeModSites(IList<ModSite> mods)
        {
            return string.Join(";", mods.Select(m => m.ResidueId.ToString(CultureInfo.InvariantCulture) + ":" + m.Name));
        }
    }
}
