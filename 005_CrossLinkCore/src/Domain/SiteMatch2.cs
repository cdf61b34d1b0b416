/*
 * Holds per-site match results in a second layout, with expected counts and scores kept in
 * dictionaries keyed by fragment group string, plus a CLAMResult stored as CompetitionResult. A
 * CLAMResult's features can be turned into numeric vectors. CLAMResult nests three MatchDistances,
 * and its ToArray flattens them in the same order that MatchDistances.ToArray uses, so both arrays
 * line up position by position. All three types are data contracts; SiteMatch2 sets IsReference so
 * shared RunResult and CrossLinkSite objects keep their identity when serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CrossLink.Core.Domain
{
	[DataContract(IsReference = true)]
	public class SiteMatch2
	{
		/// <summary>
		/// Every dictionary and feature set starts empty; CompetitionResult is left null, so code
		/// using it must check or assign it first.
		/// </summary>
		public SiteMatch2()
		{
			ExpectedCountsByFragmentGroup = new Dictionary<string, (int, int, int)>();
			TotalExpectedCountsByFragmentGroup = new Dictionary<string, (int, int, int)>();
			DistinctCountOMSSAScores = new Dictionary<string, Scores>();
			PositiveFeatures = new HashSet<FragmentFeature>();
			RedundantCountOMSSAScores = new Dictionary<string, Scores>();
			DistinctTFScores = new Dictionary<string, Scores>();
			AlternativeFragmentationGainFeatures = new HashSet<FragmentFeature>();
			AlternativeFragmentationLostFeatures = new HashSet<FragmentFeature>();
			NegativeFeatures = new HashSet<FragmentFeature>();
		}

		/// <summary>
		/// Runs the parameterless constructor first so the collections exist before RunResult, Site
		/// and RT are set.
		/// </summary>
		public SiteMatch2(CrossLinkSite site, RunResult rr, double rt)
			: this()
		{
			RunResult = rr;

			Site = site;
			RT = rt;
		}

		[DataMember]
		public CrossLinkSite Site { get; set; }

		[DataMember]
		public bool IsValid { get; set; }
		[DataMember]
		public double RT { get; set; }
		[DataMember]
		public RunResult RunResult { get; set; }


		[DataMember]
		public double Score { get; set; }
		[DataMember]
		public double PositiveScore { get; set; }
		[DataMember]
		public double NegativeScore { get; set; }

		/// <summary>
		/// Virtual, so a subclass may compute these two scores instead of storing them.
		/// </summary>
		[DataMember]
		public virtual double PositiveAlternateScore { get; set; }

		[DataMember]
		public virtual double NegativeAlternateScore { get; set; }
		[DataMember]
		public Dictionary<string, (int, int, int)> ExpectedCountsByFragmentGroup { get; set; }
		[DataMember]
		public Dictionary<string, (int, int, int)> TotalExpectedCountsByFragmentGroup { get; set; }

		[DataMember]
		public Dictionary<string, Scores> DistinctCountOMSSAScores { get; set; }
		[DataMember]
		public Dictionary<string, Scores> RedundantCountOMSSAScores { get; set; }
		[DataMember]
		public Dictionary<string, Scores> DistinctTFScores {get;set;}
		[DataMember]
		public HashSet<FragmentFeature> PositiveFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> AlternativeFragmentationGainFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> AlternativeFragmentationLostFeatures { get; set; }
		[DataMember]
		public HashSet<FragmentFeature> NegativeFeatures { get; set; }

		[DataMember]
		public CLAMResult CompetitionResult { get; set; }


	}

	[DataContract]
	public class CLAMResult
	{
		[DataMember]
		public double Share { get; set; }
		[DataMember]
		public MatchDistances Shares { get; set; }
		[DataMember]
		public MatchDistances Distances { get; set; }
		[DataMember]
		public MatchDistances InternalDistances { get; set; }
		[DataMember]
		public double SpectrumSimilarity { get; set; }
		[DataMember]
		public double ReplicateSimilarity { get; set; }

		/// <summary>
		/// Weights and Biases have no DataMember attribute, so on deserialization they are reset
		/// to these defaults.
		/// </summary>
		public double[] Weights { get; set; } = { 1, 1 };
		public double[] Biases { get; set; } = { 0, 0 };

		/// <summary>
		/// DataContractSerializer does not run constructors or property initializers, so without
		/// this callback Weights and Biases would be null after deserialization and ToWeighedVector
		/// would throw.
		/// </summary>
		[OnDeserializing]
		private void SetDefaultWeightsAndBiases(StreamingContext context)
		{
			Weights = new double[] { 1, 1 };
			Biases = new double[] { 0, 0 };
		}

		/// <summary>
		/// Applies a weight and a bias to each feature: Share 0.4 and SpectrumSimilarity 0.8 with
		/// Weights {2, 1} and Biases {0.1, 0} give {0.9, 0.8}, while the defaults return the two
		/// raw values.
		/// </summary>
		public double[] ToWeighedVector()
		{
			return new[] { Weights[0]* Share + Biases[0], Weights[1]*SpectrumSimilarity+Biases[1] };
		}
		/// <summary>
		/// Returns 26 values: Share and SpectrumSimilarity, then eight each from Shares, Distances
		/// and InternalDistances. All three must be non-null, and consumers index by position, so
		/// reordering shifts every later index.
		/// </summary>
		public double[] ToArray()
		{
			return new[]
			{
				Share, SpectrumSimilarity,
				Shares.PosPos, Shares.PosNeg, Shares.PosLoss, Shares.PosGain, Shares.GainLoss, Shares.NegGain,
				Shares.NegLoss, Shares.NegNeg,
				Distances.PosPos, Distances.PosNeg, Distances.PosLoss, Distances.PosGain, Distances.GainLoss,
				Distances.NegGain, Distances.NegLoss, Distances.NegNeg,
				InternalDistances.PosPos, InternalDistances.PosNeg, InternalDistances.PosLoss, InternalDistances.PosGain,
				InternalDistances.GainLoss, InternalDistances.NegGain, InternalDistances.NegLoss, InternalDistances.NegNeg

			};
		}


	}

	[DataContract]
	public class MatchDistances
	{
		[DataMember]
		public double PosPos { get; set; }
		[DataMember]
		public double PosNeg { get; set; }
		[DataMember]
		public double PosGain { get; set; }
		[DataMember]
		public double PosLoss { get; set; }
		[DataMember]
		public double GainLoss { get; set; }
		[DataMember]
		public double NegGain { get; set; }
		[DataMember]
		public double NegLoss { get; set; }
		[DataMember]
		public double NegNeg { get; set; }

		/// <summary>
		/// PosLoss comes before PosGain here, unlike the declaration order, matching
		/// CLAMResult.ToArray.
		/// </summary>
		public double[] ToArray() => new[] { PosPos, PosNeg, PosLoss, PosGain, GainLoss, NegGain, NegLoss, NegNeg };
	}
}
