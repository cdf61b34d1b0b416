/*
 * Builds total ion current chromatograms for a run, one per MS level, by reading every spectrum's
 * metadata once and plotting its recorded TIC against start time in minutes. Results are keyed by
 * the MS level as a string and held in a TicCache, so only the first Generate call reads the file;
 * later calls return the same dictionary instance.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using pwiz.CLI.data;
using pwiz.CLI.msdata;
using pwiz.CLI.util;
using SelvaTor.Core.DataProvider;

namespace Proteowizard.SelvaTor.DataProvider
{
    [Export(typeof(ITicGenerator))]
    internal class PwizTicGenerator : ITicGenerator
    {
        private readonly Run _run;
        private readonly TicCache _ticCache;

        public PwizTicGenerator(Run run)
        {
            _run = run;
            _ticCache = new TicCache();
        }

        public IDictionary<string, IIonChromatogram> Generate()
        {
            return ExtractTicByManuallyLookingAtEachSpectrumInTheFile();
        }

        private IDictionary<string, IIonChromatogram> ExtractTicByManuallyLookingAtEachSpectrumInTheFile()
        {
            if (_ticCache.IsInCache())
            {
                return _ticCache.Read();
            }

            var xyData = new Dictionary<string, List<XYPoint>>();

            var spectrumList = _run.spectrumList;
            var endIndex = spectrumList.size();
            for (var i = 0; i < endIndex; i++)
            {
                // FastMetadata suffices because only cvParams are read; peak arrays are never
                // loaded, so the TIC comes from the stored term, not from summing intensities.
                var spectrum = spectrumList.spectrum(i, DetailLevel.FastMetadata);

                Scan scan = null;
                if (spectrum.scanList.scans.Count > 0)
                {
                    scan = spectrum.scanList.scans[0];
                }

                var mlVar = spectrum.cvParam(pwiz.CLI.cv.CVID.MS_ms_level);
                // Missing terms fall back to 0: no ms level groups the spectrum under key "0", no
                // start time plots it at RT 0, and no TIC term gives intensity 0.
                var msLevel = !mlVar.empty() ? (int)mlVar.value : 0;

                var rtVar = scan != null ? scan.cvParam(pwiz.CLI.cv.CVID.MS_scan_start_time) : new CVParam();
                var rt = !rtVar.empty() ? rtVar.timeInSeconds() / 60.0 : 0;

                var tiVar = spectrum.cvParam(pwiz.CLI.cv.CVID.MS_total_ion_current);
                var tic = !tiVar.empty() ? (double)tiVar.value : 0;

                var key = msLevel.ToString();
                if (!xyData.TryGetValue(key, out var points))
                {
                    points = new List<XYPoint>();
                    xyData[key] = points;
                }
                points.Add(new XYPoint(rt, tic));
            }

            var ticList = new Dictionary<string, IIonChromatogram>();

            foreach (var kvp in xyData)
            {
                // Each chromatogram spans m/z 0 to double.MaxValue with precursor and ion mobility
                // 0, and its points stay in file order.
                ticList[kvp.Key] = new IonChromatogram(0, double.MaxValue, kvp.Key, 0, 0, kvp.Value); 
            }

            _ticCache.Set(ticList);
            return ticList;
        }
    }
}
