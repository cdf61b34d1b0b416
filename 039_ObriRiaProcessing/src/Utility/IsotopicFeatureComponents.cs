/*
 * A property bag for one isotopic feature. It holds parent and group ids, charge, MS level and
 * retention time, paired m/z and intensity arrays, and scalar comparison statistics, some of them
 * marked for the deisotoping filter. It has no logic of its own; callers set and read every
 * property.
 */
using SelvaTor.Core.Domain;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using SelvaTor.Processing.Steps.Algorithms;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using Accord.Math;
using Accord.Statistics;

namespace ObriRia.Processing.Utility
{
	public class IsotopicFeatureComponents
	{
		public int ParentID { get; set; }
		public int GroupID { get; set; }
		public int Charge { get; set; }
		public string MSLevel { get; set; }
		public double RT { get; set; }
		public double[] MZexp { get; set; }
		public double[] Iexp { get; set; }
		public double[] MZobs { get; set; }
		public double[] Iobs { get; set; }
		public double[] MZVelocity { get; set; }
		public double[] IVelocity { get; set; }
		public double[] MZAcceleration { get; set; }
		public double[] IAcceleration { get; set; }
		public double[] MZJerk { get; set; }
		public double[] IJerk { get; set; }
		public double OERatio { get; set; }
		public double SAD { get; set; }
		public double IntensityCosine { get; set; }
		public double IntensityChiSquareP { get; set; }
		public double IntensityKSTestP { get; set; }

		// data for deisotoping filter
		public double SpectrumIntensityCosineDistance { get; set; }
		public double SpectrumIntensityChiSquare { get; set; }
		public double SpectrumIntensityKSTestP { get; set; }
		public double MZPartialFeaturesTTestPValue { get; set; }
		public double MZSecondVsSpectrumTTestPValue { get; set; }
		public double MZSecondVsFeaturesTTestPValue { get; set; }
	}
}
