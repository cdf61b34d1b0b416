using SelvaTor.Core.Domain;

namespace CrossLink.Modules.Validation.Controls
{
    /// <summary>
    /// Fragment ion kinds that CrossLinkingControl compares with FragmentIon.Type. IonType has no
    /// member for a cross-linker reporter ion, so CLReporter is a value that no other kind uses.
    /// </summary>
    internal static class ModificationType
    {
        public const IonType CLReporter = (IonType)0xE00;
    }
}
