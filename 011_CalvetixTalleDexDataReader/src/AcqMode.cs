namespace Calvetix.TalleDex.DataReader
{
    /// <summary>
    /// Acquisition mode of an event. SCAN and SIM are the two groups the raw-data reader sorts the
    /// other modes into. The numbers the vendor's files use are not in this tree; these follow the
    /// order of the names.
    /// </summary>
    public enum AcqMode
    {
        NONE = 0,
        SCAN,
        SIM,
        Q1SCAN,
        Q3SCAN,
        PRECURSORIONSCAN,
        NEUTRALLOSSSCAN,
        PRODUCTIONSCAN,
        Q1SIM,
        Q3SIM,
        MRM,
    }
}
