namespace MSGFPlus.Processing;

/// <summary>
/// MSGF+ Input File Paths
/// </summary>
/// <remarks>
/// Note that MzML pre-processing tool is not supported.
/// </remarks>
public class MSGFPlusInput
{
    /// <summary>
    /// Spectrum Data File.
    /// </summary>
    public string? SpectrumFile { get; set; }

    /// <summary>
    /// Target-Decoy Database.
    /// </summary>
    public string? DatabaseFile { get; set; }
    
    /// <summary>
    /// Standard flavors of MS-GF+ also accepts Modification (.txt) file.
    /// </summary>
    public string? ModificationsFile { get; set; }
    
    /// <summary>
    /// Output mzIdentML path.
    /// </summary>
    public string OutputMzidPath { get; set; }
}
