/*
 * Predicts the isotopic peak pattern of an ion from its m/z and charge. GetIsotopicDistribution
 * turns the ion into an uncharged mass and scales the averagine formula to that mass.
 * GetWholeFormula then makes each element count whole according to Rounding, and whole hydrogens
 * can be added to close the remaining mass gap. The EMass calculator computes the pattern for that
 * formula, and the calculated peaks are shifted onto the given m/z, cut off after the highest peak
 * and padded to a minimum count before they are wrapped in an IsotopicProfile.
 */
using System;
using System.Collections.Generic;
using SelvaTor.Core.Domain;
using SelvaTor.Processing.Calculators;

namespace SelvaTor.Processing.Steps.Algorithms {
    /// <summary>
    /// An algorithm to predict the isotopic distribution given an m/z and charge.
    /// </summary>
    /// <remarks>
    /// This algorithm uses the Averagine model and the EMass calculator.
    /// </remarks>
    public class AveragineIsotopicDistributionPredictor {

        #region Enums
        public enum RoundingMode {
            Regular,
            Floor,
            Ceiling
        }
        #endregion


        #region Properties

        /// <summary>
        /// Chooses how GetWholeFormula turns fractional element counts into whole ones; Regular
        /// falls through to Math.Round.
        /// </summary>
        public RoundingMode Rounding { get; set; } = RoundingMode.Regular;
        /// <summary>
        /// When true, the gap between the ion's uncharged mass and the rounded formula's mass is
        /// filled with whole hydrogens.
        /// </summary>
        public bool AddHydrogens { get; set; } = true;

        #endregion


        #region Public Methods
        /// <summary>
        /// Charge times m/z, minus one proton mass per charge, gives the uncharged mass; dividing
        /// by the averagine unit mass gives how many averagine units, usually fractional, make up
        /// that mass.
        /// </summary>
        public static double GetNumberOfAveragines(double mz, double charge) {
            double numberOfAveragines = (charge * mz - charge * Element.ProtonMass) /
                         MolecularFormula.Averagine.MonoIsotopicMass;

            return numberOfAveragines;
        }

        public IsotopicProfile GetIsotopicDistribution(double mz, int charge, double intensityCutoff, int minPeaks = 2) {
            double n = GetNumberOfAveragines(mz, charge);

            var averagine = MolecularFormula.Averagine * n;
            var averagineRounded = GetWholeFormula(averagine);

            // hydrogen adjust
            if (AddHydrogens) {
                // Floors the mass gap in proton-mass units, so a gap of 2.6 units adds 2 hydrogens
                // and a gap of -0.3 units gives -1; a result of zero skips the adjustment.
                int hydrogens = (int) Math.Floor((charge*mz - charge*Element.ProtonMass - averagineRounded.MonoIsotopicMass) /
                                Element.ProtonMass);

                if (hydrogens != 0) {
                    var hydrogensMissing = new MolecularFormula($"H{hydrogens}");
                    averagineRounded = averagineRounded + hydrogensMissing;
                }
            }


            var calculator = new EMassMolecularWeightCalculator();
            double[,] intensities = calculator.CalculateIsotopicAbundanceForMolecularFormula(averagineRounded.MolecularFormulaString, charge);
            
            // This offset moves the first calculated peak exactly onto the given m/z. A first peak
            // at 499.99 with mz 500.00 gives 0.01, which is added to every peak.
            double mzMonoisotopicOffset = mz - intensities[0, 0];
            
            // get the list of the MS peaks
            var peaks = new List<MSPeak>();
            bool peakIsHighest = false;
            for (int i = 0; i < intensities.GetLength(0); i++) {
                double newMz = intensities[i, 0] + mzMonoisotopicOffset;
                double newIntensity = intensities[i, 1];

                // The first peak whose intensity truncates to 100 marks the highest one, and every
                // peak before it is kept.
                if (!peakIsHighest && (int) newIntensity == 100) {
                    peakIsHighest = true;
                }

                // After the highest peak, the loop stops at the first peak below the cutoff scaled
                // to the 0 to 100 range, so a cutoff of 0.05 means below 5. It stops only once
                // minPeaks peaks are held.
                if (peakIsHighest && newIntensity < intensityCutoff * 100 && peaks.Count >= minPeaks) {
                    break;
                }

                peaks.Add(new MSPeak(newMz, newIntensity, 0, 0, 0));
            }

            // make sure the distribution has at least the minimum number of peaks
            for (int i = peaks.Count; i < minPeaks; i++) {
                // Pads to minPeaks with zero-intensity peaks spaced ProtonMass/charge apart.
                // Spacing starts after the last kept peak, or from mz itself when no peak was
                // kept; with charge 2 each step is half a proton mass.
                double previousMZ = mz;
                if (i > 0) {
                    previousMZ = peaks[i - 1].MZ;
                }

                double newMZ = previousMZ + Element.ProtonMass/charge;
                peaks.Add(new MSPeak(newMZ, 0, 0, 0, 0));
            }

            // save off the isotopic profile
            var profile = new IsotopicProfile(mz, charge, peaks);
            return profile;
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// Builds a new formula with each element count made whole according to Rounding.
        /// Math.Round sends midpoints to the even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private MolecularFormula GetWholeFormula(MolecularFormula rawFormula) {
            var dict = new Dictionary<Element, double>();
            foreach (var element in rawFormula.Elements) {
                double amount = rawFormula[element];
                double wholeAmount;
                switch (Rounding) {
                    case RoundingMode.Floor:
                        wholeAmount = Math.Floor(amount);
                        break;
                    case RoundingMode.Ceiling:
                        wholeAmount = Math.Ceiling(amount);
                        break;
                    default:
                        wholeAmount = Math.Round(amount);
                        break;
                }

                dict.Add(element, wholeAmount);
            }

            var wholeFormula = new MolecularFormula(dict);

            return wholeFormula;
        }

        #endregion

    }
}
