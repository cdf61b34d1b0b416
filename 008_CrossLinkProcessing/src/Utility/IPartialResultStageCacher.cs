/*
 * Gives a file extension and a hash string for a persisted processing routine.
 */
namespace CrossLink.Processing.Utility
{
    using SelvaTor.Core.Processing;

    public interface IPartialResultStageCacher
    {
        string Extension { get; }

        string Hash(PersistedProcessingRoutine routine);
    }
}
