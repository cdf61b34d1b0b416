/*
 * Shared cross-linking settings: the prefix that marks decoy protein names, two tags, and a
 * default cutoff of 0.05.
 */
using SelvaTor.Core.Domain;

namespace CrossLink.Core
{
    public class Constants
    {
        public static string DecoyPrefix = "DECOY_";
        public static readonly Tag CrossLinkingTag = new Tag("Cross-Linking");
        public static readonly Tag CrossLinkingExportTag = new Tag("Cross-Linking-Export");
        public static readonly double DefaultFDRCutoff = 0.05;
    }
}
