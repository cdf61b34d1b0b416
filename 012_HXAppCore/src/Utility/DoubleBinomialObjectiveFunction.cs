/*
 * Scores a three-parameter double-binomial model of a deuterated isotopic profile for Math.NET
 * optimizers, through the value-only IObjectiveFunction contract. EvaluateAt rejects any point
 * outside the unit cube with Double.MaxValue; otherwise it predicts two binomial distributions
 * from point[0] and point[1] for the held peptide or fragment ion and passes both, with point[2]
 * and the observed peaks, to EvaluateDoubleBinomialRatios, whose result becomes Value. The
 * molecule and peak lists are fixed at construction and shared by every copy made through
 * CreateNew and Fork.
 */
using HXApp.Core.Processing;
using SelvaTor.Core.Domain;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;

namespace HXApp.Core.Utility
{
    class DoubleBinomialObjectiveFunction : IObjectiveFunction
    {
        private readonly Molecule _molecule;
        private readonly IList<MSPeak> _observedPeaks;
        private readonly IList<MSPeak> _theoreticalPeaks;
        private readonly bool _terminalAmideIsExchangable;
        
        /// <summary>
        /// Creates an unevaluated function: Point stays null and Value 0 until EvaluateAt is
        /// called.
        /// </summary>
        public DoubleBinomialObjectiveFunction(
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
        /// Evaluates at once, so Point and Value are set when the constructor returns; Fork relies
        /// on this.
        /// </summary>
        public DoubleBinomialObjectiveFunction(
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

        // Likely will include the following values 0: folding percetage, 1: refolding percentage, 2: folded percentage

        public Vector<double> Point { get; set; }

        public double Value { get; set; }

        public bool IsGradientSupported
        {
            // No gradient is offered, so only derivative-free minimizers can use this function;
            // the Gradient and Hessian getters throw.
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
            // Shares the same molecule and list references with this instance; no peaks are
            // copied.
            return new DoubleBinomialObjectiveFunction(_molecule, _observedPeaks, _theoreticalPeaks, _terminalAmideIsExchangable);
        }

        public void EvaluateAt(Vector<double> point)
        {
            Point = point;
            // Out-of-range coordinates get Double.MaxValue as a barrier: for example (0.3, 0.7,
            // 1.2) scores MaxValue without any prediction, so a minimizer never prefers a point
            // outside [0, 1].
            if (point[0] < 0 || point[0] > 1 ||
                point[1] < 0 || point[1] > 1 ||
                point[2] < 0 || point[2] > 1)
            {
                Value = Double.MaxValue;
                return;
            }

            IList<MSPeak> predictedFoldingPeaks;
            IList<MSPeak> predictedRefoldingPeaks;

            if (_molecule is Peptide)
            {
                // Both predictions use the same theoretical peaks and amide flag and differ only
                // in the deuteration level, point[0] versus point[1].
                predictedFoldingPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForPeptide(
                        (Peptide)_molecule, point[0], _theoreticalPeaks, _terminalAmideIsExchangable);
                predictedRefoldingPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForPeptide(
                        (Peptide)_molecule, point[1], _theoreticalPeaks, _terminalAmideIsExchangable);
            } else if (_molecule is FragmentIon)
            {
                // The fragment prediction takes no terminal-amide argument, so the flag has no
                // effect for fragment ions.
                predictedFoldingPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForFragment(
                        (FragmentIon)_molecule, point[0], _theoreticalPeaks);
                predictedRefoldingPeaks =
                    DeuteriumCalculationUtility.PredictDeuteriumDistributionByBinomialExpansionForFragment(
                        (FragmentIon)_molecule, point[1], _theoreticalPeaks);
            }
            else
            {
                // Any molecule that is neither a Peptide nor a FragmentIon throws here for every
                // in-range point.
                throw new NotImplementedException($"Molecule type is not supported '{_molecule.GetType()}'.");
            }

            Value = DeuteriumCalculationUtility.EvaluateDoubleBinomialRatios(point[2], predictedFoldingPeaks, predictedRefoldingPeaks, _observedPeaks, point[0], point[1]);
        }

        public IObjectiveFunction Fork()
        {
            // Re-evaluates at the current Point, so call it only after EvaluateAt or the point
            // constructor; a null Point fails on indexing.
            return new DoubleBinomialObjectiveFunction(_molecule, _observedPeaks, _theoreticalPeaks, _terminalAmideIsExchangable, Point);
        }
    }
}
