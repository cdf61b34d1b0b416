/*
 * Builds everything a peptide detail view shows, all inside the constructor. It extracts the ion
 * chromatogram at the peptide's monoisotopic mass and picks its peaks, then extracts the parent
 * spectrum over the peptide's retention window and detects MS1 peaks. When the sample has MS2
 * data, it also matches fragment ions to peaks in the scan nearest the best match. Observed
 * isotope peaks are either taken from the identification or matched from the MS1 peaks. The Get
 * methods look up expanded spectra and ranges by the selected labeling's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Utility;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace Proteomics.Modules.Results.Views
{
    public class PeptideDetailViewModel : ViewModelBase
    {
        private LabelingViewModel _selectedLabeling;

        public PeptideDetailViewModel(PeptideIdentification peptide, HXPeptideIdentificationRoutine processingRoutine)
        {
            Peptide = peptide;
            // This tolerance comes from the parent accurate-mass selector and is used later to
            // match MS1 peaks against the theoretical isotopes.
            MassTolerance = new MassTolerance() { Value = processingRoutine.ParentAccurateMassSelector.MassTolerance, Option = processingRoutine.ParentAccurateMassSelector.MassToleranceOption };

            CachedXIC = processingRoutine.XicExtractor.GetExtractedIonChromatogram(peptide.Run.Sample, Peptide.Peptide.MonoIsotopicMass);
            // The smoother runs only when it is present and enabled, and the peak picker then
            // works on whichever trace results.
            if (processingRoutine.XicSmoother != null && processingRoutine.XicSmoother.Enabled)
                CachedXIC = processingRoutine.XicSmoother.Execute(CachedXIC);
            XICPeaks = processingRoutine.XicPeakPicker.Execute(CachedXIC);

            CachedParentSpectrum = processingRoutine.MsExtractor.Execute(peptide.Run.Sample, Peptide.StartRT, Peptide.EndRT, Peptide.Peptide.MonoIsotopicMass, 0, 0);
            if (processingRoutine.MsSmoother != null && processingRoutine.MsSmoother.Enabled)
                CachedParentSpectrum = processingRoutine.MsSmoother.Execute(CachedParentSpectrum);
            MS1Peaks = processingRoutine.MsPeakDetector.Execute(CachedParentSpectrum);

            if (HasMS2Data)
            {
                // The fragment scan is the sample retention time nearest the best match's RT, so
                // GetSpectrum is always asked for an existing scan time.
                double scanTime = SearchUtility.GetNearestNumber(Peptide.Run.Sample.GetRetentionTimes(), Peptide.BestPeptideSpectrumMatch.RT);
                CachedFragmentSpectrum = Peptide.Run.Sample.GetSpectrum(scanTime);
                MS2Peaks = processingRoutine.MsMsPeakDetector.Execute(CachedFragmentSpectrum);

                FragmentLabels = new List<Tuple<MSPeak, FragmentIon, bool>>();
                Fragments = new List<FragmentIon>();
                // Both loops below read psm, including its FragmentMZTolerance when Transitions is
                // empty, so MS2 data implies the identification has a best match.
                var psm = peptide.BestPeptideSpectrumMatch;
                if (psm.Transitions != null && psm.Transitions.Count > 0)
                {
                    // Transition fragments come first, then their overlapping fragments; every ID
                    // is recorded even when no peak matches, so IsTransition holds for it
                    // regardless.
                    foreach (FragmentIon frag in psm.Transitions.Select(t => t.Fragment).Concat(psm.Transitions.SelectMany(t => t.OverlappingFragments ?? new List<FragmentIon>())))
                    {
                        _transitionFIDs.Add(_FID(frag));
                        double tol = processingRoutine.FragmentAccurateMassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass);
                        // A tolerance stored on the match overrides the selector's one-sided
                        // tolerance.
                        if (psm.FragmentMZTolerance != null)
                            tol = psm.FragmentMZTolerance.GetDeltaMZ(frag.MonoIsotopicMass);
                        // The window is open on both ends: for mass 500.0 and tol 0.02, only peaks
                        // strictly between 499.98 and 500.02 count, and the most intense one is
                        // labelled.
                        var peaks = MS2Peaks.Where(item => item.MZ > frag.MonoIsotopicMass - tol && item.MZ < frag.MonoIsotopicMass + tol).OrderByDescending(item => item.Intensity)
                            .ToList();
                        MSPeak peak = peaks.FirstOrDefault();
                        if (peak != null)
                        {
                            Fragments.Add(frag);
                            FragmentLabels.Add(new Tuple<MSPeak, FragmentIon, bool>(peak, frag, true));
                        }

                        // Every peak in the window is removed, not just the labelled one, so later
                        // fragments cannot claim it; MS2Peaks ends up holding only unlabelled
                        // peaks.
                        foreach (MSPeak item in peaks)
                            MS2Peaks.Remove(item);
                    }
                }

                // Generated ions only get peaks left over from the transition pass, and each takes
                // just its best peak. One equal to a transition fragment uses the same window,
                // which is already empty, so it is not listed twice.
                foreach(FragmentIon frag in PeptideUtility.GenerateFragmentIons(Peptide.Peptide, Peptide.Run.Sample.MS2FragmentationMethods, false).ToList())
                {
                    double tol = processingRoutine.FragmentAccurateMassSelector.GetMZToleranceForMassOneSide(frag.MonoIsotopicMass);
                    if (psm.FragmentMZTolerance != null)
                        tol = psm.FragmentMZTolerance.GetDeltaMZ(frag.MonoIsotopicMass);
                    MSPeak peak = MS2Peaks.Where(item => item.MZ > frag.MonoIsotopicMass - tol && item.MZ < frag.MonoIsotopicMass + tol).OrderByDescending(item => item.Intensity)
                        .FirstOrDefault();
                    if (peak != null)
                    {
                        Fragments.Add(frag);
                        FragmentLabels.Add(new Tuple<MSPeak, FragmentIon, bool>(peak, frag, false));
                        MS2Peaks.Remove(peak);
                    }
                }
            }

            // Identifications keep no profile of their own: it is worked out once from the peptide.
            TheoreticalIsotopicProfile = Peptide.Peptide.TheoreticalIsotopicProfile ?? (Peptide.Peptide.TheoreticalIsotopicProfile = PeptideUtility.GetIsotopicProfile(Peptide.Peptide));

            ObservedPeaks = new List<MSPeak>();


            // A stored profile is copied as it is; otherwise each theoretical isotope from the
            // maximum onward is matched to the most intense MS1 peak within MassTolerance.
            // Isotopes with no match are skipped, so the list can be shorter than the profile.
            if (Peptide.IsotopicProfile != null)
            {
                ObservedPeaks = Peptide.IsotopicProfile.ToList();
            }
            else
            {

                foreach (MSPeak peak in TheoreticalIsotopicProfile.GetIsotopesPastMaximumUpToPercentIntensityCutoff(1))
                {
                    MSPeak item = MS1Peaks.Where(item1 => Math.Abs(item1.MZ - peak.MZ) < MassTolerance.GetDeltaMZ(peak.MZ)).OrderByDescending(item2 => item2.Intensity).FirstOrDefault();
                    if (item != null)
                        ObservedPeaks.Add(item);
                }
            }

            // The shared placeholder always comes first and is the initial selection; only
            // labelings with a positive LabelingTime are added.
            Labelings = new[] { _nullLabeling }.Union(peptide.Run.Experiment.Labelings.Where(item => item.LabelingTime > 0).Select(labeling => new LabelingViewModel(labeling))).ToList();
            _selectedLabeling = Labelings.First();

            // The complexity calculation runs only when at least one real labeling exists besides
            // the placeholder.
            ShowLabelings = Labelings.Count > 1;
            if (ShowLabelings)
            {
                processingRoutine.CalculateComplexityForFeature(peptide, false, true);
            }
        }

        public PeptideIdentification Peptide { get; private set; }
        public IXYData CachedXIC { get; }
        public IXYData CachedParentSpectrum { get; }
        public IMassSpectrum CachedFragmentSpectrum { get; }

        public IList<ChromatographicPeak> XICPeaks { get; }
        public IList<MSPeak> MS1Peaks { get; }
        public IList<MSPeak> MS2Peaks { get; }

        /// <summary>
        /// The flag is true for fragments taken from the match's transitions or their overlapping
        /// fragments, and false for ions matched from the generated series.
        /// </summary>
        public IList<Tuple<MSPeak, FragmentIon, bool>> FragmentLabels { get; } //bool for whether it is identified as transition or overlapping
        public IsotopicProfile TheoreticalIsotopicProfile { get; }
        public IList<MSPeak> ObservedPeaks { get; }
        public MassTolerance MassTolerance { get; }

        public bool HasMS2Data => Peptide.Run.Sample.HasMS2Data;

        public IList<LabelingViewModel> Labelings { get; set; }
        public IList<FragmentIon> Fragments { get; }

        public string Sequence => Peptide.Peptide.Sequence;

        public bool ShowLabelings { get; set; }
        public LabelingViewModel SelectedLabeling
        {
            get => _selectedLabeling;
            set
            {
                _selectedLabeling = value;
                NotifyPropertyChanged(() => SelectedLabeling);
            }
        }

        /// <summary>
        /// Returns null both when the placeholder is selected and when no spectrum is stored under
        /// the labeling's name.
        /// </summary>
        public IMassSpectrum GetAggregatedExpandedSpectrum()
        {
            if (SelectedLabeling != _nullLabeling && Peptide.ExpandedFullSpectra.TryGetValue(SelectedLabeling.Labeling.Name, out IMassSpectrum spectrum))
            {
                return spectrum;
            }

            return null;
        }

        public IMassSpectrum GetTargetExpandedSpectrum()
        {
            if (SelectedLabeling != _nullLabeling && Peptide.ExpandedTargetSpectra.TryGetValue(SelectedLabeling.Labeling.Name, out IMassSpectrum spectrum))
            {
                return spectrum;
            }

            return null;
        }

        /// <summary>
        /// Unlike the spectrum getters, this returns an empty list rather than null, so callers can
        /// iterate without a check.
        /// </summary>
        public IList<Range> GetTargetExpandedRanges()
        {
            if (SelectedLabeling != _nullLabeling && Peptide.ExpandedTargetPeakRanges.TryGetValue(SelectedLabeling.Labeling.Name, out List<Range> ranges))
            {
                return ranges;
            }

            return new List<Range>();
        }

        /// <summary>
        /// A single static instance, so the getters can detect "no labeling" by reference.
        /// </summary>
        private static readonly LabelingViewModel _nullLabeling = new LabelingViewModel(null);

        /// <summary>
        /// The key is built from type, number and charge only, so distinct objects with the same
        /// values match; type b, number 3, charge 1 gives "b_3_1".
        /// </summary>
        private string _FID(FragmentIon f)
        {
            return $"{f.Type}_{f.Number}_{f.Charge}";
        }

        private HashSet<string> _transitionFIDs { get; } = new HashSet<string>();
        public bool IsTransition(FragmentIon f)
        {
            return _transitionFIDs.Contains(_FID(f));
        }
    }
}
