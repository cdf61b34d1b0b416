/*
 * Exposes four tag properties; every read builds a new Tag from a fixed label rather than
 * returning one shared instance.
 */
using SelvaTor.Core.Domain;

namespace Proteomics.Core
{
    public static class Constants
    {
        public static Tag ExportTag => new Tag("Export");
        public static Tag MiddleDownProteomicsTag => new Tag("Middle-Down Proteomics");
        public static Tag ProteinIdentificationTag => new Tag("Protein Identification");
        public static Tag TransitionGroupIdentificationTag => new Tag("Transition Group Library Creation");
    }
}
