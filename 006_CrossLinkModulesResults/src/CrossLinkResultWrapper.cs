/*
 * Wraps one RunResult for display, flattening its nested linked-peptide data into read-only
 * properties. Each property is recomputed from the wrapped RunResult on every read and nothing is
 * cached, so DataChanged is what makes bindings read them again after the result changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CrossLink.Core.Domain;
using CrossLink.Core.Helpers;
using SelvaTor.Core;

namespace CrossLink.Modules.Results
{
	public class CrossLinkResultWrapper : ViewModelBase
	{
		public CrossLinkResultWrapper(RunResult runResult)
		{
			RunResult = runResult;
		}

		public RunResult RunResult { get; }

		public bool IsCrossLinked => RunResult.LinkedPeptide.IsCrosslinked;

		public RunResultDecisionStatus DecisionStatus => RunResult.DecisionStatus;

		public double Score => RunResult.Score;

		public double ProbablisticScore => RunResult.ProbabilisticScore;

		/// <summary>
		/// The negative natural log turns a probability into a score that grows as the probability
		/// falls: 0.01 gives about 4.61, and 0.1 gives about 2.30.
		/// </summary>
		public double AlphaScore => -1.0 * Math.Log(RunResult.ProbabilisticScoreAlpha);

		public double BetaScore => -1.0 * Math.Log(RunResult.ProbabilisticScoreBeta);

		/// <summary>
		/// Dividing the smaller score by the larger makes the alpha/beta order irrelevant; with the
		/// values above the ratio is 2.30 / 4.61 = 0.5.
		/// </summary>
		public double ScoreAlphaBetaRatio => Math.Min(AlphaScore, BetaScore) / Math.Max(AlphaScore, BetaScore);

		public double PercentIntensity => RunResult.PercentIntensity;

		public double RetentionTime => RunResult.RT;

		public double MonoIsotopicMass => RunResult.LinkedPeptide.MonoIsotopicMass;

		public double Charge => RunResult.LinkedPeptide.Charge;

		public string AlphaProteinName => RunResult.LinkedPeptide.AlphaPeptide.Protein != null ? RunResult.LinkedPeptide.AlphaPeptide.Protein.Name : string.Empty;

		public string AlphaStartStop =>
			RunResult.LinkedPeptide.AlphaPeptide != null
				? RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStart + "-" +
				  RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStop
				: string.Empty;

		public string AlphaPeptideSequenceAttributed => SequenceModificationsHelper.HighlightAminoAcidModifications(RunResult.LinkedPeptide.AlphaPeptide);

		public string BetaPeptideSequenceAttributed => SequenceModificationsHelper.HighlightAminoAcidModifications(RunResult.LinkedPeptide.BetaPeptide);

		public string BetaStartStop =>
			RunResult.LinkedPeptide.BetaPeptide != null
				? RunResult.LinkedPeptide.BetaPeptide.AminoAcidStart + "-" +
				  RunResult.LinkedPeptide.BetaPeptide.AminoAcidStop
				: string.Empty;

		/// <summary>
		/// Empty when the beta peptide or its protein is null.
		/// </summary>
		public string BetaProteinName => RunResult.LinkedPeptide.BetaPeptide?.Protein != null ? RunResult.LinkedPeptide.BetaPeptide.Protein.Name : string.Empty;

		public CrossLinkType Type => RunResult.LinkedPeptide.Type;

		public string MassModificationName => RunResult.LinkedPeptide.MassModificationsStringRepresentation;

		public bool? InterProteinStatus => RunResult.InterProteinStatus;

		/// <summary>
		/// Ordered by ascending Impact; a null flag collection yields an empty list rather than
		/// null.
		/// </summary>
		public IEnumerable<AssessmentFlag> AssessmentFlags =>
			RunResult.AssessmentFlags != null
				? RunResult.AssessmentFlags.OrderBy(item => item.Impact)
				: new List<AssessmentFlag>();

		public void DataChanged()
		{
			// An empty property name is the INotifyPropertyChanged signal that every property
			// changed.
			NotifyPropertyChanged(string.Empty);
		}
	}
}
