/*
 * Builds score histograms for every level of an aggregated crosslink search result: spectrum
 * matches, peptide pairs, residue pairs, proteins and protein interactions. Each level goes
 * through a transformer lambda that turns a titled collection into one ScorePlottingData. Without
 * an entrapment annotator, entries are split by decoy status only. With one, non-decoy entries
 * that the annotator does not judge true are also marked false.
 */
using System.Collections.Generic;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.EntrapmentAndTruth;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;

namespace CrossLink.Processing.Utility
{
	public class ScoreDistributionCreator
	{
		/// <summary>
		/// Read each time a transformer lambda runs, not when it is created, so setting it after
		/// construction still takes effect.
		/// </summary>
		public IEntrapmentDatabaseAnnotator GroundTruther { get; set; }

		public ScoreDistributionCreator(IEntrapmentDatabaseAnnotator groundTruther = null)
		{
			GroundTruther = groundTruther;
		}

		/// <summary>
		/// Creates the score distributions from an aggregator.
		/// </summary>
		/// <param name="agg">The aggregated matches.</param>
		public List<ScorePlottingData> CreateScoreDistributions(FinalAggregator agg)
		{
			// A spectrum match counts as a crosslink ("CSM") when its linked peptide has a beta
			// peptide. Each key group becomes its own plot, titled for example "CSM Histogram".
			var toReturn = agg.SpectrumMatches.ParallelGroupByToDictionary(rr => rr.LinkedPeptide.BetaPeptide != null ? "CSM" : "PSM")
				.Select(x => RunResultTransformer()(x.Key, x.Value))
				.ToList();
			// Peptide pairs are grouped by the beta peptide of their representative run result. A
			// null beta peptide gives "Unique Peptides".
			toReturn.AddRange(agg.PeptidePairs.ParallelGroupByToDictionary(rr => rr.RepresentativeRunResult.LinkedPeptide.BetaPeptide == null ? "Unique Peptides" : "Unique Peptide-Pairs").Select(x => PeptidePairTransformer()(x.Key, x.Value)));
			toReturn.AddRange(agg.ResiduePairs.ParallelGroupByToDictionary(rr => rr.IsObligate ? "Intra/Obligate-URP" : "Hetero Inter-Protein-URP").Select(x => ResiduePairTransformer()(x.Key, x.Value)));
			// One interaction transformer is shared by the three protein-interaction sets below.
			var ppiTrans = ProteinInteractionTransformer();
			// The full peptide-pair and residue-pair collections are plotted again without
			// grouping, so each of their entries appears in two plots.
			toReturn.Add(PeptidePairTransformer()("UPP", agg.PeptidePairs));
			toReturn.Add(ResiduePairTransformer()("URP", agg.ResiduePairs));
			toReturn.Add(ProteinTransformer()("Protein", agg.Proteins));
			toReturn.Add(ppiTrans("Hetero-PPI", agg.HeteroProteinInteractions));
			toReturn.Add(ppiTrans("Homo-PPI", agg.HomoProteinInteractions));
			toReturn.Add(ppiTrans("PPI", agg.ProteinProteinInteractions));
			return toReturn;
		}

		/// <summary>
		/// Each transformer returns a lambda taking a title key and a group. Decoys never enter the
		/// false set. For a group of one decoy and two targets, where the annotator accepts one
		/// target, the false set holds just the other target.
		/// </summary>
		private System.Func<string, List<RunResult>, ScorePlottingData> RunResultTransformer()
		{
			return (k, g) =>
			{
				var withAnnot = g.ToList();
				if (GroundTruther != null)
				{
					var falseSet =
						new HashSet<IAggregateMatch>(from x in g where (!x.Decoy && !GroundTruther.IsTrue(x)) select (IAggregateMatch)x);
					return ScorePlottingData.CreateGroundTruthAnnotated(withAnnot, k + " Histogram", "Score (%)",
						rr => falseSet.Contains(rr), rr => rr.Score);
				}
				return ScorePlottingData.CreateTargetDecoy(withAnnot, k + " Histogram", "Score (%)", rr => rr.Score);
			};
		}

		/// <summary>
		/// Same labelling as spectrum matches, applied to peptide-pair groups.
		/// </summary>
		private System.Func<string, List<RunResultGroup>, ScorePlottingData> PeptidePairTransformer()
		{
			return (k, g) =>
			{
				var withAnnot = g.ToList();
				if (GroundTruther != null)
				{
					var falseSet =
						new HashSet<IAggregateMatch>(from x in g where (!x.Decoy && !GroundTruther.IsTrue(x)) select (IAggregateMatch)x);
					return ScorePlottingData.CreateGroundTruthAnnotated(withAnnot, k + " Histogram", "Score (%)",
						rr => falseSet.Contains(rr), rr => rr.Score);
				}
				return ScorePlottingData.CreateTargetDecoy(withAnnot, k + " Histogram", "Score (%)", rr => rr.Score);
			};
		}

		/// <summary>
		/// Same labelling, applied to unique residue pairs.
		/// </summary>
		private System.Func<string, List<UniqueResiduePair>, ScorePlottingData> ResiduePairTransformer()
		{
			return (k, g) =>
			{
				var withAnnot = g.ToList();
				if (GroundTruther != null)
				{
					var falseSet =
						new HashSet<IAggregateMatch>(from x in g where (!x.Decoy && !GroundTruther.IsTrue(x)) select (IAggregateMatch)x);
					return ScorePlottingData.CreateGroundTruthAnnotated(withAnnot, k + " Histogram", "Score (%)",
						rr => falseSet.Contains(rr), rr => rr.Score);
				}
				return ScorePlottingData.CreateTargetDecoy(withAnnot, k + " Histogram", "Score (%)", rr => rr.Score);
			};
		}

		/// <summary>
		/// Proteins are judged by their first supporting peptide pair. A protein with null or empty
		/// support is never marked false, even with an annotator set.
		/// </summary>
		private System.Func<string, List<UniqueProtein>, ScorePlottingData> ProteinTransformer()
		{
			return (k, g) =>
			{
				var withAnnot = g.ToList();
				if (GroundTruther != null)
				{
					var falseSet =
						new HashSet<IAggregateMatch>(from x in g where (!x.Decoy && x.UniquePeptidePairSupport != null && x.UniquePeptidePairSupport.Any() && !GroundTruther.IsTrue(x.UniquePeptidePairSupport.FirstOrDefault())) select (IAggregateMatch)x);
					return ScorePlottingData.CreateGroundTruthAnnotated(withAnnot, k + " Histogram", "Score (%)",
						rr => falseSet.Contains(rr), rr => rr.Score);
				}
				return ScorePlottingData.CreateTargetDecoy(withAnnot, k + " Histogram", "Score (%)", rr => rr.Score);
			};
		}

		/// <summary>
		/// Same labelling, applied to protein-protein interactions.
		/// </summary>
		private System.Func<string, List<PPI>, ScorePlottingData> ProteinInteractionTransformer()
		{
			return (k, g) =>
			{
				var withAnnot = g.ToList();
				if (GroundTruther != null)
				{
					var falseSet =
						new HashSet<IAggregateMatch>(from x in g where (!x.Decoy && !GroundTruther.IsTrue(x)) select (IAggregateMatch)x);
					return ScorePlottingData.CreateGroundTruthAnnotated(withAnnot, k + " Histogram", "Score (%)",
						rr => falseSet.Contains(rr), rr => rr.Score);
				}
				return ScorePlottingData.CreateTargetDecoy(withAnnot, k + " Histogram", "Score (%)", rr => rr.Score);
			};
		}
	}
}
