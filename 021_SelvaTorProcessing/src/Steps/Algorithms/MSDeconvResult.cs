namespace SelvaTor.Processing.Steps.Algorithms
{
    /// <summary>
    /// One envelope found by MS-Deconv: its monoisotopic m/z, summed observed intensity, charge and
    /// similarity score.
    /// </summary>
    public class MSDeconvResult
    {
        public MSDeconvResult(double monoIsotopicMZ, double intensity, int charge, double score)
        {
            MonoIsotopicMZ = monoIsotopicMZ;
            Intensity = intensity;
            Charge = charge;
            Score = score;
        }

        public double MonoIsotopicMZ { get; }
        public double Intensity { get; }
        public int Charge { get; }
        public double Score { get; }
    }
}
