/*
 * Tests processing steps one at a time on small synthetic inputs: smoothing, peak detection,
 * spectrum and XIC extraction from an in-memory data file, data reduction, isotopic profile
 * prediction, EMass and MSDeconv. Profile builds Gaussian spectra on a fixed grid, Scan builds
 * single-time scans, and ScanFile serves those scans to the extraction steps while recording the
 * settings they requested. Compose and Profile are shared with ProcessingDialogTests, and the
 * static constructor places ISOTOPE.DAT where EMass looks before any of these members is used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using SelvaTor.Core;
using SelvaTor.Core.DataProvider;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Utility;
using SelvaTor.Processing.Calculators;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using Xunit;

namespace SelvaTor.Tests.Processing
{
    public class ProcessingStepTests
    {
        static ProcessingStepTests()
        {
            // A shadow-copying runner leaves behind the data file EMass reads beside its assembly.
            var target = Path.Combine(Path.GetDirectoryName(typeof(EMass).Assembly.Location), "ISOTOPE.DAT");
            // The copy runs only when the file is missing, as File.Copy without overwrite throws
            // on an existing target.
            if (!File.Exists(target))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ISOTOPE.DAT"), target);
        }

        /// <summary>
        /// Profile data on a 0.002 m/z grid: Gaussian peaks (sigma 0.01) over a baseline of 1.
        /// </summary>
        internal static MassSpectrum Profile(double from, double to, params (double Mz, double Height)[] peaks)
        {
            // The point count is the rounded number of 0.002 steps plus one: 499.5 to 501.5 gives
            // 1000 steps and 1001 points; each x is rounded to four decimals so grid values carry
            // no floating-point residue.
            var x = Enumerable.Range(0, (int)Math.Round((to - from) / 0.002) + 1).Select(i => Math.Round(from + i * 0.002, 4)).ToList();
            // Peaks are summed over the baseline, so close peaks add up; the test peaks sit 0.5
            // apart, 50 sigma, and leave each other's tops unchanged.
            var y = x.Select(mz => 1 + peaks.Sum(p => p.Height * Math.Exp(-Math.Pow(mz - p.Mz, 2) / (2 * 0.01 * 0.01))));
            return new MassSpectrum(x, y);
        }

        internal static CompositionContainer Compose(params Type[] parts)
        {
            var container = new CompositionContainer(new TypeCatalog(parts));
            // Steps that import an event aggregator or region manager get these instances; the
            // caller disposes the container.
            container.ComposeExportedValue<IEventAggregator>(new EventAggregator());
            container.ComposeExportedValue<IRegionManager>(new RegionManager());
            return container;
        }

        /// <summary>
        /// EMass reads ISOTOPE.DAT once; every test that may be first to use it runs under a culture
        /// whose decimal mark is a comma.
        /// </summary>
        private static void InCommaCulture(Action action)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            // The previous culture is restored even when the action throws.
            try { action(); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void MovingAverageTakesTheLastPointIntoTheRightEdge()
        {
            var smoothing = new SimpleMovingAverageSmoothing { WindowSize = 4, DataSpacing = 0 };
            var data = new XYData(Enumerable.Range(0, 10).Select(i => (double)i), new double[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 9 });

            var smoothed = smoothing.Execute(data);

            // Only the last y is nonzero, so 9/4 at index 8 means its four-point window reaches
            // index 9, and 3 at index 9 is 9 spread over three points.
            Assert.Equal(9 / 4d, smoothed.YValues[8], 9);
            Assert.Equal(3, smoothed.YValues[9], 9);
        }

        [Fact]
        public void SavitzkyGolayKeepsAQuadraticAndDampsNoise()
        {
            var smoothing = new SavitzkyGolaySmoothing { DataSpacing = 0 };
            var x = Enumerable.Range(0, 60).Select(i => (double)i).ToList();
            // y = 0.05x² − x + 8; a quadratic passes through unchanged, checked to six decimals at
            // every point, edges included.
            var quadratic = x.Select(v => 0.05 * v * v - v + 8).ToList();

            var kept = smoothing.Execute(new XYData(x, quadratic));
            // Noise of +2 and −2 on alternate points must be damped to within 0.5 of the curve;
            // seven points at each end are left out of that check.
            var damped = smoothing.Execute(new XYData(x, quadratic.Select((q, i) => q + (i % 2 == 0 ? 2 : -2))));

            for (var i = 0; i < x.Count; i++)
                Assert.Equal(quadratic[i], kept.YValues[i], 6);
            for (var i = 7; i < x.Count - 7; i++)
                Assert.InRange(damped.YValues[i] - quadratic[i], -0.5, 0.5);
        }

        [Fact]
        public void ExponentialMovingAverageIsExportedAsSmoothing()
        {
            // Composing only this type must yield exactly one ISmoothing export, of this type.
            using (var container = Compose(typeof(ExponentialMovingAverageSmoothing)))
                Assert.IsType<ExponentialMovingAverageSmoothing>(Assert.Single(container.GetExportedValues<ISmoothing>()));
        }

        [Fact]
        public void PeakDetectionFindsTheProfilePeaks()
        {
            var spectrum = Profile(499.5, 501.5, (500.0, 1000), (500.5, 600), (501.0, 200));

            var peaks = new BasicSpectralPeakDetection(new EventAggregator()).Execute(spectrum);

            Assert.Equal(new[] { 500.0, 500.5, 501.0 }, peaks.Select(p => Math.Round(p.MZ, 2)));
            // The top sample is the Gaussian height plus the baseline, 1000 + 1 = 1001.
            Assert.Equal(1001, peaks[0].Intensity, 0);
        }

        [Fact]
        public void SpectrumSelectionSumsTheScansOfTheTimeWindowAroundTheMass()
        {
            // Three scans at times 1, 2 and 3 with peaks at 500 and 503, and 510 only in scan 2.
            var file = new ScanFile(
                Scan(1, (500.0, 10), (503.0, 5)),
                Scan(2, (500.0, 20), (503.0, 5), (510.0, 50)),
                Scan(3, (500.0, 30), (503.0, 5)));
            var sample = new Sample("run.raw", "run.raw", file);

            // The window 1.5 to 3.5 takes scans 2 and 3: 500 sums to 20 + 30 = 50 and 503 to 5 + 5
            // = 10, while 510 lies outside the m/z range requested.
            var spectrum = new BasicSpectrumSelection().Execute(sample, 1.5, 3.5, 500.0);

            // The result also holds zero-intensity points at 498 and 505, on either side of the
            // data.
            Assert.Equal(new[] { 498.0, 500.0, 503.0, 505.0 }, spectrum.XValues);
            Assert.Equal(new[] { 0.0, 50, 10, 0 }, spectrum.YValues);
            // ScanFile recorded the settings, which shows the step passing the target mass.
            Assert.Equal(500.0, file.LastSettings.TargetMass);
        }

        [Fact]
        public void XicExtractionTakesTheToleranceWindowAndPadsToTheTimeLimits()
        {
            var file = new ScanFile(
                Scan(1, (499.99, 7), (500.0, 10), (500.01, 7)),
                Scan(2, (499.99, 7), (500.0, 20), (500.01, 7)),
                Scan(3, (499.99, 7), (500.0, 30), (500.01, 7)));
            var sample = new Sample("run.raw", "run.raw", file);

            // The m/z range requested is 500 ± 0.005 even with the two zero arguments, so the
            // 499.99 and 500.01 points fall outside and each scan contributes only its 500.0
            // value.
            var xic = new BasicXicExtractor(new EventAggregator()).GetExtractedIonChromatogram(sample, 500.0, 0, 0, 1.5, 3.5);

            Assert.Equal(500.0 - 0.005, file.LastSettings.MZRanges[0].Minimum, 9);
            Assert.Equal(500.0 + 0.005, file.LastSettings.MZRanges[0].Maximum, 9);
            Assert.Equal(new[] { 1.5, 2, 3, 3.5 }, xic.XValues);
            // Scans 2 and 3 give points at times 2 and 3; the time limits 1.5 and 3.5 are added
            // with the values 20 and 30 of the nearest scans.
            Assert.Equal(new[] { 20.0, 20, 30, 30 }, xic.YValues);
        }

        [Fact]
        public void DataReductionDropsPointsOnStraightStretches()
        {
            // y = x except for a spike of 15 at x = 5.
            var y = Enumerable.Range(0, 10).Select(i => i == 5 ? 15d : i).ToList();

            var reduced = new RamerDouglasPeuckerDataReduction(new EventAggregator()).Execute(new XYData(Enumerable.Range(0, 10).Select(i => (double)i), y));

            // The straight runs 0 to 4 and 6 to 9 keep only their ends, and the spike stays
            // between its neighbours 4 and 6.
            Assert.Equal(new[] { 0.0, 4, 5, 6, 9 }, reduced.XValues);
        }

        [Fact]
        public void PoissonAndAveragineModelsPredictTheSameProfile()
        {
            IsotopicProfile averagine = null;
            InCommaCulture(() => averagine = new AveragineIsotopicProfilePredictorStep().Execute(750.0, 2, 0.05));
            var poisson = new PoissonIsotopicProfilePredictorStep().Execute(750.0, 2, 0.05);

            // 1498 Da: mean 0.89 heavy isotopes, so 100, 89, 40, 12 and then 2.6 (under 5 %).
            Assert.Equal(new[] { 100, 89.0, 39.6, 11.7 }, poisson.Select(p => Math.Round(p.Intensity, 1)));
            // Poisson peaks are spaced 1.00235 divided by the charge of 2.
            Assert.Equal(750.0 + 1.00235 / 2, poisson[1].MZ, 9);
            Assert.Equal(750.0, averagine[0].MZ, 9);
            Assert.Equal(100, averagine[0].Intensity, 6);
            Assert.Equal(averagine.Count, poisson.Count);
            // Averagine's M+1 lies within 10 units below Poisson's 89, and its spacing is 0.5 at
            // charge 2.
            Assert.InRange(averagine[1].Intensity, poisson[1].Intensity - 10, poisson[1].Intensity);
            Assert.Equal(0.5, averagine[1].MZ - averagine[0].MZ, 2);
        }

        [Fact]
        public void EMassConvolutesTheIsotopesOfTheFormula()
        {
            IList<MSPeak> carbon = null, iron = null, mercury = null;
            InCommaCulture(() =>
            {
                carbon = EMass.Calculate("C100", 0, 6, 1e-8);
                iron = EMass.Calculate("Fe", 0, 400, 0);
                mercury = EMass.Calculate("HgAgAu", 0, 400, 0);
            });

            // 13C/12C = 0.0107/0.9893, so M+1 is 1.0816 times M.
            Assert.Equal(1200.0, carbon[0].MZ, 6);
            // The largest peak, M+1, is scaled to 100, so the monoisotopic peak is 100 / 1.08157.
            Assert.Equal(100 / 1.08157, carbon[0].Intensity, 2);
            Assert.Equal(100, carbon[1].Intensity, 6);
            // 1200 plus the 13C to 12C difference of 1.00335.
            Assert.Equal(1201.00335, carbon[1].MZ, 4);
            // Mass 55 has no iron isotope: its placeholder is no peak even with no cut-off.
            Assert.Equal(new[] { 54, 56, 57, 58 }, iron.Select(p => (int)Math.Round(p.MZ)));
            // Every element MolecularFormula knows has its isotopes: 202Hg + 107Ag + 197Au leads.
            Assert.Equal(100, mercury.Single(p => Math.Abs(p.MZ - 505.842) < 0.01).Intensity, 6);
        }

        [Fact]
        public void MSDeconvFindsTheChargeAndMonoisotopeOfEachEnvelope()
        {
            var predictor = new PoissonIsotopicDistributionPredictor();
            // Two synthetic envelopes, charge 2 at 600.3 scaled by 10 and charge 1 at 900.5 scaled
            // by 5, are merged into one list sorted by m/z and searched within 10 ppm.
            var peaks = new[] { (Mz: 600.3, Z: 2, Scale: 10.0), (Mz: 900.5, Z: 1, Scale: 5.0) }
                .SelectMany(s => predictor.GetIsotopicDistribution(s.Mz, s.Z, 0.01, 3).Select(p => new MSPeak(p.MZ, p.Intensity * s.Scale, 0, 0, 0)))
                .OrderBy(p => p.MZ)
                .ToList();

            var results = new MSDeconv().Deconvolute(peaks, 1, 3, new MassTolerance { Value = 10, Option = MassToleranceOption.PPM }).ToList();

            Assert.Contains(results, r => r.Charge == 2 && Math.Abs(r.MonoIsotopicMZ - 600.3) < 0.01);
            Assert.Contains(results, r => r.Charge == 1 && Math.Abs(r.MonoIsotopicMZ - 900.5) < 0.01);
        }

        /// <summary>
        /// An envelope at the highest charge searched keeps that charge, and a weak peak beside the
        /// monoisotope does not take its place.
        /// </summary>
        [Fact]
        public void MSDeconvKeepsTheTopChargeAndTheStrongestPeakOfEachIsotope()
        {
            var predictor = new PoissonIsotopicDistributionPredictor();
            var triple = predictor.GetIsotopicDistribution(600.3, 3, 0.01, 3).Select(p => new MSPeak(p.MZ, p.Intensity * 10, 0, 0, 0)).ToList();
            // The extra peak at 600.302 is 0.002 from the monoisotope, about 3.3 ppm and so inside
            // the 10 ppm tolerance, with a low intensity of 5.
            var noisy = predictor.GetIsotopicDistribution(600.3, 2, 0.01, 3).Select(p => new MSPeak(p.MZ, p.Intensity * 10, 0, 0, 0))
                .Concat(new[] { new MSPeak(600.302, 5, 0, 0, 0) }).OrderBy(p => p.MZ).ToList();
            var tolerance = new MassTolerance { Value = 10, Option = MassToleranceOption.PPM };

            var top = Assert.Single(new MSDeconv().Deconvolute(triple, 1, 3, tolerance));
            Assert.Equal(3, top.Charge);
            Assert.Equal(600.3, top.MonoIsotopicMZ, 2);
            Assert.Contains(new MSDeconv().Deconvolute(noisy, 1, 3, tolerance), r => r.Charge == 2 && Math.Abs(r.MonoIsotopicMZ - 600.3) < 0.01);
        }

        private static MassSpectrum Scan(double rt, params (double Mz, double Intensity)[] points)
        {
            // Each scan occupies a single time, with start and end both rt, which the time-window
            // checks in ScanFile use.
            return new MassSpectrum(points.Select(p => p.Mz), points.Select(p => p.Intensity)) { StartRT = rt, EndRT = rt, Level = "1" };
        }

        /// <summary>
        /// A data file held in memory: aggregated spectra and XICs from its scans.
        /// </summary>
        private class ScanFile : IDataProvider, ISpectrumExtractor, IXicGenerator
        {
            /// <summary>
            /// The scans as given; only their StartRT is tested against time ranges.
            /// </summary>
            private readonly IList<IMassSpectrum> _scans;

            public ScanFile(params IMassSpectrum[] scans)
            {
                _scans = scans;
            }

            /// <summary>
            /// Set by both extraction methods so tests can inspect the settings a step requested.
            /// </summary>
            public DataExtractionSettings LastSettings { get; private set; }

            public string TypeId => "memory";
            public string Name => "memory";
            public bool IsOpen => true;
            public ISpectrumExtractor SpectrumExtractor => this;
            public ITicGenerator TicGenerator => null;
            public IXicGenerator XicGenerator => this;
            public void Open(string path) { }
            public void Close() { }

            public IMassSpectrum GetAggregatedSpectrum(DataExtractionSettings settings)
            {
                LastSettings = settings;
                // The filtered scans are combined by SpectrumHelper with the requested aggregation
                // type.
                return SpectrumHelper.CreateAggregatedSpectrum(InWindow(settings).ToList(), settings.AggregationType);
            }

            public IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings)
            {
                LastSettings = settings;
                // One chromatogram point per scan in the window, at its start time, summing the
                // intensities left after m/z filtering.
                var points = InWindow(settings).Select(s => new XYPoint(s.StartRT, s.YValues.Sum()));
                return new IonChromatogram(settings.MZRanges[0].Minimum, settings.MZRanges[0].Maximum, points);
            }

            private IEnumerable<IMassSpectrum> InWindow(DataExtractionSettings settings)
            {
                // A scan is kept if its start time lies in any RT range, and its points if their
                // m/z lies in any m/z range; a scan left with no points still yields an empty
                // spectrum.
                foreach (var scan in _scans.Where(s => settings.RTRanges.Any(r => r.ContainsValue(s.StartRT))))
                {
                    var keep = Enumerable.Range(0, scan.Count).Where(i => settings.MZRanges.Any(r => r.ContainsValue(scan.XValues[i]))).ToList();
                    yield return new MassSpectrum(keep.Select(i => scan.XValues[i]), keep.Select(i => scan.YValues[i]), scan);
                }
            }

            public int NumberOfSpectra => _scans.Count;
            public AcquisitionType AcquisitionType => AcquisitionType.DDA;
            public IEnumerable<IMassSpectrum> SpectrumList => _scans;
            public IEnumerable<IMassSpectrum> SpectrumInfoList => _scans;
            /// <summary>
            /// These members throw NotSupportedException, so a step calling any of them fails the
            /// test at once.
            /// </summary>
            public IList<int> GetScans(DataExtractionSettings settings = null) => throw new NotSupportedException();
            public IList<double> GetRetentionTimes(DataExtractionSettings settings = null) => throw new NotSupportedException();
            public IEnumerable<IMassSpectrum> GetMatchingSpectrumInfo(DataExtractionSettings settings = null) => throw new NotSupportedException();
            public IMassSpectrum GetSpectrumInfo(int scanIdx) => throw new NotSupportedException();
            public IMassSpectrum GetSpectrumInfoByRT(double rt, double ionMobility = 0) => throw new NotSupportedException();
            public IMassSpectrum GetSpectrum(int scan, DataExtractionSettings settings = null) => throw new NotSupportedException();
            public IMassSpectrum GetSpectrumByRT(double rt, DataExtractionSettings settings = null) => throw new NotSupportedException();
        }
    }
}
