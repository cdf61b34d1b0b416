using System;
using System.Collections.Generic;
using SelvaTor.Core.Domain;

namespace SelvaTor.Core.DataProvider
{
    /// <summary>
    /// How the spectra of a file were acquired.
    /// </summary>
    public enum AcquisitionType
    {
        /// <summary>Data-dependent: MS2 scans of selected precursors.</summary>
        DDA,
        /// <summary>Alternating low and high collision energy scans of everything (DIA).</summary>
        MsE
    }

    /// <summary>
    /// Reads the spectra of an open data file.
    /// </summary>
    public interface ISpectrumExtractor
    {
        int NumberOfSpectra { get; }
        AcquisitionType AcquisitionType { get; }
        IEnumerable<IMassSpectrum> SpectrumList { get; }
        IEnumerable<IMassSpectrum> SpectrumInfoList { get; }
        IList<int> GetScans(DataExtractionSettings settings = null);
        IList<double> GetRetentionTimes(DataExtractionSettings settings = null);
        IEnumerable<IMassSpectrum> GetMatchingSpectrumInfo(DataExtractionSettings settings = null);
        IMassSpectrum GetSpectrumInfo(int scanIdx);
        IMassSpectrum GetSpectrumInfoByRT(double rt, double ionMobility = 0);
        IMassSpectrum GetSpectrum(int scan, DataExtractionSettings settings = null);
        IMassSpectrum GetSpectrumByRT(double rt, DataExtractionSettings settings = null);
        IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings);
    }

    /// <summary>
    /// Builds the total ion chromatograms of a file, keyed by MS level.
    /// </summary>
    public interface ITicGenerator
    {
        IDictionary<string, IIonChromatogram> Generate();
    }

    /// <summary>
    /// Builds extracted ion chromatograms.
    /// </summary>
    public interface IXicGenerator
    {
        IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings);
    }

    /// <summary>
    /// A cached spectrum; disposing it drops the data.
    /// </summary>
    public class SpectrumCacheItem : IDisposable
    {
        public SpectrumCacheItem(IMassSpectrum spectrum)
        {
            Spectrum = spectrum;
        }

        public IMassSpectrum Spectrum { get; private set; }

        public IList<double> XValues => Spectrum?.XValues;

        public IList<double> YValues => Spectrum?.YValues;

        public void Dispose()
        {
            Spectrum = null;
        }
    }
}
