/*
 * Gives access to one data file through an IDataProvider that must be open before any spectrum,
 * chromatogram or retention-time query. Queries go through RequireOpen, which throws while the
 * provider is closed. UseDataProvider opens the provider on demand and returns a handle whose
 * disposal closes it only if it had been closed before. The MS2 isolation windows and
 * fragmentation methods are derived from the provider's spectrum list on first use and cached in
 * serialized fields, so a loaded sample can report them without reading the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.DataProvider;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A data file and the ways to read it through its data provider.
    /// </summary>
    public interface ISample
    {
        string FileName { get; }
        string FullPath { get; }
        string Identifier { get; }
        IDataProvider DataProvider { get; set; }
        string DataProviderType { get; }
        bool DataProviderIsOpen { get; }
        void OpenDataProvider();
        void CloseDataProvider();
        IDisposable UseDataProvider();
        IList<FragmentationMethod> MS2FragmentationMethods { get; }
        IList<Range> FragmentationBins { get; set; }
        IList<double> GetRetentionTimes(DataExtractionSettings settings = null);
        IMassSpectrum GetSpectrum(double rt, DataExtractionSettings settings = null);
        IMassSpectrum GetSpectrumInfo(double rt, double ionMobility = 0);
        IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings);
        IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings);
        IDictionary<string, IIonChromatogram> GetTic();
    }

    [DataContract(IsReference = true)]
    public class Sample : DerivableDataContractReferenceBase, ISample
    {
        private IDataProvider _dataProvider;

        public Sample(string fileName, string fullPath, IDataProvider dataProvider)
        {
            FileName = fileName;
            FullPath = fullPath;
            DataProvider = dataProvider;
        }

        [DataMember(Order = 100)]
        public string FileName { get; set; }

        [DataMember(Order = 101)]
        public string FullPath { get; set; }

        /// <summary>
        /// Serialized so that the kind of provider is known after loading, before any provider
        /// object is attached.
        /// </summary>
        [DataMember(Order = 102)]
        public string DataProviderType { get; set; }

        /// <summary>
        /// Serialized so the windows survive without the file; an empty list counts as not yet
        /// read.
        /// </summary>
        [DataMember(Order = 103)]
        private IList<Range> _fragmentationBins;

        /// <summary>
        /// The isolation windows (m/z) of the MS2 scans, i.e. the DIA windows: taken from the file
        /// the first time they are asked for while the provider is open, then kept.
        /// </summary>
        public IList<Range> FragmentationBins
        {
            get
            {
                // Only a missing or empty cache with an open provider triggers a read. While the
                // provider is closed, the empty list stored below lets a later call retry once the
                // provider is open.
                if ((_fragmentationBins == null || _fragmentationBins.Count == 0) && DataProviderIsOpen)
                {
                    // Each MS2 spectrum with a non-zero offset becomes the range from its
                    // precursor minus the lower offset to its precursor plus the upper offset:
                    // precursor 500 with offsets 12.5 and 12.5 gives 487.5 to 512.5. Duplicate
                    // removal and ordering use Range's own equality and ordering.
                    _fragmentationBins = Extractor.SpectrumInfoList
                        .Where(s => s.Level == StringTable.MS2TermString && (s.IsolationWindowLowerOffset > 0 || s.IsolationWindowUpperOffset > 0))
                        .Select(s => new Range(s.PrecursorMass - s.IsolationWindowLowerOffset, s.PrecursorMass + s.IsolationWindowUpperOffset))
                        .Distinct()
                        .OrderBy(r => r)
                        .ToList();
                }

                return _fragmentationBins ?? (_fragmentationBins = new List<Range>());
            }
            set { _fragmentationBins = value; }
        }

        /// <summary>
        /// Null means not read yet; an empty list, once read, is kept and the file is not read
        /// again.
        /// </summary>
        [DataMember(Order = 104)]
        private List<FragmentationMethod> _ms2FragmentationMethods;

        /// <summary>
        /// Static: deserialisation runs no field initialisers.
        /// </summary>
        private static readonly object FragmentationMethodsLock = new object();

        /// <summary>
        /// The file name without its extension.
        /// </summary>
        public string Name => Path.GetFileNameWithoutExtension(FileName ?? string.Empty);

        public string SampleName => Name;

        /// <summary>
        /// Identifies the sample among the others of an experiment (its full path).
        /// </summary>
        public string Identifier => FullPath ?? FileName;

        public IDataProvider DataProvider
        {
            get { return _dataProvider; }
            set
            {
                _dataProvider = value;
                // Setting a null provider leaves DataProviderType unchanged, so the last recorded
                // type stays.
                if (value != null)
                    DataProviderType = value.TypeId;
            }
        }

        public bool DataProviderIsOpen => _dataProvider != null && _dataProvider.IsOpen;

        public void OpenDataProvider()
        {
            // With no provider this throws; while the provider is already open, the call does
            // nothing.
            if (_dataProvider == null)
                throw new InvalidOperationException($"No data provider is set for '{FileName}'.");
            if (!_dataProvider.IsOpen)
                _dataProvider.Open(FullPath);
        }

        public void CloseDataProvider()
        {
            if (DataProviderIsOpen)
                _dataProvider.Close();
        }

        /// <summary>
        /// Opens the provider if it is closed; disposing the result closes it again only in that
        /// case.
        /// </summary>
        public IDisposable UseDataProvider()
        {
            // The state is read before opening, so when a use is nested inside one that already
            // opened the sample, closing is left to the outer owner.
            var wasOpen = DataProviderIsOpen;
            OpenDataProvider();
            // A Closer holding no sample does nothing on disposal.
            return new Closer(wasOpen ? null : this);
        }

        /// <summary>
        /// The fragmentation methods of the MS2 spectra, read from the file once (opening it for
        /// that when it is closed) and then kept.
        /// </summary>
        public IList<FragmentationMethod> MS2FragmentationMethods
        {
            get
            {
                // The lock is shared by every Sample, so only one sample at a time can run the
                // open, read and close sequence below.
                lock (FragmentationMethodsLock)
                {
                    // With no provider set, nothing is cached and a new empty list is returned on
                    // each call.
                    if (_ms2FragmentationMethods == null && _dataProvider != null)
                    {
                        // Opens the file for the read if needed, and closes it afterwards only
                        // when it was closed before.
                        using (UseDataProvider())
                        {
                            // Flattens the methods of every MS2 spectrum, treating a null list as
                            // none, and keeps each method once.
                            _ms2FragmentationMethods = Extractor.SpectrumInfoList
                                .Where(s => s.Level == StringTable.MS2TermString)
                                .SelectMany(s => s.FragmentationMethods ?? new List<FragmentationMethod>())
                                .Distinct()
                                .ToList();
                        }
                    }
                }

                return _ms2FragmentationMethods ?? new List<FragmentationMethod>();
            }
            // Copies the given sequence; null resets the cache to not read, so the next get reads
            // the file again.
            set { _ms2FragmentationMethods = value?.ToList(); }
        }

        /// <summary>
        /// Whether the file holds MS2 spectra; false while the provider is closed.
        /// </summary>
        public bool HasMS2Data => DataProviderIsOpen && Extractor.SpectrumInfoList.Any(s => s.Level == StringTable.MS2TermString);

        private ISpectrumExtractor Extractor => RequireOpen().SpectrumExtractor;

        /// <summary>
        /// Every data query below goes through this check, which throws when the provider is
        /// missing or closed instead of opening it.
        /// </summary>
        private IDataProvider RequireOpen()
        {
            if (!DataProviderIsOpen)
                throw new InvalidOperationException($"The data provider of '{FileName}' is not open.");
            return _dataProvider;
        }

        public IList<double> GetRetentionTimes(DataExtractionSettings settings = null)
        {
            return RequireOpen().SpectrumExtractor.GetRetentionTimes(settings);
        }

        public IMassSpectrum GetSpectrum(double rt, DataExtractionSettings settings = null)
        {
            return RequireOpen().SpectrumExtractor.GetSpectrumByRT(rt, settings);
        }

        public IMassSpectrum GetSpectrumInfo(double rt, double ionMobility = 0)
        {
            return RequireOpen().SpectrumExtractor.GetSpectrumInfoByRT(rt, ionMobility);
        }

        public IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings)
        {
            return RequireOpen().SpectrumExtractor.GetAggregatedSpectrum(settings);
        }

        public IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings)
        {
            // Extracted ion chromatograms and the TIC come from separate generators of the
            // provider, not from the spectrum extractor.
            return RequireOpen().XicGenerator.GetExtractedIonChromatogram(settings);
        }

        public IDictionary<string, IIonChromatogram> GetTic()
        {
            return RequireOpen().TicGenerator.Generate();
        }

        public override string ToString()
        {
            return FileName;
        }

        /// <summary>
        /// Disposal closes the sample at most once, because the reference is cleared after the
        /// first call.
        /// </summary>
        private sealed class Closer : IDisposable
        {
            private Sample _sample;

            public Closer(Sample sample)
            {
                _sample = sample;
            }

            public void Dispose()
            {
                _sample?.CloseDataProvider();
                _sample = null;
            }
        }
    }
}
