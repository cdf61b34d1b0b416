/*
 * Converts a peak's m/z to neutral mass and back, either to shift it by isotope spacings or by an
 * arbitrary neutral mass, and derives a charge-aware m/z tolerance.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Processing;
using ObriRia.Core.Utility;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public static class MSDataManipulationExtensions
    {
        public static double Shift(this MSPeak lastPeak, int z, int n=1)
        {
            var mass = PeptideUtility.GetUnchargedMass(lastPeak.MZ, z);

            // The n spacings are added in neutral mass, so the resulting m/z step shrinks as
            // charge grows.
            mass += (n * IsotopicProfile.GlobalAverageUnitDistanceBetweenIsotopes);


            return PeptideUtility.GetChargedMass(mass, z);
        }

        public static double Shift(this MSPeak lastPeak, int z, double neutralShift)
        {
            var mass = PeptideUtility.GetUnchargedMass(lastPeak.MZ, z);
            mass += neutralShift;

            return PeptideUtility.GetChargedMass(mass, z);
        }

        public static double MassTolerance(this MSDataTools tools, double mz, int z)
        {
            var tol = tools.MassSelector.GetMZToleranceForMassOneSide(mz);
            var peptideMass = PeptideUtility.GetUnchargedMass(mz, z);

            // Neutral masses above 6450 widen the one-sided tolerance by 1.75, so 0.01 becomes
            // 0.0175.
            if (peptideMass > 6450)
                tol *= 1.75;
            return tol;
        }
    }
}
