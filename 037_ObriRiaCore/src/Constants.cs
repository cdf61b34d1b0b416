/*
 * Supplies the "Peptide Identification" tag through one static property.
 */
using SelvaTor.Core.Domain;

namespace ObriRia.Core
{
    public static class Constants
    {
        /// <summary>
        /// Each read creates a new Tag; nothing is cached.
        /// </summary>
        public static Tag PeptideIdentificationTag => new Tag("Peptide Identification");
    }
}
