/*
 * Builds an extracted ion chromatogram by summing, for each selected scan, the intensities left
 * after the extractor's m/z filtering and adding that sum to the point at the scan's retention
 * time. Scans sharing an RT, such as different ion-mobility frames, add into one point.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.DataProvider;

namespace Proteowizard.SelvaTor.DataProvider
{
    [Export(typeof(IXicGenerator))]
    internal class PwizXicGenerator : IXicGenerator
    {
        private readonly IPwizSpectrumExtractor _spectrumExtractor;
        public PwizXicGenerator(IPwizSpectrumExtractor spectrumExtractor)
        {
            _spectrumExtractor = spectrumExtractor;
        }

        public IIonChromatogram GetExtractedIonChromatogram(DataExtractionSettings settings)
        {
            var rtIntensities = new Dictionary<double, XYPoint>();

            var scanList = _spectrumExtractor.GetScans(settings);
            var rtList = _spectrumExtractor.GetRetentionTimes(settings);

            // Initialize array to zero at each scan.
            foreach (var rt in rtList)
            {
                // Every selected RT starts at 0 so the indexer below finds a point for each scan;
                // GetScans and GetRetentionTimes take the same settings and so select the same
                // scans.
                rtIntensities.Add(rt, new XYPoint(rt, 0));
            }

            foreach (var scan in scanList)
            {
                double sumIntensity = 0;

                var spec = _spectrumExtractor.GetSpectrum(scan, settings); // when extracting XIC we need the intensities

                for (var j = 0; j < spec.XValues.Count; j++)
                {
                    sumIntensity += spec.YValues[j];
                }

                rtIntensities[spec.StartRT].Y += sumIntensity;
            }

            // MZRanges must be non-empty: its overall minimum and maximum become the
            // chromatogram's m/z bounds.
            return new IonChromatogram(settings.MZRanges.Min(item => item.Minimum), settings.MZRanges.Max(item => item.Maximum),
                                       settings.MSLevel, settings.PrecursorMass, settings.IonMobility, rtIntensities.Values.ToList());
        }
    }
}
