/*
 * Prepares the data that the detail view draws for one peptide spectrum match, all within the
 * constructor. When the sample has MS2 data, it takes the spectrum at the retention time nearest
 * the match's, detects peaks and pairs them with fragment ions. The first pass matches the
 * transitions of the identification's best match, and the second matches every ion generated for
 * the peptide. Each matched peak moves from MS2Peaks into FragmentLabels. The peptide's
 * theoretical isotopic profile is then converted to the match's charge, and transition fragments
 * are recorded by type, number and charge so the view can colour their labels.
 */
namespace Proteomics.Modules.Results.Views
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Practices.Prism.PubSubEvents;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Utility;
    using SelvaTor.Processing.Steps;
    using Proteomics.Core.Domain;
    using ObriRia.Core.Domain;
    using ObriRia.Core.Utility;

    /// <summary>
    /// A type of results view model for peptide spectrum match results which allows for inspection of the evidence for a peptide.
    /// </summary>
    public class PeptideSpectrumMatchDetailViewModel : ViewModelBase
    {
        public PeptideSpectrumMatchDetailViewModel(PeptideSpectrumMatch psm, IEventAggregator eventAggregator)
        {
            this.PeptideSpectrumMatch = new PeptideSpectrumMatchWrapper(psm);
            this._transitionFIDs = new HashSet<string>();

            var peptideID = psm.Transitions.FirstOrDefault()?.PeptideIdentification;

            if (this.HasMS2Data)
            {
                // Spectra are fetched by a retention time the sample holds, so the match's RT is
                // snapped to the nearest one in the sample's list.
                double primaryRT = SearchUtility.GetNearestNumber(psm.Run.Sample.GetRetentionTimes(), psm.RT);
                this.CachedFragmentSpectrum = psm.Run.Sample.GetSpectrum(primaryRT);

                var ms2PeakDetection = new BasicSpectralPeakDetection(eventAggregator);
                ms2PeakDetection.PeakToBackgroundRatio = 1;

                this.MS2Peaks = ms2PeakDetection.Execute(this.CachedFragmentSpectrum);
                this.FragmentLabels = new List<Tuple<MSPeak, FragmentIon, bool>>();

                // Transitions come from the best match of the identification linked to this
                // match's first transition. Without an identification or its transitions, only the
                // generated ions below are labeled.
                if (peptideID != null && peptideID.Transitions != null && peptideID.Transitions.Count > 0)
                {
                    foreach (var transition in peptideID.BestPeptideSpectrumMatch.Transitions)
                    {
                        var fragment = transition.Fragment;
                        this._transitionFIDs.Add(this._FID(fragment));
                        double tolerance = 0.01;
                        if (psm.FragmentMZTolerance != null)
                        {
                            tolerance = psm.FragmentMZTolerance.GetDeltaMZ(fragment.MonoIsotopicMass);
                        }

                        // The window is open at both ends: with mass 500.25 and tolerance 0.01,
                        // peaks strictly between 500.24 and 500.26 qualify, ordered most intense
                        // first.
                        var frags = this.MS2Peaks.Where(item => item.MZ > fragment.MonoIsotopicMass - tolerance && item.MZ < fragment.MonoIsotopicMass + tolerance).OrderByDescending(item => item.Intensity).ToList();

                        var best = frags.FirstOrDefault();

                        if (best != null)
                        {
                            this.FragmentLabels.Add(new Tuple<MSPeak, FragmentIon, bool>(best, fragment, true));
                        }

                        // Every peak in the window is removed, not just the labeled one, so the
                        // pass over generated ions cannot attach another ion to these peaks.
                        foreach (var item in frags)
                        {
                            this.MS2Peaks.Remove(item);
                        }
                    }
                }

                var fragments = psm.Peptide.GenerateFragmentIons(psm.Run.Sample.MS2FragmentationMethods).ToList();

                foreach (var fragment in fragments)
                {
                    double tolerance = 0.01;
                    if (psm.FragmentMZTolerance != null)
                    {
                        tolerance = psm.FragmentMZTolerance.GetDeltaMZ(fragment.MonoIsotopicMass);
                    }
                    var frags = this.MS2Peaks.Where(item => item.MZ > fragment.MonoIsotopicMass - tolerance && item.MZ < fragment.MonoIsotopicMass + tolerance).OrderByDescending(item => item.Intensity).ToList();

                    var best = frags.FirstOrDefault();

                    if (best != null)
                    {
                        Tuple<MSPeak, FragmentIon, bool> tup1 = new Tuple<MSPeak, FragmentIon, bool>(best, fragment, false);
                        this.FragmentLabels.Add(tup1);
                        // In this pass only the chosen peak is removed, so its neighbours in the
                        // window stay available to later ions. The tuple flag here is false, while
                        // it is true for transitions.
                        this.MS2Peaks.Remove(best);
                    }
                }
            }

            var theoreticalIsotopicProfile = PeptideUtility.GetIsotopicProfile(psm.Peptide);
            // The profile starts at the peptide mass recharged to the match's charge. Each index
            // is then overwritten with the theoretical peak's m/z, converted from the peptide's
            // charge to the match's charge, keeping its intensity.
            var observedIsotopicProfile = new IsotopicProfile(PeptideUtility.GetChargedMassFromDifferentCharge(psm.Peptide.MonoIsotopicMass, psm.Peptide.Charge, psm.Charge), psm.Charge);

            for (int j = 0; j < theoreticalIsotopicProfile.Count; j++)
            {
                var element = theoreticalIsotopicProfile[j];
                observedIsotopicProfile[j] = new MSPeak(PeptideUtility.GetChargedMassFromDifferentCharge(element.MZ, psm.Peptide.Charge, psm.Charge), element.Intensity, 0, 0, 0);
            }

            this.TheoreticalIsotopicProfile = observedIsotopicProfile;
            this.ObservedIsotopicProfile = new IsotopicProfile(500, 2);
        }

        public PeptideSpectrumMatchWrapper PeptideSpectrumMatch { get; }

        public IIonChromatogram CachedXIC { get; }

        public IMassSpectrum CachedParentSpectrum { get; }

        public IMassSpectrum CachedFragmentSpectrum { get; }

        public IList<ChromatographicPeak> XICPeaks { get; }

        public IList<MSPeak> MS1Peaks { get; }

        public IList<MSPeak> MS2Peaks { get; }

        public IList<Tuple<MSPeak, FragmentIon, bool>> FragmentLabels { get; }

        public IsotopicProfile TheoreticalIsotopicProfile { get; }

        public IsotopicProfile ObservedIsotopicProfile { get; }

        public bool HasMS1Data
        {
            get { return false; }
        }

        public bool HasMS2Data
        {
            get { return this.PeptideSpectrumMatch.PSM.Run.Sample.HasMS2Data; }
        }

        /// <summary>
        /// Key that compares fragments by value: the type, number and charge joined by underscores.
        /// </summary>
        private string _FID(FragmentIon f)
        {
            return string.Format("{0}_{1}_{2}", f.Type, f.Number, f.Charge);
        }

        HashSet<string> _transitionFIDs { get; }

        /// <summary>
        /// True when a transition had the same type, number and charge, even if it is a different
        /// object, as the ions generated in the second pass are.
        /// </summary>
        public bool IsTransition(FragmentIon f)
        {
            return this._transitionFIDs.Contains(this._FID(f));
        }
    }
}
