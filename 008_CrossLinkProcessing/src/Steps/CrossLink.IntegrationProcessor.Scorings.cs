/*
 * Holds one precursor match: a matched template, an XIC peak and the observed and theoretical
 * isotopic profiles. It also holds two score sets, and ToArray flattens them into a feature vector
 * with a peak-fraction term. The RT, mass and charge accessors read straight through to XICPeak,
 * TheoreticProfile and MatchedTemplate, so those must be set before reading them. TheoreticProfile
 * uses an explicitly assigned profile first and otherwise falls back to the template's linked
 * peptide.
 */
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps.Scoring;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CrossLink.Processing.Steps
{
    public class PrecursorMatch
    {
        public PrecursorMatch() { }

        /// <summary>
        /// Assigns each listed property from clone; ObservedProfile is a Dictionary, so both
        /// matches share the same dictionary instance.
        /// </summary>
        public PrecursorMatch(PrecursorMatch clone)
        {
            this.Score = clone.Score;
            this.Q = clone.Q;
            this.MatchedTemplate = clone.MatchedTemplate;
            this.XICPeak = clone.XICPeak;
            this.ObservedProfile = clone.ObservedProfile;
            this.TheoreticProfile = clone.TheoreticProfile;
            this.TemplateFeatureComparison = clone.TemplateFeatureComparison;
            this.Decoy = clone.Decoy;
        }

        public PrecursorMatchScores TemplateFeatureComparison { get; set; }
        public PrecursorMatchScores GradientComparison { get; set; }

        public double Score { get; set; }

        /// <summary>
        /// Counts observed entries at non-negative keys with positive intensity and divides by ten,
        /// e.g. four such peaks give 0.4.
        /// </summary>
        public float PeakFraction => ObservedProfile.Count(kvp => kvp.Key >= 0 && kvp.Value.Intensity > 0)/10f;
        public double Q { get; set; }
        public RunResult MatchedTemplate { get; set; }
        public ChromatographicPeak XICPeak { get; set; }
        public Dictionary<int, MSPeak> ObservedProfile { get; set; }

        private IsotopicProfile _theoreticProfile;

        public IsotopicProfile TheoreticProfile
        {
            // An explicitly set profile wins; otherwise the chain yields the linked peptide's
            // theoretical profile, or null if the template or peptide is missing.
            get
            { return _theoreticProfile ?? MatchedTemplate?.LinkedPeptide?.TheoreticalIsotopicProfile; }
            set => _theoreticProfile = value;
        }
        public bool Decoy { get; set; }

        /// <summary>
        /// Takes the m/z of the first profile entry, or -1 when there is no profile.
        /// </summary>
        public double MonoIsotopicMass => TheoreticProfile?[0].MZ ?? -1;
        public double StartRT => XICPeak.StartRT;
        public double RT => XICPeak.RT;
        public double EndRT => XICPeak.EndRT;
        public int Charge => MatchedTemplate.Charge;

        /// <summary>
        /// Lays out template-feature scores first, then gradient scores, then PeakFraction in the
        /// last slot.
        /// </summary>
        public double[] ToArray()
        {
            var FTU = TemplateFeatureComparison.ToArray();
            var GTU = GradientComparison.ToArray();

            var comparison = new double[FTU.Length + GTU.Length +1];

            // One index walks both score arrays, so GradientComparison must supply at least as
            // many values as TemplateFeatureComparison.
            for (int i = 0; i < FTU.Length; i++)
            {
                comparison[i] = FTU[i];
                comparison[i + FTU.Length] = GTU[i];
            }

            comparison[FTU.Length + GTU.Length] = PeakFraction;

            return comparison;
        }
    }
}
