/*
 * Builds an observed isotopic profile for a deuterated peptide or fragment by matching predicted
 * deuterated m/z values against an m/z-ordered peak list, then pruning it in stages and optionally
 * refining it with an outlier-rejecting fit. Execute first picks the most intense peak inside a
 * tolerance window around each predicted mass. It then truncates low-intensity tails, cuts peaks
 * that rise again after a drop, removes isolated peaks, and hands the survivors to MSAC or RANSAC
 * peak selection. Thresholds come from the change-notifying properties, which
 * BuildSerializableParameterList persists, and a private obsolete routine trims profile ends
 * greedily using EvaluatePotentialProfile's fit scores.
 */
using System;
using SelvaTor.Core.Domain;
using SelvaTor.Processing.Steps;
using SelvaTor.Core.Processing;
using System.ComponentModel;
using HXApp.Core.Utility;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using HXApp.Core.Domain;

namespace HXApp.Processing.Steps
{
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public class DeuteratedProfileFinder : ProcessingStepBase
    {
        /// <summary>
        /// Percent of the highest peak's intensity below which a profile peak is dropped; 5.0 means
        /// peaks under 1/20 of the maximum.
        /// </summary>
        private double _percentIntensityThreshold = 5.0;
        private bool _ex1ByDefault = false;
        private bool _applyRANSAC = true;
        private bool _applyMSAC = true;
        /// <summary>
        /// Passed as the final argument to both MSAC and RANSAC selection in Execute.
        /// </summary>
        private double _errorThreshold = 15.0;
        private double _poorFitPval = 0.95;
        private double _veryPoorFitPval = 0.75;

        public DeuteratedProfileFinder()
        {
            Name = "Deuterated Profile Finder";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return
                @"
*Settings for picking peaks for deuterated peptides.*

---

### **[Advanced] % Intensity Threshold:** ###
The % intensity relative to the maximum peak at which to stop adding peaks to the isotopic profile.

### **[Advanced] BETA: Incremental Peak Removal Fit:** ###
The RT range where a peak is searched for relative to the mapping RT from the peptide list.

### **[Advanced] BETA: EX1 by default:** ###
If this parameter is enabled, all peptides will be treated as EX1 and a bimodal model will be used for fitting.

### **[Advanced] Poor fit p-val threshold (non-severe):** ###
The p-value threshold below which a fit is considered poor, but not severe enough to be critically flagged or removed.

### **[Advanced] Very poor fit p-val threshold (severe):** ###
The p-value threshold below which a fit is considered very poor, and is severe enough to be removed.
";
            }
        }

        [Category("Search"), DisplayName("% Minimum Peak Intensity"), Browsable(true), AdvancedProcessingParameter]
        public double PercentIntensityThreshold
        {
            get
            {
                return _percentIntensityThreshold;
            }
            set
            {
                _percentIntensityThreshold = value;

                NotifyPropertyChanged(() => PercentIntensityThreshold);
            }
        }

        [Category("Outlier Removal"), DisplayName("Use RANSAC"), Browsable(true), AdvancedProcessingParameter]
        public bool ApplyRANSAC
        {
            get
            {
                return _applyRANSAC;
            }

            set
            {
                _applyRANSAC = value;
                NotifyPropertyChanged(() => ApplyRANSAC);
            }
        }

        [Category("Outlier Removal"), DisplayName("Use MSAC"), Browsable(true), AdvancedProcessingParameter]
        public bool ApplyMSAC
        {
            get
            {
                return _applyMSAC;
            }

            set
            {
                _applyMSAC = value;
                NotifyPropertyChanged(() => ApplyMSAC);
            }
        }

        [Category("Outlier Removal"), DisplayName("% Intensity Error Threshold"), Browsable(true), AdvancedProcessingParameter]
        public double ErrorThreshold
        {
            get
            {
                return _errorThreshold;
            }

            set
            {
                _errorThreshold = value;
                NotifyPropertyChanged(() => ErrorThreshold);
            }
        }

        [Category("Fitting"), DisplayName("BETA: EX1 by default"), Browsable(true), AdvancedProcessingParameter]
        public bool EX1ByDefault
        {
            get
            {
                return _ex1ByDefault;
            }

            set
            {
                this._ex1ByDefault = value;
                NotifyPropertyChanged(() => EX1ByDefault);
            }
        }

        [Category("Flagging"), DisplayName("Poor fit p-val threshold (non-severe)"), Browsable(true), AdvancedProcessingParameter]
        public double PoorFitPval
        {
            get
            {
                return _poorFitPval;
            }

            set
            {
                _poorFitPval = value;
                NotifyPropertyChanged(() => PoorFitPval);
            }
        }

        [Category("Flagging"), DisplayName("Very poor fit p-val threshold (severe)"), Browsable(true), AdvancedProcessingParameter]
        public double VeryPoorFitPval
        {
            get
            {
                return _veryPoorFitPval;
            }

            set
            {
                _veryPoorFitPval = value;
                NotifyPropertyChanged(() => VeryPoorFitPval);
            }
        }

        /// <summary>
        /// Persists every setting, including the two p-value thresholds, under keys equal to the
        /// property names, after the base parameters.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep ppc = base.BuildSerializableParameterList();
            ppc.AddParameter("PercentIntensityThreshold", this.PercentIntensityThreshold);
            ppc.AddParameter("EX1ByDefault", this.EX1ByDefault);
            ppc.AddParameter("ApplyRANSAC", this.ApplyRANSAC);
            ppc.AddParameter("ApplyMSAC", this.ApplyMSAC);
            ppc.AddParameter("ErrorThreshold", this.ErrorThreshold);
            ppc.AddParameter("PoorFitPval", this.PoorFitPval);
            ppc.AddParameter("VeryPoorFitPval", this.VeryPoorFitPval);

            return ppc;
        }

        /// <summary>
        /// The matching relies on peaks being in ascending MZ order and on the predicted masses
        /// ascending too, because a single cursor j moves forward across all predicted masses and
        /// never rewinds. As a result, each observed peak can be assigned to at most one predicted
        /// mass.
        /// </summary>
        public IsotopicProfile Execute(RunResult runResult, IList<MSPeak> peaks, AccurateMassSelector massSelector, double flexibleMZToleranceMultiplier = 1.0)
        {
            Molecule molecule = runResult.IsPeptideRunResult ? runResult.Peptide : (Molecule)runResult.FragmentIon;

            int j = 0;
            IsotopicProfile isoProfile = new IsotopicProfile(molecule.MonoIsotopicMass, molecule.Charge);
            // The count of predicted masses fixes the number of profile slots that every later
            // loop walks.
            IList<double> pred = DeuteriumCalculationUtility.GetPredictedDeuteratedMasses(molecule, runResult.IsTerminalAmideExchangable, runResult.Run.Labeling.LabelingPercent, PercentIntensityThreshold);

            for (int i = 0; i < pred.Count; i++)
            {
                var mz = pred[i];
                // The window half-width is capped at half of 1/charge: for charge 2 the cap is
                // 0.25 m/z, so a multiplier-scaled tolerance of 0.4 is cut to 0.25 and
                // neighbouring predicted masses do not get overlapping windows.
                var tol = Math.Min(0.5/molecule.Charge, flexibleMZToleranceMultiplier * massSelector.GetMZToleranceForMassOneSide(mz));

                // Skips peaks below the window; because j persists, peaks already passed for an
                // earlier predicted mass are not revisited.
                for (; j < peaks.Count && peaks[j].MZ < mz - tol; j++) ;
                MSPeak highestPeak = null;
                // Scans the window and keeps the most intense peak; on equal intensity the first
                // one found wins because the comparison is strict.
                for (; j < peaks.Count && peaks[j].MZ < mz + tol; j++)
                {
                    if (highestPeak == null || highestPeak.Intensity < peaks[j].Intensity)
                    {
                        highestPeak = peaks[j];
                    }
                }
                // An empty window still fills the slot with a zero-intensity peak at the predicted
                // m/z, so every index from 0 to pred.Count-1 is set.
                isoProfile[i] = highestPeak ?? new MSPeak(mz, 0, 0, 0, 0);
            }

            // Once a below-threshold peak is found to the right of the highest peak, every later
            // slot is removed too. Example with threshold 5 and highest intensity 1000 (cutoff
            // 50): for 30, 1000, 400, 40, 200, the 30 is dropped without setting the flag, the 40
            // sets it, and the 200 is then dropped as well.
            bool isThereATrueDrop = false;
            // Captured once before the loop, so the cutoff stays fixed for the whole pass.
            var highPeak = isoProfile.HighestPeak;
            for (int i = 0; i < pred.Count; i++)
            {
                MSPeak currentPeak = isoProfile[i];
                // Remove peaks if they fall below a percent intensity val of its isotope distribution
                if (isThereATrueDrop || currentPeak.Intensity < highPeak.Intensity * PercentIntensityThreshold / 100.0)
                {
                    isoProfile.RemovePeak(i);
                    if (!isThereATrueDrop && currentPeak.MZ > highPeak.MZ)
                    {
                        isThereATrueDrop = true;
                    }
                }
            }

            // Second pass, right of the maximum: after any peak falls below 30% of the highest, a
            // peak at least as intense as the one before it marks itself and every later index for
            // removal. With highest 100 followed by 50, 20, 25, 10, the 20 sets the flag, the 25
            // is not lower than 20, so 25 and 10 are queued.
            const double ratioLowPeaks = 0.3;
            List<int> indicesToBeRemoved = new List<int>();
            bool foundDropToLowPeaks = false;
            // Tracks the previous peak in the scan, starting from the highest one, and is
            // reassigned on every non-removing step.
            MSPeak lowestPeak = isoProfile.HighestPeak;
            for (int i = isoProfile.HighestPeakIndex+1; i < isoProfile.Count; i++)
            {
                MSPeak peak = isoProfile[i];

                if (peak.Intensity < isoProfile.HighestPeak.Intensity * ratioLowPeaks)
                {
                    foundDropToLowPeaks = true;
                }

                if (foundDropToLowPeaks && peak.Intensity >= lowestPeak.Intensity)
                {
                    for (int j0 = i; j0 < isoProfile.Count; j0++)
                    {
                        indicesToBeRemoved.Add(j0);
                    }
                    break;
                }
                else
                {
                    lowestPeak = peak;
                }
            }

            // This step flags a lone peak whose neighbors are both zero; a neighbor outside the
            // predicted range counts as zero.
            for (int i = 0; i < pred.Count; i++)
            {
                if (isoProfile[i].Intensity > 0 && (i == 0 || isoProfile[i-1].Intensity == 0) && (i + 1 >= pred.Count || isoProfile[i+1].Intensity == 0))
                {
                    indicesToBeRemoved.Add(i);
                }
            }

            // Removals run only when more peaks remain than queued indices, so this pruning cannot
            // empty the profile; the comparison counts duplicates, which Distinct removes only for
            // the removal loop itself.
            if (isoProfile.Peaks.Count() > indicesToBeRemoved.Count())
            {
                foreach (int index in indicesToBeRemoved.Distinct())
                {
                    isoProfile.RemovePeak(index);
                }
            }

            // MSAC takes priority, so when both flags are on only MSAC runs. The selected peaks
            // replace the profile with a new one; if selection throws, the exception is caught and
            // the profile from the earlier passes is returned.
            try
            {
                if (ApplyMSAC)
                {
                    isoProfile = new IsotopicProfile(molecule.MonoIsotopicMass, molecule.Charge, 
                        DeuteriumCalculationUtility.AutoSelectPeaksMSAC(molecule, isoProfile.Peaks.ToList(), runResult.IncludeNTerminalAmide, true, 1000, 3, 0.95, _errorThreshold));
                }
                else if (ApplyRANSAC)
                {
                    isoProfile = new IsotopicProfile(molecule.MonoIsotopicMass, molecule.Charge,
                        DeuteriumCalculationUtility.AutoSelectPeaksRANSAC(molecule, isoProfile.Peaks.ToList(), runResult.IncludeNTerminalAmide, true, 1000, 3, 0.95, _errorThreshold));
                }
            }
            catch (Exception)
            {

            }

            return isoProfile;
        }

        /// <summary>
        /// Greedily trims one peak at a time from the front or back of the observed profile,
        /// re-scoring each candidate with EvaluatePotentialProfile, and keeps the remaining middle
        /// range at its original indices.
        /// </summary>
        [Obsolete]
        private IsotopicProfile OptimizeIsotopicProfileByFitting(RunResult runResult, IList<MSPeak> observedProfile)
        {
            Molecule molecule = runResult.IsPeptideRunResult ? runResult.Peptide : (Molecule)runResult.FragmentIon;

            int frontIndex = 0;
            int backIndex = 0;

            var zero = EvaluatePotentialProfile(runResult, observedProfile, frontIndex, backIndex);
            double pval0 = zero.Item1;
            double fit0 = zero.Item2;

            var plus1front = EvaluatePotentialProfile(runResult, observedProfile, frontIndex + 1, backIndex);
            double pvalPlus1Front = plus1front.Item1;
            double fitPlus1Front = plus1front.Item2;
            var plus1back = EvaluatePotentialProfile(runResult, observedProfile, frontIndex, backIndex + 1);
            double pvalPlus1Back = plus1back.Item1;
            double fitPlus1Back = plus1back.Item2;

            // Continues while more than two peaks remain untrimmed and either fit0 is still 0 or a
            // one-step trim raises the second tuple value by more than 0.01. Each pass takes the
            // side whose first tuple value is smaller and then scores one further step on that
            // side.
            while (frontIndex + backIndex + 2 < observedProfile.Count && (fit0 == 0 || (fitPlus1Front - fit0 > 0.01 || fitPlus1Back - fit0 > 0.01)))
            {
                if (pvalPlus1Front < pvalPlus1Back)
                {
                    fit0 = fitPlus1Front;
                    ++frontIndex;

                    var plus1 = EvaluatePotentialProfile(runResult, observedProfile, frontIndex + 1, backIndex);
                    pvalPlus1Front = plus1.Item1;
                    fitPlus1Front = plus1.Item2;
                }
                else
                {
                    fit0 = fitPlus1Back;
                    ++backIndex;

                    var plus1 = EvaluatePotentialProfile(runResult, observedProfile, frontIndex, backIndex + 1);
                    pvalPlus1Back = plus1.Item1;
                    fitPlus1Back = plus1.Item2;
                }
            }

            // If trimming reached the two-peak limit, the whole observed profile is returned
            // unchanged instead of a trimmed one.
            if (frontIndex + backIndex + 2 >= observedProfile.Count)
            {
                return new IsotopicProfile(molecule.MonoIsotopicMass, molecule.Charge, observedProfile);
            }

            IsotopicProfile optimizedProfile = new IsotopicProfile(molecule.MonoIsotopicMass, molecule.Charge);

            for (int i = 0; i < observedProfile.Count; i++)
            {
                // Only the kept range is copied, at the same indices it had, so the trimmed slots
                // at either end stay unset.
                if (i >= frontIndex && i < observedProfile.Count - backIndex)
                {
                    optimizedProfile[i] = observedProfile[i];
                }
            }

            return optimizedProfile;
        }

        /// <summary>
        /// Scores a trimmed profile by dropping skipBeginning peaks from the front and skipEnd from
        /// the back; for example, 6 peaks with 1 and 2 leaves indices 1 to 3. It estimates
        /// deuteration from what is left, predicts a binomial deuterium distribution for the
        /// peptide or fragment, and fits the two. Returns the chi-square value as Item1 and the
        /// p-value as Item2.
        /// </summary>
        private Tuple<double, double> EvaluatePotentialProfile(RunResult runResult, IList<MSPeak> observedProfile, int skipBeginning, int skipEnd)
        {
            Molecule molecule = runResult.IsPeptideRunResult ? runResult.Peptide : (Molecule)runResult.FragmentIon;

            IList<MSPeak> optimizedProfile = observedProfile.Skip(skipBeginning).Take(observedProfile.Count - skipBeginning - skipEnd).ToList();

            IList<MSPeak> theoProfile = molecule.TheoreticalIsotopicProfile.Peaks.ToList();

            double deut = DeuteriumCalculationUtility.GetDeuterationFromDistribution(molecule, optimizedProfile, runResult.IsTerminalAmideExchangable);
            IList<MSPeak> binomialExp = runResult.IsPeptideRunResult
                ? DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForPeptide(runResult.Peptide, deut, theoProfile, runResult.IsTerminalAmideExchangable)
                : DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForFragment(runResult.FragmentIon, deut, theoProfile);

            int ch2SquarePval = 0;
            double ch2 = Double.NaN;
            double pval = DeuteriumCalculationUtility.FitPValue(optimizedProfile, binomialExp, out ch2, out ch2SquarePval);

            return new Tuple<double, double>(ch2, pval);
        }
    }
}
