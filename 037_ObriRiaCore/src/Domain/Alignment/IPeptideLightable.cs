using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain.Alignment
{
    /// <summary>
    /// An identification that takes part in retention time alignment.
    /// </summary>
    public interface IPeptideLightable
    {
        double RT { get; }

        int Charge { get; }

        ISample Sample { get; }

        double IndexedRT { get; set; }

        bool IsIndexedRTSet { get; set; }

        bool IsRTReference { get; set; }
    }
}
