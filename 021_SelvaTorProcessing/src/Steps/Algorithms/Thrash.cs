namespace SelvaTor.Processing.Steps.Algorithms
{
    /// <summary>
    /// THRASH deisotoping (isotope patterns and their charge states). The middle-down routine
    /// creates one beside <see cref="MSDeconv"/> but deconvolutes with MS-Deconv alone, so no
    /// member is called on it.
    /// </summary>
    public class Thrash
    {
    }
}
