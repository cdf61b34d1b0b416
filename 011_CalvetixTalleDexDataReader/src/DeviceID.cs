namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Instrument kind, stored as 16 bits in every versioned block header.
    /// </summary>
    public enum DeviceID : ushort
    {
        MSID_3030 = 3030,
    }
}
