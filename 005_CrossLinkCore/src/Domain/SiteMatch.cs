/*
 * Stores how one CrossLinkSite matched at a given RT in a RunResult. It holds a validity flag,
 * four counts, full and MinHalf variants of positive, negative and alternate scores, and the
 * fragment features behind them. CSVRecord flattens the scalar fields into one delimited line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain
{
	/// <summary>
	/// IsReference lets RunResult and Site objects shared by many matches be serialized once and
	/// referenced by id.
	/// </summary>
	[DataContract(IsReference = true)]
	public class SiteMatch
	{
		/// <summary>
		/// Creates empty feature sets so callers can add to them directly; SharedFeatures is not
		/// created here and stays null until assigned.
		/// </summary>
		public SiteMatch()
		{
			ExpectationScores = new Scores();
			PositiveFeatures = new HashSet<FragmentFeature>();
			NegativeAlternativeFeatures = new HashSet<FragmentFeature>();
			PositiveAlternativeFeatures = new HashSet<FragmentFeature>();
			NegativeFeatures = new HashSet<FragmentFeature>();
		}

		/// <summary>
		/// Chains to the parameterless constructor first, so the feature sets and ExpectationScores
		/// exist before these fields are set.
		/// </summary>
		public SiteMatch(CrossLinkSite site, RunResult rr, double rt)
			: this()
		{
			RunResult = rr;

			Site = site;
			RT = rt;
		}

		[DataMember]
		public bool IsValid { get; set; }
		[DataMember]
		public double RT { get; set; }
		[DataMember]
		public RunResult RunResult { get; set; }
		[DataMember]
		public CrossLinkSite Site { get; set; }
		
		/// <summary>
		/// H, Ha and Hb are written by CSVRecord; SpecH is not.
		/// </summary>
		[DataMember]
		public int H { get; set; }
		[DataMember]
		public int Ha { get; set; }
		[DataMember]
		public int Hb { get; set; }
		[DataMember]
		public int SpecH { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> PositiveFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> NegativeAlternativeFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> PositiveAlternativeFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> SharedFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> NegativeFeatures { get; set; }
		[DataMember]
		public Scores ExpectationScores { get; set; }
		[DataMember]
		public double Score { get; set; }
		[DataMember]
		public double PositiveScore { get; set; }
		[DataMember]
		public double NegativeScore { get; set; }
		[DataMember]
		public double NegativeAlternateScore { get; set; }
		[DataMember]
		public double PositiveAlternateScore { get; set; }

		/// <summary>
		/// The MinHalf group mirrors the five scores above and is written right after them in
		/// CSVRecord.
		/// </summary>
		[DataMember]
		public double MinHalfScore { get; set; }
		[DataMember]
		public double MinHalfPositiveScore { get; set; }
		[DataMember]
		public double MinHalfNegativeScore { get; set; }
		[DataMember]
		public double MinHalfNegativeAlternateScore { get; set; }
		[DataMember]
		public double MinHalfPositiveAlternateScore { get; set; }

		/// <summary>
		/// Writes 15 fields in a fixed order that readers of the file must match. SpecH, Site and
		/// the feature sets are not written. The values are formatted with the invariant culture, so
		/// a decimal separator cannot collide with the default delimiter.
		/// </summary>
		public string CSVRecord(string delim = ",") => String.Join(delim, new object[] { IsValid, RT, H, Ha, Hb, Score, PositiveScore, NegativeScore, NegativeAlternateScore, PositiveAlternateScore, MinHalfScore, MinHalfPositiveScore, MinHalfNegativeScore, MinHalfNegativeAlternateScore, MinHalfPositiveAlternateScore }.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)));

	}
}
