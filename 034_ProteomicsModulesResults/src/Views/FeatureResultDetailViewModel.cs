/*
 * Gathers everything the feature inspector plots for one FeatureResult, using the extractors,
 * smoothers and peak pickers of an HXPeptideIdentificationRoutine. The constructor builds the
 * labeling list, copies the mass tolerance and retention window, and then loads the spectrum,
 * chromatogram and peak lists. GetSpectrum must run before GetPeaks, because GetPeaks matches
 * against MSPeaks using MassTolerance. The expanded-spectrum getters look up per-labeling data on
 * the result by the selected labeling's name and return nothing for the placeholder entry.
 */
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using Proteomics.Core.Domain;
using Proteomics.Processing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ComponentModel.Composition;

namespace Proteomics.Modules.Results.Views
{
    public class FeatureResultDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// A placeholder that means "no labeling". It is always the first entry of Labelings and is
        /// recognised by reference comparison.
        /// </summary>
        private static readonly LabelingViewModel _nullLabeling = new LabelingViewModel(null);
        private readonly HXPeptideIdentificationRoutine _processingRoutine;
        private readonly Run _run;
        private LabelingViewModel _selectedLabeling;

        public FeatureResultDetailViewModel(FeatureResult result, HXPeptideIdentificationRoutine processingRoutine)
        {
            _processingRoutine = processingRoutine;
            _run = result.Run;
            // Only labelings with a positive LabelingTime are offered. For example, an experiment
            // with times 0 and 30 yields the placeholder plus one entry.
            Labelings = new[]{_nullLabeling}
                .Union(_run.Experiment.Labelings.Where(item => item.LabelingTime > 0).Select(labeling => new LabelingViewModel(labeling))).ToList();

            // Starts on the placeholder, so no expanded overlays are drawn initially.
            _selectedLabeling = Labelings.First();

            FeatureResult = result;
            // Taken from the parent accurate-mass selector, so peak matching in GetPeaks uses the
            // same tolerance as processing.
            MassTolerance = new MassTolerance {Value = _processingRoutine.ParentAccurateMassSelector.MassTolerance, Option = _processingRoutine.ParentAccurateMassSelector.MassToleranceOption};
            StartRt = FeatureResult.StartRT;
            EndRt = FeatureResult.EndRT;
            GetSpectrum();
            GetXic();
            GetPeaks();

            // True only when at least one real labeling exists beyond the placeholder.
            ShowLabelings = Labelings.Count > 1;
            if (ShowLabelings)
            {
                processingRoutine.CalculateComplexityForFeature(result, false, true);
            }
        }

        private void GetSpectrum()
        {
            var startRT = FeatureResult.StartRT;
            var endRT = FeatureResult.EndRT;
            // Both bounds being zero is treated as having no window; RT ± half the extraction
            // width is used instead. For example, RT 12.0 with width 1.0 gives 11.5–12.5, while
            // StartRt and EndRt stay 0.
            if (startRT == 0 && endRT == 0)
            {
                startRT = FeatureResult.RT - (_processingRoutine.RetentionTimeSettings.RTExtractionWidth / 2);
                endRT = FeatureResult.RT + (_processingRoutine.RetentionTimeSettings.RTExtractionWidth / 2);
            }
            IMassSpectrum spectrum = _processingRoutine.MsExtractor.Execute(_run.Sample, startRT, endRT, FeatureResult.IsotopicProfile.MonoIsotopicMZ);
            if (_processingRoutine.MsSmoother != null && _processingRoutine.MsSmoother.Enabled)
            {
                var smoothedData = _processingRoutine.MsSmoother.Execute(spectrum);
                // The smoothed values are wrapped together with the original spectrum, so MSPeaks
                // below is detected on the smoothed data.
                spectrum = new MassSpectrum(smoothedData.XValues, smoothedData.YValues, spectrum);
            }
            Spectrum = spectrum;
            MSPeaks = _processingRoutine.MsPeakDetector.Execute(Spectrum);
        }

        private void GetXic()
        {
            // Extracted at the result's MonoIsotopicMass, whereas the spectrum is extracted at the
            // profile's monoisotopic m/z.
            IIonChromatogram xic = _processingRoutine.XicExtractor.GetExtractedIonChromatogram(_run.Sample, FeatureResult.MonoIsotopicMass);
            if (_processingRoutine.XicSmoother != null && _processingRoutine.XicSmoother.Enabled)
            {
                var smoothedData = _processingRoutine.XicSmoother.Execute(xic);
                // Keeps the original m/z bounds and replaces only the trace with the smoothed
                // points.
                xic = new IonChromatogram(xic.StartMZ, xic.EndMZ, smoothedData.XValues, smoothedData.YValues);
            }
            Xic = xic;
            XicPeaks = _processingRoutine.XicPeakPicker.Execute(Xic);
        }

        private void GetPeaks()
        {
            ObservedPeaks = new List<MSPeak>();
            // For each profile peak, the most intense detected peak within tolerance is taken; for
            // instance, 500.25 with a 0.01 delta accepts 500.24–500.26. Unmatched profile peaks
            // add nothing, and one detected peak can be added twice.
            foreach (MSPeak peak in FeatureResult.IsotopicProfile.Peaks.ToList())
            {
                var candidate = MSPeaks.Where(item => Math.Abs(item.MZ - peak.MZ) <= MassTolerance.GetDeltaMZ(peak.MZ))
                    .OrderByDescending(item => item.Intensity)
                    .FirstOrDefault();
                if (candidate != null)
                {
                    ObservedPeaks.Add(candidate);
                }
            }

            TheoreticalPeaks = FeatureResult.TheoreticalIsotopicProfile.Peaks.ToList();
        }

        [Browsable(false)]
        public IList<MSPeak> ObservedPeaks { get; private set; }

        [Browsable(false)]
        public IList<MSPeak> TheoreticalPeaks { get; private set; }

        [Browsable(false)]
        public IList<MSPeak> MSPeaks { get; private set; }

        [Browsable(false)]
        public IMassSpectrum Spectrum { get; private set; }

        [Browsable(false)]
        public IIonChromatogram Xic { get; private set; }

        [Browsable(false)]
        public IList<ChromatographicPeak> XicPeaks { get; private set; }

        [Browsable(false)]
        public FeatureResult FeatureResult { get; set; }

        [Browsable(false)]
        public MassTolerance MassTolerance { get; set; }

        [Browsable(false)]
        public double StartRt { get; set; }

        [Browsable(false)]
        public double EndRt { get; set; }

        [Browsable(false)]
        public IList<LabelingViewModel> Labelings { get; set; }

        [Browsable(false)]
        public bool ShowLabelings { get; set; }

        public LabelingViewModel SelectedLabeling
        {
            get => _selectedLabeling;
            set
            {
                _selectedLabeling = value;
                // Raises a change notification on every assignment, even when the value is
                // unchanged.
                NotifyPropertyChanged(() => SelectedLabeling);
            }
        }

        public IMassSpectrum GetAggregatedExpandedSpectrum()
        {
            // The placeholder check comes first, so the placeholder's Labeling is never read.
            return SelectedLabeling != _nullLabeling && FeatureResult.ExpandedFullSpectra.TryGetValue(SelectedLabeling.Labeling.Name, out var spectrum) ? spectrum : null;
        }

        public IMassSpectrum GetTargetExpandedSpectrum()
        {
            return SelectedLabeling != _nullLabeling && FeatureResult.ExpandedTargetSpectra.TryGetValue(SelectedLabeling.Labeling.Name, out var spectrum) ? spectrum : null;
        }

        public IList<Range> GetTargetExpandedRanges()
        {
            // Returns an empty list instead of null, so callers can loop over it without a null
            // check.
            return SelectedLabeling != _nullLabeling && FeatureResult.ExpandedTargetPeakRanges.TryGetValue(SelectedLabeling.Labeling.Name, out var ranges) ? ranges : new List<Range>();
        }
    }
}
