/*
 * Ranks and filters candidate cross-link matches that compete for the same spectrum, working on
 * conflict groups of results that share a BestFragmentRT value. CompetitivelyAssignLabels runs the
 * pipeline in order. It tags each result with an FDR class and settles variable-modification
 * placement within each peptide pair. It then rescores every conflict group and keeps at most
 * three candidates per group. Next it corrects scores per category, folds a within-group share
 * into the final Score, may apply a decoy-based cutoff, and finally writes the accept decisions to
 * IsValid. Accept or reject state lives in a ConcurrentDictionary keyed by RunResult, which the
 * helper steps read and narrow, and scores are rescaled to a 0–100 range between steps.
 */
using Accord.Math;
using Accord.Statistics;
using Accord.Statistics.Links;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using CrossLink.Processing.Steps.CrossLinkPeptideSearch;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Core.Performance;
using SelvaTor.Processing;
using SelvaTor.Processing.Steps;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace CrossLink.Processing.Utility
{
	public class CSMCLAMRegression
	{
		/// <summary>
		/// Supplies the spectrum annotator, conflict-group scoring and the fragmentation event
		/// count used by the scoring steps below.
		/// </summary>
		public RunResultProcessor Processor { get; }
		/// <summary>
		/// Computes the q-values; its FalseDiscoveryRate is the threshold QClassify compares
		/// against.
		/// </summary>
		public CrimpFDR FDRReducer { get; }
		public MSDataTools MS2Tools { get; }

		/// <summary>
		/// One label per entry of the vectors built by ExtractVectors, in the same order; its
		/// Length sizes the vectors made in ExtractScoreVectors.
		/// </summary>
		private string[] ScoreVectorColNames = new string[] {
				"Spectrum Similarity",
				"Free+Outer",
				"Free",
				"Outer",
				"Best Site",
				"All min(AB)",
				"Free+Outer min(AB)",
				"Free min(AB)",
				"Outer min(AB)",
				"Best Site min(AB)",
				"Sequence min(AB)",
				"All",
				"Percent Intensity",
				"Precursor Score"
			};

		public CSMCLAMRegression(RunResultProcessor processor, MSDataTools ms2Tools)
		{
			Processor = processor;
			MS2Tools = ms2Tools;
			// QClassify keeps a decision only when a result's Q is below this rate of 0.5.
			FDRReducer = new CrimpFDR()
			{
				FalseDiscoveryRate = 0.5,
			};
		}

		// use category specific error correction
		public List<RunResult> CompetitivelyAssignLabels(BackgroundWorker bw, List<RunResult> runResults, bool classify = true)
		{
			// The steps depend on their order: FDR classes feed CorrectForClassErrors, and
			// trimming ranks by the RelativeShareScore set inside AssignLabelsCompetitively. The
			// runResults variable is replaced by each filtering step, so the list returned is a
			// new list.
			var ets = Processor.TimeSelector;

			// Set first because CorrectForClassErrors groups by FDRClass, including a class 6
			// versus the rest split.
			Parallel.ForEach(runResults,
							 GlobalPerformanceSettings.Default.PForOptions,
							 rr => { rr.FDRClass = CrimpFDR.GetClassNumber(rr); });

			bw.ReportProgress(0, "Localizing var-mods.. (0/5)");
			// A result with a variable modification on alpha or beta survives only if the
			// localization pass left its decision true; results with no variable modification
			// always pass.
			var decisions = CompetitivelyLocalizeModifications(bw, runResults);
			runResults = runResults
						.Where(x => decisions[x] || !x.LinkedPeptide.AlphaPeptide.HasVariableModifications && (x.LinkedPeptide.BetaPeptide == null || !x.LinkedPeptide.BetaPeptide.HasVariableModifications))
						.ToList();

			bw.ReportProgress(20, "Competitively Classifying.. (1/5)");
			// Decisions are rebuilt from DecisionStatus here, so the localization decisions only
			// filtered the list and do not carry forward.
			decisions = AssignLabelsCompetitively(bw, runResults);
			// Keeps at most three results per BestFragmentRT group, the highest RelativeShareScore
			// first.
			runResults = TrimConflictGroups(runResults.ParallelGroupByToDictionary(rr => rr.BestFragmentRT), 3);

			bw.ReportProgress(40, "Standardizing Scores.. (2/5)");

			// RelativeShareScore is the value corrected per category and rescaled here; the next
			// step turns it into Score.
			CorrectForClassErrors(runResults, x => x.RelativeShareScore, (x, s) => x.RelativeShareScore = s);

			bw.ReportProgress(60, "Finalizing Scores.. (3/5)");

			// Regrouped by RT because trimming changed the list, so group sums reflect only the
			// kept results.
			SetFinalInnerScores(runResults.ParallelGroupByToDictionary(rr => rr.BestFragmentRT));

			PercentScaleAllScores(runResults);

			bw.ReportProgress(80, "Applying score-cutoff.. (4/5)");
			// The cutoff runs only with more than 250 results, of which more than 125 are decoys
			// or rejected. ApplyCutoff also checks for at least 10 such negatives.
			if (runResults.Count > 250 && runResults.Count(x => x.Decoy || !decisions[x]) > 125)
				runResults = ApplyCutoff(runResults, decisions);

			// With classify false, decisions are computed but IsValid is left untouched; the list
			// and scores still pass through the cutoff step.
			if (classify)
				ApplyDecisions(runResults, decisions);

			// Scaling depends on list membership, so it is repeated on the final list.
			PercentScaleAllScores(runResults);

			bw.ReportProgress(100, "CSM-CLAM Complete (5/5)");
			return runResults;
		}

		/// <summary>
		/// Runs three rounds of category-specific correction with the decoy flag as the negative
		/// label. Each round is followed by Scale, so the next round sees 0–100 values. The rounds
		/// split by class 6 versus the rest, then by charge and link type, then by full FDRClass.
		/// </summary>
		private static void CorrectForClassErrors(List<RunResult> runResults, Func<RunResult, double> scoreSelector, Action<RunResult, double> scoreSetter)
		{
			CategoricalScoreCorrector.CorrectCategorySpecificError(runResults, x => x.FDRClass == 6, x => x.Decoy, scoreSelector, scoreSetter);

			Scale(runResults, scoreSelector, scoreSetter);

			// hc counts results without a beta peptide; the charge split below runs only when both
			// the linear and cross-linked sides have more than 33 results.
			var hc = runResults.Count(x => x.LinkedPeptide.BetaPeptide is null);

			if (hc > 33 && hc < runResults.Count - 33)
			{
				// The key separates charge from link type: charge 3 without beta gives 3, charge 3
				// with beta gives 103.
				CategoricalScoreCorrector.CorrectCategorySpecificError(runResults,
																	   x => x.Charge + (x.LinkedPeptide.BetaPeptide is null ? 0 : 100),
																	   x => x.Decoy, scoreSelector, scoreSetter);

				Scale(runResults, scoreSelector, scoreSetter);
			}

			// The full FDRClass correction runs last, after the coarser splits.
			CategoricalScoreCorrector.CorrectCategorySpecificError(runResults, x => x.FDRClass, x => x.Decoy, scoreSelector, scoreSetter);
			Scale(runResults, scoreSelector, scoreSetter);
		}

		private static void ApplyDecisions(List<RunResult> runResults, ConcurrentDictionary<RunResult, bool> decisions)
		{
			// Every result in the list was in the set passed to AssignLabelsCompetitively, so each
			// lookup finds an entry.
			Parallel.ForEach(runResults,
							 GlobalPerformanceSettings.Default.PForOptions,
							 rr => { rr.IsValid = decisions[rr]; });
		}

		public List<RunResult> ApplyCutoff(List<RunResult> runResults, ConcurrentDictionary<RunResult, bool> decisions, ParallelOptions po = null)
		{
			// Fewer than 10 decoys or rejected results leaves the list and decisions as they are.
			if (runResults.Count(x => x.Decoy || !decisions[x]) < 10)
				return runResults;

			// The setter ANDs into decisions, so the cutoff can turn acceptances off but never on.
			return CategoricalScoreCorrector.ApplyCERCutoff(runResults,
															x => x.Decoy || !decisions[x], x => x.Score, (x, b) => decisions[x] &= b,
															po, keepSD: -1.65);
		}

		List<RunResult> TrimConflictGroups(ConcurrentDictionary<double, List<RunResult>> cgs, int N = 3)
		{
			// Groups with N or fewer members are kept whole.
			var runResults = cgs.Where(cg => cg.Value.Count <= N)
								.SelectMany(kvp => kvp.Value)
								.ToList();

			Parallel.ForEach(cgs, GlobalPerformanceSettings.Default.PForOptions, cg =>
			{
				if (cg.Value.Count <= N)
					return;

				// For larger groups only the top N by RelativeShareScore are added; with N=3 and
				// shares 9, 7, 7, 4, 1 the 9 and both 7s are kept.
				foreach (var rr in cg.Value.OrderByDescending(x => x.RelativeShareScore).Take(N))
				{
					// List<T>.Add is not thread-safe, so additions from parallel groups are
					// serialized; the order of the result list is not fixed.
					lock (runResults)
						runResults.Add(rr);
				}
			});

			return runResults;
		}

		public void QClassify(BackgroundWorker bw, List<RunResult> runResults, ConcurrentDictionary<RunResult, bool> decisions)
		{
			// All results share one category (x => 0), so q-values are computed over Score for the
			// whole list at once.
			FDRReducer.AddQValues(bw,
								  runResults,
								  x => 0,
								  x => x.Score);

			Parallel.ForEach(runResults.Select((x, i) => (x, i)), GlobalPerformanceSettings.Default.PForOptions, t =>
			{
				// The AND means this step can only revoke acceptances.
				decisions[t.x] &= t.x.Q < FDRReducer.FalseDiscoveryRate;
			});
		}

		ConcurrentDictionary<RunResult, bool> AssignLabelsCompetitively(BackgroundWorker bw, List<RunResult> runResults)
		{
			// Starts from DecisionStatus, so any earlier decisions map has no effect here.
			var decisions = NewDecisionsMap(runResults);
			ConcurrentDictionary<double, List<RunResult>> cgs = runResults.ParallelGroupByToDictionary(x => x.BestFragmentRT);

			IterativelyEliminate(bw, runResults, decisions, cgs);

			return decisions;
		}

		IDictionary<RunResult, Scores> IterativelyEliminate(BackgroundWorker bw, List<RunResult> runResults, ConcurrentDictionary<RunResult, bool> decisions, ConcurrentDictionary<double, List<RunResult>> cgs, ParallelOptions po = null)
		{
			// Scores every group with the current decisions and rescales. It sets
			// RelativeShareScore from fixed-weight vectors and resolves conflicts by flipping
			// decisions. It then rescores and rescales, and finally recomputes RelativeShareScore
			// with q-value weights.
			po = po ?? GlobalPerformanceSettings.Default.PForOptions;

			var scores = CompetitivelyScore(bw,
											cgs,
											po,
											decisions);

			UpdateScores(runResults, scores, po);

			// The response pass that follows reads these rescaled fields; its ToList call runs the
			// lazy iterator, whose RelativeShareScore assignments are the effect.
			PercentScaleAllScores(runResults, po);

			// iteratively eliminate conflicts
			Parallel.ForEach(cgs, po, cg => { UpdateConflictResponses(cg.Value).ToList(); });

			// resolve
			ResolveConflicts(runResults, decisions, cgs);

			// Unlike the first call, this rescoring passes no decisions map, so it follows the
			// decisions ResolveConflicts just set without handing them to the annotator.
			scores = CompetitivelyScore(bw,
										cgs,
										po);

			UpdateScores(runResults, scores, po);
			PercentScaleAllScores(runResults, po);

			// Returns the second scoring's Scores; the call overwrites RelativeShareScore for
			// every group member.
			return UpdateInnerProductRelativeShareScores(bw, runResults, decisions, cgs, scores, po);
		}

		/// <summary>
		/// Works per RT group. It first keeps, within each precursor subgroup, only results whose
		/// modified pair key has the most RT-weighted support. Then it prunes accepted results
		/// whose fragment evidence is nearly contained in another's.
		/// </summary>
		public static void ResolveConflicts(List<RunResult> runResults, ConcurrentDictionary<RunResult, bool> decisions, ConcurrentDictionary<double, List<RunResult>> cgs)
		{
			// Only the RT keys of this map drive the loop below; the members come from cgs.
			var rtpuppMap = cgs.ParallelGroupByToDictionary(kvp => kvp.Key,
															y => y.SelectMany(kvp => kvp.Value)
																  .Select(x => x.LinkedPeptide.ModifiedPeptidePairKey())
																  .Distinct().ToList());

			// Groups every result by modified pair key across all RTs, so support for a key is
			// summed over neighbouring RT groups.
			var grouped = runResults.ParallelGroupByToDictionary(x => x.LinkedPeptide.ModifiedPeptidePairKey());

			Parallel.ForEach(rtpuppMap, GlobalPerformanceSettings.Default.PForOptions, kvp =>
			{
				var rt = kvp.Key;
				var conflicts = cgs[kvp.Key];

				// Subgroups share charge and precursor m/z. For example, charge 3 at m/z 750.4567
				// gives 750456 × 100 + 3 = 75045603.
				var rtMap = conflicts.GroupBy(rr =>
				{
					var charge = rr.Charge;
					unchecked
					{
						// Falls back to MonoIsotopicMass when the profile or peak is null;
						// unchecked lets large values wrap rather than throw.
						charge += (int)((rr.ParentIsotopicProfile?.MonoisotopicPeak?.MZ ?? rr.MonoIsotopicMass) * 1000) * 100;

						return charge;
					}
				})
				.ToDictionary(g => g.Key, g => g.ToList());

				foreach (var cg in rtMap)
				{
					// Support for a key sums Score / (1 + (rt − RT)²) over all results with that
					// key. At rt 30, a score of 50 at RT 30 adds 50, and a score of 40 at RT 31
					// adds 20. On a tie the first key encountered wins.
					var key = cg.Value.Select(x => x.LinkedPeptide.ModifiedPeptidePairKey())
									   .OrderByDescending(k => grouped[k].Sum(x => x.Score / (1.0 + Math.Pow(rt - x.BestFragmentRT, 2))))
									   .First();

					foreach (var rr in cg.Value)
					{
						// Net effect of both branches: a decision becomes true exactly when its
						// key equals the winner, and several results may share that key.
						if (decisions[rr])
						{
							if (rr.LinkedPeptide.ModifiedPeptidePairKey() != key)
								decisions[rr] = false;
						}
						else
						{
							if (rr.LinkedPeptide.ModifiedPeptidePairKey() == key)
								decisions[rr] = true;
						}
					}
				}

				// Collected across all subgroups of this RT; with zero accepted the pairwise loop
				// does nothing.
				var accepted = conflicts.Where(x => decisions[x]).ToList();

				if (accepted.Count == 1)
				{
					return;
				}

				// Indexes each accepted result's fragments from the first entry of its
				// RTFragmentMap by monoisotopic mass, with a tolerance of 1e-4.
				var fragmentMaps = accepted.Select(rr =>
														   new HashMassIndex<CrossLinkFragment>(rr.RTFragmentMap.First().Value.Select(f => (f.MonoIsotopicMass, f)), 1e-4))
										   .ToList();

				for (int i = 0; i < accepted.Count - 1; i++)
				{
					for (int j = i + 1; j < accepted.Count; j++)
					{
						// X and Y are the LeftSetDifference counts in each direction between the
						// two fragment indexes.
						var X = fragmentMaps[i].LeftSetDifference(fragmentMaps[j]).Count();
						var Y = fragmentMaps[j].LeftSetDifference(fragmentMaps[i]).Count();

						// A side is weakly distinct with fewer than 2 such fragments or under 33%
						// of its bins; for example, X=5 with 20 bins gives 0.25, so xb is true.
						var xb = X < 2 || X / (double)fragmentMaps[i].BinCount < 0.33;
						var yb = Y < 2 || Y / (double)fragmentMaps[j].BinCount < 0.33;

						// When both sides are weakly distinct, the one with over 10% more support
						// wins. Otherwise the side with at least 2 more distinct fragments wins,
						// and if neither condition holds both are kept.
						if (xb && yb)
						{
							var sistaX = grouped[accepted[i].LinkedPeptide.ModifiedPeptidePairKey()].Sum(x => x.Score / (1.0 + Math.Pow(rt - x.BestFragmentRT, 2)));
							var sistaY = grouped[accepted[j].LinkedPeptide.ModifiedPeptidePairKey()].Sum(y => y.Score / (1.0 + Math.Pow(rt - y.BestFragmentRT, 2)));

							// For example, support 110 against 100 is not strictly above 110, so
							// it falls through to the fragment count.
							if (sistaX > sistaY * 1.1)
								decisions[accepted[j]] = false;
							else if (sistaY > sistaX * 1.1)
								decisions[accepted[i]] = false;
							else
							{
								// q must differ by at least 2; q = 1, 0 or −1 leaves both
								// decisions standing.
								var q = X - Y;

								if (q > 1)
									decisions[accepted[j]] = false;
								else if (q < -1)
									decisions[accepted[i]] = false;
							}
						}
						else if (xb)
						{
							// Only i is weakly distinct, so i is rejected; accepted is fixed, so a
							// result rejected in one pair still takes part in later pairs.
							decisions[accepted[i]] = false;
						}
						else if (yb)
						{
							decisions[accepted[j]] = false;
						}
					}
				}
			});
		}

		ConcurrentDictionary<RunResult, Scores> UpdateInnerProductRelativeShareScores(BackgroundWorker bw,
																 List<RunResult> runResults,
																   ConcurrentDictionary<RunResult, bool> decisions,
																   ConcurrentDictionary<double, List<RunResult>> cgs,
																   ConcurrentDictionary<RunResult, Scores> scores,
																   ParallelOptions po = null)
		{
			po = po ?? GlobalPerformanceSettings.Default.PForOptions;

			// These are raw vectors; the q-values derived from them weight the same entries again
			// below.
			var svMap = ExtractScoreVectors(cgs, po);

			// One weight per vector entry. Each entry is multiplied by weight + (1 − q), so a q of
			// 0 adds a full 1 and a q of 1 leaves only the weight. For example, LinkedScore with
			// weight 0.67 and q 0.2 gets 1.47. Entry 11 is divided by the fragmentation event
			// count.
			var weights = new[]
			{
				0.2,
				0.5,
				0.33,
				0.67,
				0.33,
				1,
				1,
				1,
				1,
				0.75,
				0.85,
				0.67 / Processor.NumberOfFragmentationEvents,
				0.15,
				0.05
			};

			// Every result in runResults gets a q-value row, which the group lookups below rely
			// on.
			var qvMap = CalculateMarginalQValues(bw, runResults, po, svMap, decisions);

			Parallel.ForEach(cgs, po, cg =>
			{
				// The rows line up with cg.Value order, matching the vector indexes used by
				// UpdateScoreResponses.
				var qvalues = cg.Value.Select(x => qvMap[x]).ToArray();
				UpdateScoreResponses(cg.Value.ToArray(), qvalues, weights).ToList();
			});

			return scores;
		}

		public ConcurrentDictionary<RunResult, double[]> ExtractScoreVectors(ConcurrentDictionary<double, List<RunResult>> cgs, ParallelOptions po)
		{
			// Every q-value row passed to ExtractVectors is all zeros, so each factor is (0 + 1 −
			// 0) = 1 and the vectors hold unweighted feature values.
			var svMap = new ConcurrentDictionary<RunResult, double[]>();

			Parallel.ForEach(cgs, po, cg =>
			{
				// One array per group member, sized by ScoreVectorColNames.Length.
				var initVectors = new double[cg.Value.Count][];

				for (int i = 0; i < cg.Value.Count; i++)
					initVectors[i] = new double[ScoreVectorColNames.Length];

				foreach (var (i, scores) in ExtractVectors(cg.Value.ToArray(), initVectors))
				{
					svMap.TryAdd(cg.Value[i], scores);
				}
			});

			return svMap;
		}

		public ConcurrentDictionary<RunResult, double[]> CalculateMarginalQValues(BackgroundWorker bw, List<RunResult> runResults, ParallelOptions po, ConcurrentDictionary<RunResult, double[]> svMap, ConcurrentDictionary<RunResult, bool> decisions)
		{
			// An empty score map yields an empty result.
			if (!svMap.Any())
				return new ConcurrentDictionary<RunResult, double[]>();

			var qvMap = new ConcurrentDictionary<RunResult, double[]>();

			// Each vector entry is handled as its own marginal score, one pass per entry.
			for (int j = 0; j < svMap.First().Value.Length; j++)
			{
				var rrs = runResults;

				// Averages three q-value estimates for entry j: over all results, over currently
				// accepted results, and a local q-value using the decoy flag, with the sum divided
				// by 3.
				var q = Elementwise.Divide(Elementwise.Add(
											Elementwise.Add(
											   FDRReducer.QValues(bw,
																  rrs,
																  x => true,
																  x => 0,
																  x => svMap[x][j],
																  CrimpFDR.HybridDecoySelector,
																  CrimpFDR.FullDecoySelector,
																  po),
											   FDRReducer.QValues(bw,
																  rrs,
																  x => decisions[x],
																  x => 0,
																  x => svMap[x][j],
																  CrimpFDR.HybridDecoySelector,
																  CrimpFDR.FullDecoySelector,
																  po)),
											FDRReducer.LocalQValues(bw,
																	rrs,
																	x => svMap[x][j],
																	x => x.Decoy,
																	po)), 3.0);

				// q[i] is stored for runResults[i], so the list order must match the order of the
				// q array.
				Parallel.For(0, runResults.Count, po, i =>
				{
					var rr = runResults[i];

					var val = qvMap.GetOrAdd(rr, _ => new double[svMap[rr].Length]);

					// Each result has its own array and entries are written one j at a time; the
					// lock guards that array.
					lock (val)
						val[j] = q[i];
				});
			}

			return qvMap;
		}

		public ConcurrentDictionary<RunResult, Scores> CompetitivelyScore(BackgroundWorker bw, ConcurrentDictionary<double, List<RunResult>> cgs, ParallelOptions po = null, ConcurrentDictionary<RunResult, bool> decisions = null)
		{
			po = po ?? GlobalPerformanceSettings.Default.PForOptions;
			var numTasks = cgs.Count;

			var scores = new ConcurrentDictionary<RunResult, Scores>();

			// order by RT to reduce lost locks
			Parallel.ForEach(cgs.Keys.OrderBy(rt => rt).ToList(), po ?? GlobalPerformanceSettings.Default.PForOptions, rt =>
			{
				// Each group is annotated and scored together, giving one Scores object per
				// member.
				var conflicts = cgs[rt].ToArray();

				// The decisions map is passed only when provided; the second scoring in
				// IterativelyEliminate passes null.
				var stage = Processor.SpectrumAnnotator.SetMatchedSpectrum(conflicts, rt, default, true, decisions);
				var scoreMap = Processor.ScoreConflictGroup(stage);

				foreach (var conflict in conflicts)
				{
					scores.TryAdd(conflict, scoreMap[conflict]);
				}
			});

			return scores;
		}

		void UpdateScores(IList<RunResult> set, IDictionary<RunResult, Scores> scores, ParallelOptions po = null)
		{
			po = po ?? GlobalPerformanceSettings.Default.PForOptions;

			Parallel.For(0, set.Count, po, i =>
			{
				var rr = set[i];

				// Each score is the positive part minus the shared part for the same fragment
				// category.
				var pos = scores[rr].Positive;
				var neg = scores[rr].Shared;

				// rescore
				rr.Score = pos.All.Score - neg.All.Score;
				// The same subtraction is repeated for Free, Simple and Linked fragments, for the
				// total and for each of alpha and beta.
				rr.AlphaScore = pos.All.AlphaScore - neg.All.AlphaScore;
				rr.BetaScore = pos.All.BetaScore - neg.All.BetaScore;

				rr.FreeFragsScore = pos.Free.Score - neg.Free.Score;
				rr.FreeFragsAlphaScore = pos.Free.AlphaScore - neg.Free.AlphaScore;
				rr.FreeFragsBetaScore = pos.Free.BetaScore - neg.Free.BetaScore;

				rr.SimpleFragsScore = pos.Simple.Score - neg.Simple.Score;
				rr.SimpleFragsAlphaScore = pos.Simple.AlphaScore - neg.Simple.AlphaScore;
				rr.SimpleFragsBetaScore = pos.Simple.BetaScore - neg.Simple.BetaScore;

				rr.LinkedScore = pos.Linked.Score - neg.Linked.Score;
				rr.LinkedAlphaScore = pos.Linked.AlphaScore - neg.Linked.AlphaScore;
				rr.LinkedBetaScore = pos.Linked.BetaScore - neg.Linked.BetaScore;

				// Dead-end links use the simple-fragment scores as best site; otherwise
				// BestSiteScore keeps only the positive part while the min-half value subtracts
				// the shared part.
				if (rr.LinkedPeptide.Type == CrossLinkType.DeadEnd)
				{
					rr.BestSiteScore = rr.SimpleFragsScore;
					rr.BestSiteMinHalfScore = rr.SimpleFragsAlphaScore;
				}
				else
				{
					rr.BestSiteScore = pos.BestSite.Score;
					rr.BestSiteMinHalfScore = (Math.Min(pos.BestSite.AlphaScore - neg.BestSite.AlphaScore, pos.BestSite.BetaScore - neg.BestSite.BetaScore));
				}

				// For linear or homotypic matches beta copies alpha, so the min(alpha, beta)
				// entries in ExtractVectors equal the alpha value.
				if (rr.LinkedPeptide.BetaPeptide is null || rr.LinkedPeptide.IsHomotypicInterLink)
				{
					rr.BetaScore = rr.AlphaScore;
					rr.FreeFragsBetaScore = rr.FreeFragsAlphaScore;
					rr.SimpleFragsBetaScore = rr.SimpleFragsAlphaScore;
					rr.LinkedBetaScore = rr.LinkedAlphaScore;
				}
			});
		}

		/// <summary>
		/// Turns each group's RelativeShareScore into Score and a normalized share. Results with
		/// equal shares are treated alike.
		/// </summary>
		void SetFinalInnerScores(ConcurrentDictionary<double, List<RunResult>> cgs)
		{
			Parallel.ForEach(cgs, GlobalPerformanceSettings.Default.PForOptions, cg =>
			{
				// Equal shares land in one bin and receive identical values.
				var grouped = cg.Value.GroupBy(x => x.RelativeShareScore)
									  .OrderByDescending(g => g.Key)
									  .ToList();

				// select bins as a result of the inner product similarity score
				var scoreCompl = 1.0 + Math.Max(grouped.Sum(g => Math.Abs(g.Key)), 1.0);
				// For shares 4 and 2, scoreCompl = 1 + 6 = 7 and stepCompl = 4, with both floored
				// at 1 before use.
				var stepCompl = Math.Max(grouped.Max(g => Math.Abs(g.Key)), 1.0);

				foreach (var (gr, i) in grouped.Select((g, i) => (g, i)))
				{
					// The top result gets relShare 1 and specShare 4.0001/7 ≈ 0.571, so Score = 4
					// × 2.571 ≈ 10.29; the second gets 2 × (1 + 0.5 + 0.286) ≈ 3.57.
					var relShare = gr.Key / stepCompl;
					var specShare = (0.0001 + gr.Key) / scoreCompl;

					foreach (var conflict in gr)
					{
						conflict.Score = conflict.RelativeShareScore;
						conflict.RelativeShareScore = relShare;
						conflict.SpectrumShare = specShare;

						// Score must be read from the old share before RelativeShareScore is
						// replaced; calling this again would start from the normalized value.
						conflict.Score *= (1.0 + conflict.RelativeShareScore + conflict.SpectrumShare);

						// rescore accepted peptides
						if (conflict.CrossLinkSites is not null)
						{
							foreach (var site in conflict.CrossLinkSites)
							{
								site.ParentScore = conflict.Score;
							}
						}
					}
				}
			});
		}

		ConcurrentDictionary<RunResult, bool> CompetitivelyLocalizeModifications(BackgroundWorker bw, List<RunResult> runResults)
		{
			var decisions = NewDecisionsMap(runResults);

			// Competition stays within one peptide pair key, so only results of the same pair at
			// the same RT compete.
			ConcurrentDictionary<string, List<RunResult>> upps = runResults.ParallelGroupByToDictionary(rr => rr.LinkedPeptide.UniquePeptidePairKey());

			Parallel.ForEach(upps, GlobalPerformanceSettings.Default.PForOptions, upp =>
			{
				// RT groups with a single member are dropped; results in them keep their initial
				// decision.
				var cgs = new ConcurrentDictionary<double, List<RunResult>>(upp.Value.GroupBy(x => x.BestFragmentRT)
																	.Where(g => g.Count() > 1)
																	.ToDictionary(g => g.Key, g => g.ToList()));
				var rrs = cgs.SelectMany(g => g.Value).ToList();

				if (rrs.Count == 0)
					return;

				// Runs single-threaded inside the parallel loop over pairs. Each result belongs to
				// one pair, so writes to the shared decisions map do not collide across pairs.
				IterativelyEliminate(bw, rrs, decisions, cgs, new ParallelOptions() { MaxDegreeOfParallelism = 1 });
			});

			return decisions;
		}

		public static ConcurrentDictionary<RunResult, bool> NewDecisionsMap(List<RunResult> runResults)
		{
			var decisions = new ConcurrentDictionary<RunResult, bool>();

			Parallel.ForEach(runResults, GlobalPerformanceSettings.Default.PForOptions, rr =>
			{
				// True exactly when DecisionStatus is Accepted; the update path recomputes the
				// same value for a repeated result.
				decisions.AddOrUpdate(rr, rr.DecisionStatus == RunResultDecisionStatus.Accepted, (old, b) => old.DecisionStatus == RunResultDecisionStatus.Accepted);
			});

			return decisions;
		}

		/// <summary>
		/// Same response as UpdateConflictResponses but built from q-weighted vectors. The method
		/// is lazy, so callers force it with ToList.
		/// </summary>
		IEnumerable<(RunResult, double[])> UpdateScoreResponses(RunResult[] conflicts, double[][] qvalues, double[] weights = null)
		{
			var link = new LogLinkFunction();

			foreach (var (i, scores) in ExtractVectors(conflicts, qvalues, weights))
			{
				// The double sum equals the square of the vector's total: a vector of [1, 2] gives
				// 9, and the link is then applied to 10.
				conflicts[i].RelativeShareScore = scores.Sum(x => scores.Sum(y => x * y));
				conflicts[i].RelativeShareScore = link.Function(1.0 + conflicts[i].RelativeShareScore);
				yield return (conflicts[i], scores);
			}
		}

		IEnumerable<(RunResult, double[])> UpdateConflictResponses(IList<RunResult> conflicts)
		{
			// Uses the fixed-coefficient input vectors, which need no q-values.
			var link = new LogLinkFunction();

			foreach (var (i, scores) in ExtractInputVectors(conflicts))
			{
				conflicts[i].RelativeShareScore = scores.Sum(x => scores.Sum(y => x * y));
				conflicts[i].RelativeShareScore = link.Function(1.0 + conflicts[i].RelativeShareScore);
				yield return (conflicts[i], scores);
			}
		}

		/// <summary>
		/// Yields a value per result without writing to RelativeShareScore.
		/// </summary>
		IEnumerable<(RunResult, double, double[])> CalculateConflictResponses(IList<RunResult> conflicts)
		{
			var link = new LogLinkFunction();

			foreach (var (i, scores) in ExtractInputVectors(conflicts))
			{
				var score = scores.Sum(x => scores.Sum(y => x * y));
				score = link.Function(1.0 + conflicts[i].RelativeShareScore);
				yield return (conflicts[i], score, scores);
			}
		}

		IEnumerable<(int, double[])> ExtractInputVectors(ICollection<RunResult> conflicts)
		{
			// Builds 19 entries per result, mixing fixed multipliers with raw alpha, beta and
			// sequence scores.
			var scores = conflicts.Select((x, i) => new[]
			{
				x.PrecursorScore * 50,

				0.15*x.PercentIntensity,
				0.15*x.SpectrumSimilarity,

				0.33*x.Score,
				0.33*x.SimpleFragsScore,
				0.33*x.FreeFragsScore,
				0.33*x.LinkedScore,
				0.33*x.BestSiteScore,

				x.BestSiteMinHalfScore,

				x.AlphaScore,
				x.BetaScore,

				x.SimpleFragsAlphaScore,
				x.SimpleFragsBetaScore,

				x.FreeFragsAlphaScore,
				x.FreeFragsBetaScore,

				x.LinkedAlphaScore,
				x.LinkedBetaScore,

				x.AlphaSequenceScore,
				x.BetaSequenceScore,
			}).ToArray();

			// The check runs when enumeration starts, so the exception surfaces inside the
			// caller's ToList. A negative entry always takes the first message.
			if (scores.Any(s => s.Any(y => y < 0 || double.IsNaN(y) || double.IsInfinity(y))))
			{
				if (scores.Any(s => s.Any(y => y < 0)))
					throw new ArgumentException("Scores vector must be PSD.");
				if (scores.Any(s => s.Any(y => double.IsNaN(y) || double.IsInfinity(y))))
					throw new ArgumentException("Scores vector contains NaN");
				if (scores.Any(s => s.Any(y => double.IsInfinity(y))))
					throw new ArgumentException("Scores vector contains inf");
			}

			foreach (var (x, i) in conflicts.Select((x, i) => (x, i)))
			{
				yield return (i, scores[i]);
			}
		}

		IEnumerable<(int, double[])> ExtractVectors(RunResult[] conflicts, double[][] qvalues, double[] weights = null)
		{
			// With no weights, each factor is 1 − q; the q rows must have at least 14 entries.
			var w = weights ?? new double[15];

			// Entries follow ScoreVectorColNames order, and the min(alpha, beta) entries reward
			// matches supported by both peptides.
			var scores = conflicts.Select((x, i) => new[]
			{
				(w[0]+(1.0-qvalues[i][0]))*x.SpectrumSimilarity,
				(w[1]+(1.0-qvalues[i][1]))*x.SimpleFragsScore,
				(w[2]+(1.0-qvalues[i][2]))*x.FreeFragsScore,
				(w[3]+(1.0-qvalues[i][3]))*x.LinkedScore,
				(w[4]+(1.0-qvalues[i][4]))*x.BestSiteScore,

				(w[5]+(1.0-qvalues[i][5]))*Math.Min(x.AlphaScore, x.BetaScore),
				(w[6]+(1.0-qvalues[i][6]))*Math.Min(x.SimpleFragsAlphaScore, x.SimpleFragsBetaScore),
				(w[7]+(1.0-qvalues[i][7]))*Math.Min(x.FreeFragsAlphaScore, x.FreeFragsBetaScore),
				(w[8]+(1.0-qvalues[i][8]))*Math.Min(x.LinkedAlphaScore, x.LinkedBetaScore),

				(w[9]+(1.0-qvalues[i][9]))*x.BestSiteMinHalfScore,
				(w[10]+(1.0-qvalues[i][10]))*Math.Min(x.AlphaSequenceScore, x.BetaSequenceScore),

				(w[11]+(1.0-qvalues[i][11]))*x.Score,
				(w[12]+(1.0-qvalues[i][12]))*x.PercentIntensity,
				(w[13]+(1.0-qvalues[i][13]))*x.PrecursorScore*100,
			}).ToArray();

			if (scores.Any(s => s.Any(y => y < 0 || double.IsNaN(y) || double.IsInfinity(y))))
			{
				if (scores.Any(s => s.Any(y => y < 0)))
					throw new ArgumentException("Scores vector must be PSD.");
				if (scores.Any(s => s.Any(y => double.IsNaN(y) || double.IsInfinity(y))))
					throw new ArgumentException("Scores vector contains NaN");
				if (scores.Any(s => s.Any(y => double.IsInfinity(y))))
					throw new ArgumentException("Scores vector contains inf");
			}

			foreach (var (x, i) in conflicts.Select((x, i) => (x, i)))
			{
				yield return (i, scores[i]);
			}
		}

		/// <summary>
		/// Single scores are scaled independently; the alpha and beta pairs are scaled jointly
		/// afterwards so the two halves of a result stay comparable.
		/// </summary>
		public static void PercentScaleAllScores(List<RunResult> runResults, ParallelOptions po = null)
		{
			Scale(runResults, rr => rr.Score, (rr, s) => rr.Score = s, po);

			Scale(runResults, rr => rr.BestSiteScore, (rr, s) => rr.BestSiteScore = s, po);
			Scale(runResults, rr => rr.BestSiteMinHalfScore, (rr, s) => rr.BestSiteMinHalfScore = s, po);
			Scale(runResults, rr => rr.FreeFragsScore, (rr, s) => rr.FreeFragsScore = s, po);
			Scale(runResults, rr => rr.LinkedScore, (rr, s) => rr.LinkedScore = s, po);
			Scale(runResults, rr => rr.SimpleFragsScore, (rr, s) => rr.SimpleFragsScore = s, po);

			Scale(runResults, rr => rr.SpectrumSimilarity, (rr, s) => rr.SpectrumSimilarity = s, po);
			Scale(runResults, rr => rr.PercentIntensity, (rr, s) => rr.PercentIntensity = s, po);

			PercentScaleAlphaBetaScores(runResults, po);
		}

		private static void PercentScaleAlphaBetaScores(List<RunResult> rrs, ParallelOptions po = null)
		{
			// An empty list is left as is; a single result gets 100 on every paired score.
			switch (rrs.Count)
			{
				case 0:
					return;
				case 1:
					{
						rrs[0].AlphaScore = 100;
						rrs[0].BetaScore = 100;

						rrs[0].FreeFragsAlphaScore = 100;
						rrs[0].FreeFragsBetaScore = 100;

						rrs[0].LinkedAlphaScore = 100;
						rrs[0].LinkedBetaScore = 100;

						rrs[0].SimpleFragsAlphaScore = 100;
						rrs[0].SimpleFragsBetaScore = 100;

						rrs[0].AlphaSequenceScore = 100;
						rrs[0].BetaSequenceScore = 100;
						return;
					}
				default:
					break;
			}

			var mean = 0.0;
			var meanL = 0.0;

			var meanS = 0.0;
			var meanF = 0.0;

			var meanQ = 0.0;

			var sd = 0.0;
			var sdL = 0.0;

			var sdS = 0.0;
			var sdF = 0.0;

			var sdQ = 0.0;

			// Each family is centered on the mean of its alpha–beta averages and divided by
			// √|mean|; a mean of 25 gives a divisor of 5, so an alpha of 35 becomes 2.
			Parallel.Invoke(() =>
			{
				mean = rrs.Average(x => (x.AlphaScore + x.BetaScore) / 2.0);
				sd = Math.Sqrt(Math.Abs(mean));
			},
							() =>
							{
								meanL = rrs.Average(x => (x.LinkedAlphaScore + x.LinkedBetaScore) / 2.0);
								sdL = Math.Sqrt(Math.Abs(meanL));
							},
							() =>
							{
								meanS = rrs.Average(x => (x.SimpleFragsAlphaScore + x.SimpleFragsBetaScore) / 2.0);
								sdS = Math.Sqrt(Math.Abs(meanS));
							},
							() =>
							{
								meanF = rrs.Average(x => (x.FreeFragsAlphaScore + x.FreeFragsBetaScore) / 2.0);
								sdF = Math.Sqrt(Math.Abs(meanF));
							},
							() =>
							{
								meanQ = rrs.Average(x => (x.AlphaSequenceScore + x.BetaSequenceScore) / 2.0);
								sdQ = Math.Sqrt(Math.Abs(meanQ));
							});

			Parallel.ForEach(rrs, po ?? GlobalPerformanceSettings.Default.PForOptions, rr =>
			{
				// A zero or NaN divisor skips the first stage for that family, and the min–max
				// stage then works on raw values.
				if (!double.IsNaN(sd) && Math.Abs(sd) > 0.0)
				{
					rr.AlphaScore = (rr.AlphaScore - mean) / sd;
					rr.BetaScore = (rr.BetaScore - mean) / sd;
				}

				if (!double.IsNaN(sdL) && Math.Abs(sdL) > 0.0)
				{
					rr.LinkedAlphaScore = (rr.LinkedAlphaScore - meanL) / sdL;
					rr.LinkedBetaScore = (rr.LinkedBetaScore - meanL) / sdL;
				}

				if (!double.IsNaN(sdF) && Math.Abs(sdF) > 0.0)
				{
					rr.FreeFragsAlphaScore = (rr.FreeFragsAlphaScore - meanF) / sdF;
					rr.FreeFragsBetaScore = (rr.FreeFragsBetaScore - meanF) / sdF;
				}

				if (!double.IsNaN(sdS) && Math.Abs(sdS) > 0.0)
				{
					rr.SimpleFragsAlphaScore = (rr.SimpleFragsAlphaScore - meanS) / sdS;
					rr.SimpleFragsBetaScore = (rr.SimpleFragsBetaScore - meanS) / sdS;
				}

				if (!double.IsNaN(sdQ) && Math.Abs(sdQ) > 0.0)
				{
					rr.AlphaSequenceScore = (rr.AlphaSequenceScore - meanQ) / sdQ;
					rr.BetaSequenceScore = (rr.BetaSequenceScore - meanQ) / sdQ;
				}
			});

			var mx = 0.0;
			var mxL = 0.0;
			var mxF = 0.0;
			var mxS = 0.0;
			var mxQ = 0.0;

			var mn = 0.0;
			var mnL = 0.0;
			var mnF = 0.0;
			var mnS = 0.0;
			var mnQ = 0.0;

			// Min and max span both halves, so alpha and beta share one 0–100 range.
			Parallel.Invoke(() => { mx = rrs.Max(x => Math.Max(x.AlphaScore, x.BetaScore)); },
							() => { mxL = rrs.Max(x => Math.Max(x.LinkedAlphaScore, x.LinkedBetaScore)); },
							() => { mxF = rrs.Max(x => Math.Max(x.FreeFragsAlphaScore, x.FreeFragsBetaScore)); },
							() => { mxS = rrs.Max(x => Math.Max(x.SimpleFragsAlphaScore, x.SimpleFragsBetaScore)); },
							() => { mxQ = rrs.Max(x => Math.Max(x.AlphaSequenceScore, x.BetaSequenceScore)); },
							() => { mn = rrs.Min(x => Math.Min(x.AlphaScore, x.BetaScore)); },
							() => { mnL = rrs.Min(x => Math.Min(x.LinkedAlphaScore, x.LinkedBetaScore)); },
							() => { mnF = rrs.Min(x => Math.Min(x.FreeFragsAlphaScore, x.FreeFragsBetaScore)); },
							() => { mnS = rrs.Min(x => Math.Min(x.SimpleFragsAlphaScore, x.SimpleFragsBetaScore)); },
							() => { mnQ = rrs.Min(x => Math.Min(x.AlphaSequenceScore, x.BetaSequenceScore)); });

			// A zero range is widened by one before use.
			Parallel.Invoke(() =>
			{
				(mn, mx) = MinMaxBounds(mn, mx);
			},
							() =>
							{
								(mnS, mxS) = MinMaxBounds(mnS, mxS);
							},
							() =>
							{
								(mnL, mxL) = MinMaxBounds(mnL, mxL);
							},
							() =>
							{
								(mnF, mxF) = MinMaxBounds(mnF, mxF);
							},
							() =>
							{
								(mnQ, mxQ) = MinMaxBounds(mnQ, mxQ);
							});

			Parallel.ForEach(rrs, po ?? GlobalPerformanceSettings.Default.PForOptions, rr =>
			{
				// A range of 2 or less counts as flat and gives every result 100/n. Scores between
				// 20 and 30 with mean 25 standardize to −1 and 1, a range of 2, and are therefore
				// flattened.
				if (Math.Abs(mn - mx) <= 2)
				{
					rr.AlphaScore = 100.0 / rrs.Count;
					rr.BetaScore = 100.0 / rrs.Count;
				}
				else
				{
					rr.AlphaScore = 100.0 * (rr.AlphaScore - mn) / (mx - mn);
					rr.BetaScore = 100.0 * (rr.BetaScore - mn) / (mx - mn);
				}

				if (Math.Abs(mnS - mxS) <= 2)
				{
					rr.SimpleFragsAlphaScore = 100.0 / rrs.Count;
					rr.SimpleFragsBetaScore = 100.0 / rrs.Count;
				}
				else
				{

					rr.SimpleFragsAlphaScore = 100.0 * (rr.SimpleFragsAlphaScore - mnS) / (mxS - mnS);
					rr.SimpleFragsBetaScore = 100.0 * (rr.SimpleFragsBetaScore - mnS) / (mxS - mnS);
				}

				if (Math.Abs(mnF - mxF) <= 2)
				{
					rr.FreeFragsAlphaScore = 100.0 / rrs.Count;
					rr.FreeFragsBetaScore = 100.0 / rrs.Count;
				}
				else
				{
					rr.FreeFragsAlphaScore = 100.0 * (rr.FreeFragsAlphaScore - mnF) / (mxF - mnF);
					rr.FreeFragsBetaScore = 100.0 * (rr.FreeFragsBetaScore - mnF) / (mxF - mnF);
				}

				if (Math.Abs(mnL - mxL) <= 2)
				{
					rr.LinkedAlphaScore = 100.0 / rrs.Count;
					rr.LinkedBetaScore = 100.0 / rrs.Count;
				}
				else
				{
					rr.LinkedAlphaScore = 100.0 * (rr.LinkedAlphaScore - mnL) / (mxL - mnL);
					rr.LinkedBetaScore = 100.0 * (rr.LinkedBetaScore - mnL) / (mxL - mnL);
				}

				// Sequence scores use a 0.01 flatness threshold instead of 2.
				if (Math.Abs(mnQ - mxQ) <= 0.01)
				{
					rr.AlphaSequenceScore = 100.0 / rrs.Count;
					rr.BetaSequenceScore = 100.0 / rrs.Count;
				}
				else
				{
					rr.AlphaSequenceScore = 100.0 * (rr.AlphaSequenceScore - mnQ) / (mxQ - mnQ);
					rr.BetaSequenceScore = 100.0 * (rr.BetaSequenceScore - mnQ) / (mxQ - mnQ);
				}
			});
		}

		private static (double, double) MinMaxBounds(double mn, double mx)
		{
			// Widening a zero range keeps mx − mn non-zero for any later division.
			if (Math.Abs(mx - mn).CompareTo(0) == 0)
				mx += 1;

			return (mn, mx);
		}

		public static void ScaleDimeric<T>(List<T> runResults,
										   Func<T, double> alphaSelector, Func<T, double?> betaSelector,
										   Action<T, double> alphaSetter, Action<T, double> betaSetter,
										   ParallelOptions po = null)
		{
			// Betas that are present get index n + i, so with n = 3 and a beta only on item 1, the
			// pooled indexes are 0, 1, 2 and 4.
			var nonNull = runResults.Select((x, i) => (x, i))
									.Where(t => betaSelector(t.x) != null)
									.Select(t => t.i + runResults.Count)
									.ToList();

			// Alpha and beta values are scaled as one pool, sharing the same mean and range; items
			// without beta keep their beta unchanged.
			Scale(runResults.Select((x, i) => i).Concat(nonNull).ToList(),
							   i => (i >= runResults.Count) ? (betaSelector(runResults[i - runResults.Count]).Value) : alphaSelector(runResults[i]),
							   (i, s) =>
							   {
								   if (i < runResults.Count)
									   alphaSetter(runResults[i], s);
								   else
									   betaSetter(runResults[i - runResults.Count], s);
							   },
							   GlobalPerformanceSettings.Default.PForOptions);
		}

		public static void Scale<T>(List<T> runResults,
									Func<T, double> scoreSelector, Action<T, double> scoreSetter, ParallelOptions po = null)
		{
			// An empty list is left as is; a single item gets 100.
			var c = runResults.Count;

			switch (c)
			{
				case 0:
					return;
				case 1:
					scoreSetter(runResults[0], 100);
					return;
				default:
					break;
			}

			var scores = runResults.Select(x => scoreSelector(x)).ToArray();
			var mean = Measures.Mean(scores);
			// The divisor is √|mean|. A zero, NaN or infinite divisor gives every item 100/n, as
			// does a zero mean.
			var sigma = Math.Sqrt(Math.Abs(mean));

			if (sigma.CompareTo(0) == 0 || double.IsNaN(sigma) || double.IsInfinity(sigma))
			{
				foreach (var rr in runResults)
					scoreSetter(rr, 100.0 / runResults.Count);

				return;
			}

			var std = new double[scores.Length];

			Parallel.For(0, runResults.Count, po ?? GlobalPerformanceSettings.Default.PForOptions, i =>
			{
				var rr = runResults[i];
				std[i] = ((scores[i] - mean) / sigma);
			});

			var mn = Accord.Math.Matrix.Min(std);
			var mx = Accord.Math.Matrix.Max(std);

			// Because the standardization is affine with a positive divisor, the result equals a
			// min–max rescale of the raw scores: 10, 20 and 40 become 0, 33.3 and 100. A flat set
			// of scores gets 100/n.
			if (Math.Abs(mn - mx).CompareTo(0) == 0 || double.IsInfinity(mn - mx) || double.IsNaN(mn - mx))
			{
				foreach (var rr in runResults)
					scoreSetter(rr, 100.0 / runResults.Count);

				return;
			}

			Parallel.For(0, runResults.Count, po ?? GlobalPerformanceSettings.Default.PForOptions, i =>
			{
				var rr = runResults[i];

				scoreSetter(rr, 100.0 * (std[i] - mn) / (mx - mn));
			});
		}

		public static void FindComplementaryMatches(List<RunResult> rrs, ElutionTimeSelector ets)
		{
			// Indexes only cross-linked results by RT, with a bin width of one tenth of the
			// elution width.
			var idx = new HashMassIndex<RunResult>(rrs.Where(rr => rr.LinkedPeptide.Type != CrossLinkType.DeadEnd && rr.LinkedPeptide.Type != CrossLinkType.SelfLinked)
													  .Select(rr => (rr.BestFragmentRT, rr)),
												   ets.ElutionWidth/10.0);

			Parallel.ForEach(rrs, GlobalPerformanceSettings.Default.PForOptions, rr =>
			{
				// Each result gets a fresh copy of its list, so the earlier list objects are never
				// modified.
				rr.ComplementaryRunResults = rr.ComplementaryRunResults != null ? new List<RunResult>(rr.ComplementaryRunResults) : new List<RunResult>();
			});

			Parallel.ForEach(rrs.Where(rr => rr.LinkedPeptide.Type == CrossLinkType.DeadEnd || rr.LinkedPeptide.Type == CrossLinkType.SelfLinked), GlobalPerformanceSettings.Default.PForOptions, rr =>
			{
				// Searches within half an elution width on each side of the dead-end or
				// self-linked result.
				var near = ((MassIndexBase<RunResult>)idx).GetRange(rr.BestFragmentRT - ets.ElutionWidth / 2.0, rr.BestFragmentRT + ets.ElutionWidth / 2.0);

				foreach (var next in near)
				{
					if (rr.LinkedPeptide.Type == CrossLinkType.SelfLinked && next.LinkedPeptide.Type == CrossLinkType.DeadEnd)
						continue;

					// Partners match when either alpha sequence contains the other; the beta check
					// below applies the same test against the partner's beta.
					if (rr.LinkedPeptide.AlphaPeptide.Sequence.Contains(next.LinkedPeptide.AlphaPeptide.Sequence)
						|| next.LinkedPeptide.AlphaPeptide.Sequence.Contains(rr.LinkedPeptide.AlphaPeptide.Sequence))
					{
						rr.ComplementaryRunResults.Add(next);
						// Only the partner's list is locked: it may be shared across threads,
						// while rr's own list is written only by this iteration because the index
						// excludes dead-end and self-linked results.
						lock (next.ComplementaryRunResults) next.ComplementaryRunResults.Add(rr);
					}

					if (next.LinkedPeptide.BetaPeptide is not null)
					{
						if (rr.LinkedPeptide.AlphaPeptide.Sequence.Contains(next.LinkedPeptide.BetaPeptide.Sequence)
							|| next.LinkedPeptide.BetaPeptide.Sequence.Contains(rr.LinkedPeptide.AlphaPeptide.Sequence))
						{
							rr.ComplementaryRunResults.Add(next);
							lock (next.ComplementaryRunResults) next.ComplementaryRunResults.Add(rr);
						}
					}
				}
			});
		}
	}
}
