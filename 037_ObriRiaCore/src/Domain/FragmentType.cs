using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Fragment kinds that callers compare with FragmentIon.Type.
    /// </summary>
    public static class FragmentType
    {
        public const IonType Unknown = IonType.None;
        public const IonType X = IonType.X;
    }
}
