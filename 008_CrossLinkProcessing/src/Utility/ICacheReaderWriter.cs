/*
 * Reads run results from a path and writes a list of them to one.
 */
namespace CrossLink.Processing.Utility
{
    using System.Collections.Generic;
    using CrossLink.Core.Domain;

    public interface ICacheReaderWriter
    {
        List<RunResult> Read(string path);

        void Write(List<RunResult> rrs, string path);
    }
}
