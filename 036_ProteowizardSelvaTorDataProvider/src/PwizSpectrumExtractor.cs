/*
 * Reads a ProteoWizard run and serves its spectra as IMassSpectrum objects, either as metadata
 * only (GetSpectrumInfo) or with peak data (GetSpectrum), both addressed by 1-based scan number.
 * GetSpectrumInfo is where metadata is parsed, and each time it parses a spectrum it also records
 * that scan number under its retention time and ion mobility in _rtImCache, which the RT-based
 * lookups and aggregation later read. Scan selection (GetScans, GetRetentionTimes) walks spectrum
 * infos, either all of them or, for a bounded RT window, from a binary-searched start. Metadata is
 * always cached by index; full spectra are cached only when the global in-memory setting is on,
 * and are stored before m/z filtering so one entry serves every filter.
 */
using pwiz.CLI.cv;
using pwiz.CLI.data;
using pwiz.CLI.msdata;
using pwiz.CLI.util;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Performance;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System;
using SelvaTor.Core.DataProvider;
using SelvaTor.Core.Utility;

namespace Proteowizard.SelvaTor.DataProvider
{
    [Export(typeof(ISpectrumExtractor))]
    internal class PwizSpectrumExtractor : ISpectrumExtractor, IPwizSpectrumExtractor
    {
        /// <summary>
        /// The activation terms of a precursor and the fragmentation methods they stand for.
        /// </summary>
        private static readonly Dictionary<CVID, FragmentationMethod> ActivationMethods = new Dictionary<CVID, FragmentationMethod>
        {
            { CVID.MS_collision_induced_dissociation, FragmentationMethod.Cid },
            { CVID.MS_beam_type_collision_induced_dissociation, FragmentationMethod.Hcd },
            { CVID.MS_electron_transfer_dissociation, FragmentationMethod.Etd },
            { CVID.MS_electron_capture_dissociation, FragmentationMethod.Ecd }
        };

        /// <summary>
        /// The ProteoWizard run whose spectrumList backs every read; indexes into it are 0-based,
        /// while the public methods take 1-based scan numbers.
        /// </summary>
        private readonly Run _run;
        /// <summary>
        /// Full spectra keyed by 0-based index; null unless HoldsDataInMemory was set when the
        /// extractor was built, which is why every use of it is null-checked.
        /// </summary>
        private readonly SpectrumCache _spectrumCache;
        /// <summary>
        /// Spectrum metadata keyed by 0-based index, created unconditionally in the constructor.
        /// </summary>
        private readonly SpectrumCache _spectrumInfoCache;
        /// <summary>
        /// Scan numbers 1 through NumberOfSpectra in ascending order, the sorted list that
        /// QuickSearchScanRt binary-searches.
        /// </summary>
        private readonly IList<int> _scanList;

        // A cache dictionary to store scan numbers by retention time and ion mobility for fast lookup.
        private readonly ConcurrentDictionary<double, ConcurrentDictionary<double, int>> _rtImCache;

        public PwizSpectrumExtractor(Run run, string fileType)
        {
            _run = run;
            _fileType = fileType;
            _rtImCache = new ConcurrentDictionary<double, ConcurrentDictionary<double, int>>();

            NumberOfSpectra = _run.spectrumList.size();

            _scanList = new List<int>();
            for (int scan = 1; scan <= NumberOfSpectra; scan++)
            {
                _scanList.Add(scan);
            }

            // The setting is read once here; changing it later neither creates nor drops the
            // full-spectrum cache for this extractor.
            if (GlobalPerformanceSettings.Default.HoldsDataInMemory)
            {
                _spectrumCache = new SpectrumCache();
            }

            _spectrumInfoCache = new SpectrumCache();
        }

        public int NumberOfSpectra { get; }

        private readonly string _fileType; // Store the file type (e.g., "Waters RAW")


        public AcquisitionType AcquisitionType
        {
            get
            {
                // Only an exact, case-sensitive match on this file-type string selects MsE; any
                // other value, including null, yields DDA.
                if (_fileType == "Waters RAW")
                {
                    return AcquisitionType.MsE;
                }
                else
                {
                    return AcquisitionType.DDA;
                }
            }
        }

        public IEnumerable<IMassSpectrum> SpectrumList
        {
            get
            {
                // Yields lazily and calls GetSpectrum without settings, so each item is unfiltered
                // and, with the in-memory setting on, enumerating everything fills the
                // full-spectrum cache.
                for (var scan = 1; scan <= _run.spectrumList.size(); scan++)
                {
                    yield return GetSpectrum(scan);
                }
            }
        }

        public IEnumerable<IMassSpectrum> SpectrumInfoList
        {
            get
            {
                // Walking this list calls GetSpectrumInfo for every scan, which is how _rtImCache
                // gets filled for the whole run.
                for (var scan = 1; scan <= _run.spectrumList.size(); scan++)
                {
                    yield return GetSpectrumInfo(scan);
                }
            }
        }

        /// <summary>
        /// Returns 1-based scan numbers in ascending order that pass settings.CheckSpectrum, or
        /// every scan when settings is null. A full pass over all spectrum infos is used when the
        /// first RT range is exactly [0, double.MaxValue]; otherwise a bounded walk starts from a
        /// binary-searched scan.
        /// </summary>
        public IList<int> GetScans(DataExtractionSettings settings = null)
        {
            var scanList = new List<int>();
            // If there are no settings, return all spectrum info (this is very fast)
            if (settings == null || 
                (settings.RTRanges.First().Minimum == 0 &&
                 settings.RTRanges.First().Maximum == double.MaxValue))
            {
                // Also reached with settings whose first RT range is unbounded; those settings are
                // still applied through CheckSpectrum, and RTRanges must be non-empty because
                // First() throws on an empty sequence.
                foreach (var spec in GetMatchingSpectrumInfo(settings))
                {
                    scanList.Add(spec.StartScanNumber);
                }
            }
            // If there are settings, build a scan list that fulfils those
            // settings. Note that the settings will come in sorted in ascending
            // order.
            else
            {
                // In this case, the code is optimized for looking through a
                // small RT range in a sorted list of RTs. This allows this to
                // run quickly for data files with MANY spectra.
                var minimumRt = settings.RTRanges.Min(range => range.Minimum);
                // Only the overall span of all RT ranges bounds the walk: for ranges [1, 2] and
                // [5, 6] it covers RT 1 to 6, and scans between the ranges are passed to
                // CheckSpectrum like any other.
                var maximumRt = settings.RTRanges.Max(range => range.Maximum);

                // Assumes retention time never decreases with scan number; returns the last scan
                // before minimumRt, or scan 1.
                var foundIdx = QuickSearchScanRt(_scanList, minimumRt);

                // Iterate through the spectrum infos. Pull the scan list out
                // and return it.
                var spec = GetSpectrumInfo(foundIdx);
                // spec becomes null once foundIdx passes the last scan, ending the walk; otherwise
                // it stops at the first scan whose RT exceeds maximumRt.
                while (spec != null && spec.StartRT <= maximumRt)
                {
                    // The start scan from QuickSearchScanRt usually lies just below minimumRt, so
                    // this check skips it rather than adding it.
                    if (spec.StartRT >= minimumRt)
                    {
                        if (settings == null || settings.CheckSpectrum(spec)) scanList.Add(foundIdx);
                    }

                    foundIdx++;
                    spec = GetSpectrumInfo(foundIdx);
                }
            }

            return scanList;
        }

        /// <summary>
        /// Maps the selected scans to their start times, dropping duplicates (several scans, for
        /// example at different ion mobilities, can share one RT) and sorting ascending.
        /// </summary>
        public IList<double> GetRetentionTimes(DataExtractionSettings settings = null)
        {
            var scanList = GetScans(settings);
            var rtList = scanList.Select(scan => GetSpectrumInfo(scan).StartRT)
                                 .Distinct()
                                 .OrderBy(rt => rt);

            return rtList.ToList();
        }

        public IEnumerable<IMassSpectrum> GetMatchingSpectrumInfo(DataExtractionSettings settings = null)
        {
            foreach (var spectrum in SpectrumInfoList)
            {
                if (settings == null || settings.CheckSpectrum(spectrum))
                {
                    yield return spectrum;
                }
            }
        }

        /// <summary>
        /// Builds metadata for a 1-based scan without reading peak arrays; returns null outside
        /// 1..NumberOfSpectra, so scan 0 or -1 (the no-match value of ConvertRTToScanNumber) both
        /// give null.
        /// </summary>
        public IMassSpectrum GetSpectrumInfo(int scanIdx)
        {
            var spectrumIdx = scanIdx - 1;
            if (spectrumIdx < 0 || spectrumIdx >= NumberOfSpectra) return null;

            if (_spectrumInfoCache != null && _spectrumInfoCache.IsInCache(spectrumIdx))
            {
                return _spectrumInfoCache.Read(spectrumIdx);
            }

            IMassSpectrum specInfo = null;

            // The false argument requests the spectrum without binary data, keeping this read
            // cheap.
            using (var spectrum = _run.spectrumList.spectrum(spectrumIdx, false))
            {   
                var scanId = spectrum.id;
                // int.Parse throws unless the spectrum carries an integer ms level term, so every
                // spectrum read here must have one.
                var msLevel = int.Parse(spectrum.cvParam(CVID.MS_ms_level).value);

                double prec_mz = 0;
                int prec_charge = 0;
                double prec_ce = 0;
                double prec_isoWindowLower = 0;
                double prec_isoWindowUpper = 0;
                var fragmentationMethods = new List<FragmentationMethod>();

                // MS1 spectra keep every precursor field at zero and an empty method list.
                if (msLevel > 1)
                {
                    // With several precursors or selected ions, each scalar field ends up holding
                    // the last value seen, while fragmentation methods accumulate across all
                    // precursors and are deduplicated when the spectrum is built.
                    foreach (var precursor in spectrum.precursors)
                    {
                        CVParam collisionEnergyParam = precursor.activation.cvParam(CVID.MS_collision_energy);
                        if (!collisionEnergyParam.empty()) prec_ce = (double)(collisionEnergyParam.value);
                        // Each activation term present on the precursor adds its mapped method;
                        // terms not in ActivationMethods are ignored.
                        fragmentationMethods.AddRange(ActivationMethods.Where(m => !precursor.activation.cvParam(m.Key).empty()).Select(m => m.Value));

                        var lowerOffset = precursor.isolationWindow.cvParam(CVID.MS_isolation_window_lower_offset);
                        if (!lowerOffset.empty()) prec_isoWindowLower = (double)(lowerOffset.value);
                        var upperOffset = precursor.isolationWindow.cvParam(CVID.MS_isolation_window_upper_offset);
                        if (!upperOffset.empty()) prec_isoWindowUpper = (double)(upperOffset.value);

                        foreach (var ion in precursor.selectedIons)
                        {
                            prec_mz = (double)ion.cvParam(CVID.MS_selected_ion_m_z).value;

                            var param = ion.cvParam(CVID.MS_charge_state);
                            // A definite charge state is preferred, a possible charge state is the
                            // fallback, and the charge stays 0 if neither is present.
                            if (param.empty()) param = ion.cvParam(CVID.MS_possible_charge_state);
                            if (!param.empty()) prec_charge = (int)param.value;
                        }
                    }
                }

                var isCentroid = spectrum.cvParams.Any(param => param.cvid == CVID.MS_centroid_spectrum);
                // Start time is normalised to minutes; only the first scan of the spectrum is used
                // for both RT and ion mobility, so scans[0] must exist.
                var rt = spectrum.scanList.scans[0].cvParam(CVID.MS_scan_start_time).timeInSeconds() / 60.0;
                // Taken from the spectrum's own index, which equals scanIdx because the spectrum
                // was fetched at scanIdx - 1.
                var scanNum = spectrum.index + 1;

                var ionMobility = GetIonMobility(spectrum.scanList.scans[0]);

                // Only runs on a cache miss: a scan served from the info cache above is not
                // registered again, so registration happens when the spectrum is first parsed.
                CacheScanNumber(scanIdx, rt, ionMobility); //adds the scan

                specInfo = new MassSpectrum
                {
                    Id = scanId,
                    StartRT = rt,
                    EndRT = rt,
                    StartScanNumber = scanNum,
                    EndScanNumber = scanNum,
                    Level = msLevel.ToString(),
                    PrecursorMass = prec_mz,
                    PrecursorCharge = prec_charge,
                    IsCentroid = isCentroid,
                    IonMobility = ionMobility,
                    AcquisitionType = AcquisitionType,
                    CollisionEnergy = prec_ce,
                    IsolationWindowLowerOffset = prec_isoWindowLower,
                    IsolationWindowUpperOffset = prec_isoWindowUpper,
                    FragmentationMethods = fragmentationMethods.Distinct().ToList()
                };
            }

            _spectrumInfoCache?.AddOrUpdate(spectrumIdx, specInfo);

            return specInfo;
        }

        /// <summary>
        /// rt must equal a registered retention time exactly and ionMobility the stored value (0
        /// when the spectrum has none); any other pair maps to -1 and yields null.
        /// </summary>
        public IMassSpectrum GetSpectrumInfoByRT(double rt, double ionMobility = 0)
        {
            return GetSpectrumInfo(ConvertRTToScanNumber(rt, ionMobility));
        }

        /// <summary>
        /// Returns peak data for a 1-based scan, served from the full-spectrum cache when it holds
        /// a non-empty entry and otherwise read from the file; m/z filtering is applied last so the
        /// cache always holds the unfiltered spectrum.
        /// </summary>
        public IMassSpectrum GetSpectrum(int scan, DataExtractionSettings settings = null)
        {
            var spectrumIdx = scan - 1;
            if (spectrumIdx < 0 || spectrumIdx >= NumberOfSpectra) return null;

            IMassSpectrum spec = null;

            if (_spectrumCache != null && _spectrumCache.IsInCache(spectrumIdx))
            {
                var specCacheItem = _spectrumCache.Read(spectrumIdx);
                if (specCacheItem != null)
                {
                    // A cached entry with no points is treated as a miss and read again from the
                    // file.
                    if (specCacheItem.XValues != null && specCacheItem.XValues.Count > 0)
                    {
                        if (settings == null || settings.MZRanges == null)
                        {
                            return specCacheItem;
                        }

                        return FilterByMZRanges(specCacheItem, settings.MZRanges);
                    }
                }
            }

            // Metadata comes from GetSpectrumInfo, which also registers the scan in _rtImCache.
            var specInfo = GetSpectrumInfo(scan);

            using (var spectrum = _run.spectrumList.spectrum(spectrumIdx, DetailLevel.FullData))
            {
                using (var mzArray = spectrum.getMZArray())
                {
                    using (var intensityArray = spectrum.getIntensityArray())
                    {
                        using (var mzs = mzArray.data)
                        {
                            using (var intensities = intensityArray.data)
                            {
                                var points = new List<XYPoint>();

                                // The m/z and intensity arrays are paired by index.
                                for (var j = 0; j < mzs.Count; j++)
                                {
                                    var mz = mzs[j];
                                    var i = intensities[j];

                                    // Centroided peaks become three points with zero-intensity
                                    // neighbours 1e-6 either side: a peak at 500.0 with intensity
                                    // 1000 becomes (499.999999, 0), (500.0, 1000), (500.000001,
                                    // 0). Profile data is copied one point per sample. The padding
                                    // adds no intensity, so sums over the spectrum are unchanged.
                                    if (specInfo.IsCentroid)
                                    {
                                        points.Add(new XYPoint((mz - 0.000001), 0));
                                    }

                                    points.Add(new XYPoint(mz, i));

                                    if (specInfo.IsCentroid)
                                    {
                                        points.Add(new XYPoint((mz + 0.000001), 0));
                                    }
                                }

                                spec = new MassSpectrum(points, specInfo);
                            }
                        }
                    }
                }
            }

            // Stored before filtering, so a later call with different m/z ranges can reuse the
            // same entry.
            _spectrumCache?.AddOrUpdate(spectrumIdx, spec);

            if (settings == null || settings.MZRanges == null)
            {
                return spec;
            }

            return FilterByMZRanges(spec, settings.MZRanges);
        }

        /// <summary>
        /// Keeps points whose m/z lies inside any range, inclusive at both ends. Overlapping ranges
        /// are merged first so no point is added twice; for each range a binary search finds the
        /// first m/z at or above its minimum and the loop walks forward until the maximum is
        /// passed, which relies on XValues being sorted ascending.
        /// </summary>
        private IMassSpectrum FilterByMZRanges(IMassSpectrum spectrum, IList<Range> mzRanges)
        {
            var points = new List<XYPoint>();

            foreach (var mzRange in Range.MergeOverlappingRanges(mzRanges))
            {
                var indexOfLower = SearchUtility.BinarySearch(spectrum.XValues, mzRange.Minimum, NotFoundSearchOption.NextHigherScanOrValueToRight);

                if (indexOfLower >= 0)
                {
                    for (var i = indexOfLower; i < spectrum.Count; i++)
                    {
                        var mz = spectrum.XValues[i];
                        if (mz > mzRange.Maximum) break;

                        points.Add(new XYPoint(mz, spectrum.YValues[i]));
                    }
                }
            }

            return new MassSpectrum(points, spectrum);
        }

        /// <summary>
        /// The settings' ion mobility picks among scans that share the RT; with no settings, only
        /// the scan stored under ion mobility 0 matches.
        /// </summary>
        public IMassSpectrum GetSpectrumByRT(double rt, DataExtractionSettings settings = null)
        {
            var ionMobility = settings != null ? settings.IonMobility : 0;
            return GetSpectrum(ConvertRTToScanNumber(rt, ionMobility), settings);
        }

        /// <summary>
        /// Collects every scan in the settings' RT and ion-mobility window at one MS level and
        /// merges them with the chosen aggregation type; when no RT is selected, it returns an
        /// empty spectrum spanning the requested RT range instead of null.
        /// </summary>
        public IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings)
        {
            if (settings == null)
            {
                throw new ArgumentException("Aggregated data extraction requires settings to be defined.", "settings");
            }
            if (settings.MSLevel == "all")
            {
                throw new ArgumentException("MSLevel must be set to a specific level. Aggregating spectra across multiple MS levels is not supported.", "settings");
            }

            // GetRetentionTimes runs GetSpectrumInfo on each candidate scan, so every RT it
            // returns has an _rtImCache entry for the indexer below to find.
            var rtList = GetRetentionTimes(settings);
            if (rtList.Count > 0)
            {
                var spectrumList = new List<IMassSpectrum>();

                foreach (var rt in rtList)
                {
                    var specImCache = _rtImCache[rt];

                    foreach (var im in specImCache.Keys)
                    {
                        // The tolerance window is inclusive: IonMobility 1.0 with tolerance 0.05
                        // accepts stored values from 0.95 to 1.05. Scans come from _rtImCache, so
                        // only the first scan registered for each (RT, ion mobility) pair is seen.
                        if (im <= settings.IonMobility + settings.IonMobilityTolerance &&
                            im >= settings.IonMobility - settings.IonMobilityTolerance)
                        {
                            var scan = specImCache[im];
                            // Each spectrum is fetched with the same settings, so it is already
                            // cut to the requested m/z ranges before aggregation.
                            spectrumList.Add(GetSpectrum(scan, settings));
                        }
                    }
                }
                return SpectrumHelper.CreateAggregatedSpectrumAccelerated(spectrumList, settings.AggregationType);
            }


            // RTRanges must be non-empty here, as Min and Max throw on an empty sequence.
            var startRT = settings.RTRanges.Min(item => item.Minimum);
            var endRT = settings.RTRanges.Max(item => item.Maximum);

            return new MassSpectrum
            {
                StartRT = startRT,
                EndRT = endRT,
                Level = settings.MSLevel,
                PrecursorMass = settings.PrecursorMass,
                PrecursorCharge = 0,
                IsCentroid = false
            };
        }

        #region Ion Mobility Utility Methods

        /// <summary>
        /// Maps an exact (rt, ion mobility) pair to a 1-based scan number, or -1 when there is
        /// none. When the number of registered scans differs from NumberOfSpectra, it first parses
        /// every spectrum's info through GetRetentionTimes(null) to fill _rtImCache.
        /// </summary>
        private int ConvertRTToScanNumber(double rt, double ionMobility)
        {
            // Make sure every spectrum has its scan number cached
            if (_rtImCache.SelectMany(item => item.Value.Values).Count() != NumberOfSpectra)
            {
                GetRetentionTimes(null);
            }

            // Look up the list of IMs for this RT
            if (_rtImCache.TryGetValue(rt, out var imDict) && imDict.TryGetValue(ionMobility, out var scanNum))
            {
                return scanNum;
            }

            return -1; // no match for this target RT + ion mobility
        }

        /// <summary>
        /// Returns the first non-zero value among drift time (seconds converted to milliseconds),
        /// inverse reduced ion mobility, FAIMS compensation voltage and any term that is an ion
        /// mobility attribute, then a "drift time" user parameter. 0 means none was found, and any
        /// exception while reading also yields 0, so a genuine value of 0 looks the same as no
        /// value.
        /// </summary>
        private double GetIonMobility(Scan scan)
        {
            const CVID driftTimeID = CVID.MS_ion_mobility_drift_time;
            const CVID inverseReducedIonMobilityID = CVID.MS_inverse_reduced_ion_mobility;
            const CVID faimsCompensationVoltageID = CVID.MS_FAIMS_compensation_voltage;
            const CVID ionMobilityPointID = CVID.MS_ion_mobility_attribute;

            if (scan == null)
            {
                return 0;
            }

            try
            {
                Func<double>[] fs = new Func<double>[]
                {
                       () => scan.cvParam(driftTimeID).timeInSeconds() * 1000,
                       () => (double)scan.cvParam(inverseReducedIonMobilityID).value,
                       () => (double)scan.cvParam(faimsCompensationVoltageID).value,
                       () => (double)scan.cvParams.FirstOrDefault(cvp => CV.cvIsA(ionMobilityPointID, cvp.cvid)).value
                };

                foreach (var f in fs)
                {
                    var s = f();
                    if (s != 0)
                        return s;
                }

                var up = scan.userParam("drift time");
                if (!up.empty())
                    return up.timeInSeconds() * 1000;

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Records the first scan seen for an (rt, ion mobility) pair; a later scan with the same
        /// pair leaves the stored number unchanged.
        /// </summary>
        private void CacheScanNumber(int scan, double rt, double ionMobility)
        {
            if (!_rtImCache.TryGetValue(rt, out var imDict))
            {
                imDict = new ConcurrentDictionary<double, int>();
                _rtImCache.TryAdd(rt, imDict);
            }
            if (!imDict.ContainsKey(ionMobility))
            {
                imDict.TryAdd(ionMobility, scan);
            }
        }

        /// <summary>
        /// Binary search over scanList by each scan's start time, loading metadata only for the
        /// probed scans. With RTs 1.0, 2.0, 3.0, 4.0 for scans 1 to 4 and target 2.0: guess 1 (RT
        /// 2.0) sets max to 0, then guess 0 (RT 1.0) sets min to 1, so scan 1 is returned and the
        /// caller's forward walk reaches the exact match at scan 2.
        /// </summary>
        public int QuickSearchScanRt(IList<int> scanList, double targetRt)
        {
            int min = 0;
            int max = scanList.Count - 1;

            while (min <= max)
            {
                int guess = (min + max) / 2;
                var guessSpec = GetSpectrumInfo(scanList[guess]);

                // Ties move left, so min ends at the first position whose RT is at least the
                // target.
                if (targetRt <= guessSpec.StartRT)
                {
                    max = guess - 1;
                }
                else
                {
                    min = guess + 1;
                }
            }
            // min - 1 is the last scan with RT below the target, clamped to the first scan, so no
            // scan at the target RT is passed over. Throws on an empty list.
            return scanList[Math.Max(0, min - 1)];
        }

        #endregion
    }
}
