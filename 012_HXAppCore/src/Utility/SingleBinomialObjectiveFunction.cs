/*
 * Scores a one-parameter binomial model of a deuterated isotopic profile for Math.NET optimizers
 * via the value-only IObjectiveFunction contract. EvaluateAt uses only point[0]: outside [0, 1] it
 * sets Value to Double.MaxValue; otherwise it predicts a peak distribution for the held peptide or
 * fragment ion at that level and stores the FitSumSquareDiff score of the observed against the
 * predicted peaks. Copies from CreateNew and Fork share the same molecule and peak lists.
 */
using SelvaTor.Core.Domain;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;

namespace HXApp.Core.Utility
{
    class SingleBinomialObjectiveFunction : IObjectiveFunction
    {
        private readonly Molecule _molecule;
        private readonly IList<MSPeak> _observedPeaks;
        private readonly IList<MSPeak> _theoreticalPeaks;
        private readonly bool _terminalAmideIsExchangable;

        /// <summary>
        /// Creates an unevaluated function: Point stays null and Value 0 until EvaluateAt runs.
        /// </summary>
        public SingleBinomialObjectiveFunction(
            Molecule molecule, 
            IList<MSPeak> observedPeaks, 
            IList<MSPeak> theoreticalPeaks, 
            bool terminalAmideIsExchangable)
        {
            _molecule = molecule;
            _observedPeaks = observedPeaks;
            _theoreticalPeaks = theoreticalPeaks;
            _terminalAmideIsExchangable = terminalAmideIsExchangable;
        }

        /// <summary>
        /// Evaluates immediately so the new instance already carries Point and Value; Fork uses
        /// this.
        /// </summary>
        public SingleBinomialObjectiveFunction(
            Molecule molecule, 
            IList<MSPeak> observedPeaks, 
            IList<MSPeak> theoreticalPeaks, 
            bool terminalAmideIsExchangable, 
            Vector<double> point)
        {
            _molecule = molecule;
            _observedPeaks = observedPeaks;
            _theoreticalPeaks = theoreticalPeaks;
            _terminalAmideIsExchangable = terminalAmideIsExchangable;
            EvaluateAt(point);
        }

        // Likely will include folding or folded percentage

        public Vector<double> Point { get; set; }

        public double Value { get; set; }

        public bool IsGradientSupported
        {
            // No gradient or Hessian, so callers must use a derivative-free minimizer; those
            // getters throw.
            get { return false; }
        }

        public Vector<double> Gradient
        {
            get { throw new NotImplementedException(); }
        }

        public bool IsHessianSupported
        {
            get { return false; }
        }

        public Matrix<double> Hessian
        {
            get { throw new NotImplementedException(); }
        }

        public IObjectiveFunction CreateNew()
        {
            // Returns an unevaluated copy holding the same molecule and list references.
            return new SingleBinomialObjectiveFunction(_molecule, _observedPeaks, _theoreticalPeaks, _terminalAmideIsExchangable);
        }

        public void EvaluateAt(Vector<double> point)
        {
            Point = point;
            // Only the first coordinate is bounded: (1.05) scores Double.MaxValue, while (0.4,
            // 5.0) is accepted because later components are never read.
            if (point[0] < 0 || point[0] > 1)
            {
                Value = Double.MaxValue;
                return;
            }

            IList<MSPeak> predictedPeaks;

            if (_molecule is Peptide)
            {
                predictedPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForPeptide(
                        (Peptide) _molecule, point[0], _theoreticalPeaks, _terminalAmideIsExchangable);
            } else if (_molecule is FragmentIon)
            {
                // The fragment path passes no terminal-amide flag, so that setting matters only
                // for peptides.
                predictedPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForFragment(
                        (FragmentIon) _molecule, point[0], _theoreticalPeaks);
            }
            else
            {
                // Any other molecule type throws on every in-range point.
                throw new NotImplementedException($"Molecule type is not supported '{_molecule.GetType()}'.");
            }

            Value = DeuteriumCalculationUtility.FitSumSquareDiff(_observedPeaks, predictedPeaks, 0);
        }

        public IObjectiveFunction Fork()
        {
            // Re-evaluates at the current Point, so EvaluateAt must have run first; a null Point
            // fails on indexing.
            return new SingleBinomialObjectiveFunction(_molecule, _observedPeaks, _theoreticalPeaks, _terminalAmideIsExchangable, Point);
        }
    }
}
