/*
 * Holds per-sample measurement records and a retention-time view of a sample. A SampleResult links
 * a molecule to a sample under a fresh GUID and, for a fragment, to the result of its precursor;
 * of the two, only the precursor's ID is a data member. SampleSlice wraps any ISample and forwards
 * all of its members. It narrows retention times, single spectra, aggregated spectra and extracted
 * chromatograms to a closed window, and leaves file access, provider handling and the TIC as the
 * wrapped sample gives them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// What was measured for one molecule in one sample. A result for a fragment keeps the result
    /// of its precursor as parent; only the parent's ID is stored, and the owner links
    /// <see cref="Precursor"/> again after loading.
    /// </summary>
    [DataContract(IsReference = true)]
    public class SampleResult : DerivableDataContractReferenceBase
    {
        public SampleResult()
        {
            // Every constructor chains here, so each new result gets a distinct ID;
            // deserialization runs no constructor and keeps the stored ID.
            ID = Guid.NewGuid().ToString();
        }

        public SampleResult(Molecule molecule, Sample sample) : this()
        {
            Molecule = molecule;
            Sample = sample;
        }

        public SampleResult(Molecule fragment, SampleResult parent, Sample sample) : this(fragment, sample)
        {
            // A null parent leaves ParentRunResultID null, so the result then counts as a peptide
            // result.
            Precursor = parent;
            ParentRunResultID = parent?.ID;
        }

        [DataMember(Order = 100)]
        public string ID { get; set; }

        [DataMember(Order = 101)]
        public string ParentRunResultID { get; set; }

        [DataMember(Order = 102)]
        public Molecule Molecule { get; set; }

        [DataMember(Order = 103)]
        public Sample Sample { get; set; }

        /// <summary>
        /// The result of the precursor (for a fragment result).
        /// </summary>
        public SampleResult Precursor { get; set; }

        /// <summary>
        /// The check rests on the stored ID alone, so a result is classified the same way after
        /// loading, even before Precursor is linked again.
        /// </summary>
        public bool IsPeptideRunResult => string.IsNullOrEmpty(ParentRunResultID);

        public bool IsFragmentRunResult => !IsPeptideRunResult;
    }

    /// <summary>
    /// A sample seen through a retention time window: retention times, spectra, spectrum
    /// aggregation and chromatograms are limited to [StartRT, EndRT].
    /// </summary>
    public class SampleSlice : ISample
    {
        private readonly ISample _sample;

        public SampleSlice(ISample sample, double startRT, double endRT)
        {
            // A null sample throws at once rather than at the first forwarded call.
            _sample = sample ?? throw new ArgumentNullException(nameof(sample));
            StartRT = startRT;
            EndRT = endRT;
        }

        public double StartRT { get; }
        public double EndRT { get; }

        public string FileName => _sample.FileName;
        public string FullPath => _sample.FullPath;
        public string Identifier => _sample.Identifier;

        public IDataProvider DataProvider
        {
            get { return _sample.DataProvider; }
            set { _sample.DataProvider = value; }
        }

        public string DataProviderType => _sample.DataProviderType;
        public bool DataProviderIsOpen => _sample.DataProviderIsOpen;
        public void OpenDataProvider() => _sample.OpenDataProvider();
        public void CloseDataProvider() => _sample.CloseDataProvider();
        public IDisposable UseDataProvider() => _sample.UseDataProvider();
        public IList<FragmentationMethod> MS2FragmentationMethods => _sample.MS2FragmentationMethods;

        public IList<Range> FragmentationBins
        {
            get { return _sample.FragmentationBins; }
            set { _sample.FragmentationBins = value; }
        }

        /// <summary>
        /// Both ends are inclusive: with a window of 10 to 20, times 10 and 20 pass and 20.01 does
        /// not.
        /// </summary>
        private bool InWindow(double rt) => rt >= StartRT && rt <= EndRT;

        public IList<double> GetRetentionTimes(DataExtractionSettings settings = null)
        {
            // The wrapped sample returns all of its times, and the window is applied afterwards.
            return _sample.GetRetentionTimes(settings).Where(InWindow).ToList();
        }

        public IMassSpectrum GetSpectrum(double rt, DataExtractionSettings settings = null)
        {
            // Outside the window nothing is read and null is returned.
            return InWindow(rt) ? _sample.GetSpectrum(rt, settings) : null;
        }

        public IMassSpectrum GetSpectrumInfo(double rt, double ionMobility = 0)
        {
            return InWindow(rt) ? _sample.GetSpectrumInfo(rt, ionMobility) : null;
        }

        public IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings)
        {
            return _sample.GetAggregatedSpectrum(Limit(settings));
        }

        public IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings)
        {
            return _sample.GetExtractedIonChromatogram(Limit(settings));
        }

        public IDictionary<string, IIonChromatogram> GetTic()
        {
            // The TIC is passed through whole and is not limited to the window.
            return _sample.GetTic();
        }

        /// <summary>
        /// The settings with their retention time ranges cut to the window (the window itself when
        /// they have none).
        /// </summary>
        private DataExtractionSettings Limit(DataExtractionSettings settings)
        {
            // Without ranges the window itself is used; otherwise each overlapping range is
            // clipped to the window and the others are dropped. Window 10 to 20 with ranges 5–12,
            // 18–30 and 25–40 gives 10–12 and 18–20, and if no range overlaps, the list is empty.
            var ranges = settings.RTRanges == null || settings.RTRanges.Count == 0
                ? new List<Range> { new Range(StartRT, EndRT) }
                : settings.RTRanges.Where(r => r.Maximum >= StartRT && r.Minimum <= EndRT)
                    .Select(r => new Range(Math.Max(r.Minimum, StartRT), Math.Min(r.Maximum, EndRT))).ToList();
            // A new settings object is built so the caller's settings keep their own ranges;
            // MZRanges and the other values are passed through unchanged.
            return new DataExtractionSettings
            {
                MSLevel = settings.MSLevel,
                AggregationType = settings.AggregationType,
                RTRanges = ranges,
                MZRanges = settings.MZRanges,
                PrecursorMass = settings.PrecursorMass,
                PrecursorMassTolerance = settings.PrecursorMassTolerance,
                TargetMass = settings.TargetMass,
                IonMobility = settings.IonMobility,
                IonMobilityTolerance = settings.IonMobilityTolerance
            };
        }
    }
}
