using SelvaTor.Core.Domain;
using ObriRia.Core.Domain;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// A run as the search reads it: a whole Run or a RunSlice (a retention-time window of one).
    /// </summary>
    public interface IRun
    {
        ISample Source { get; }
        string OpenFormatPath { get; }
        double NoiseFilter { get; }
        ProteinState ProteinState { get; }
        RunGroup RunGroup { get; }
        double StartRTFilter { get; }
        double EndRTFilter { get; }
        Experiment Experiment { get; }
        bool MarkedForProcessing { get; }
    }
}
