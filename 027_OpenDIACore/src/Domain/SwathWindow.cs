using CsvHelper.Configuration.Attributes;

namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// One row of a SWATH windows file (lower and upper m/z of a window), read by position so the
    /// header line may name the columns as it likes.
    /// </summary>
    public class SwathWindow
    {
        [Index(0)]
        public double Start { get; set; }

        [Index(1)]
        public double End { get; set; }
    }
}
