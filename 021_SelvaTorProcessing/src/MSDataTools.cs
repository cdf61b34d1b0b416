using SelvaTor.Core.Processing;
using SelvaTor.Processing.Steps;

namespace SelvaTor.Processing
{
    /// <summary>
    /// A collection of processing tools used to perform various processing operations on mass spec data
    /// </summary>
    public class MSDataTools
    {
        public AccurateMassSelector MassSelector { get; set; }
        public ISpectrumSelection Extractor { get; set; }
        public ISmoothing Smoother { get; set; }
        public ISpectralPeakDetection PeakPicker { get; set; }
    }

    /// <summary>
    /// Adds the chromatographic tools (XIC extraction, smoothing, peak picking and elution time
    /// selection) used on precursor data alongside the spectral tools inherited from MSDataTools.
    /// </summary>
    public class PrecursorDataTools : MSDataTools
    {
        public ISmoothing XicSmoother { get; set; }
        public IXicExtractor XicExtractor { get; set; }
        public IChromatographicPeakDetection XicPeakPicker { get; set; }
        public ElutionTimeSelector TimeSelector { get; set; }
    }
}
