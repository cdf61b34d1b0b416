namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Result of a read. OK must be 0: callers cast a plain 0 to it.
    /// InvalidData follows the "-1:データが壊れている" code listed in TlmParameters.
    /// </summary>
    public enum ReaderResult
    {
        OK = 0,
        InvalidData = -1,
        InvalidArg = -2,
        UnsupportedData = -3,
    }
}
