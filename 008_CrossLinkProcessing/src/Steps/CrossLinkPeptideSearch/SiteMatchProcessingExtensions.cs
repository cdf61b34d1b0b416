/*
 * Builds and scores the evidence for one candidate cross-link site. ConnectEvidenceGraph splits
 * matched fragment features into site-consistent positives and the remaining shared set. The count
 * helpers set H, Ha, Hb and SpecH. ScoreSiteMatch turns both sets into OMSSA expectation scores
 * per chain, averaging in a stricter split for homotypic inter-protein links. AddScoresToMatch
 * then derives the Score and MinHalfScore that SiteMatchCompetition ranks on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Accord.Math;
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Extensions;
using SelvaTor.Core.Indexing;
using SelvaTor.Processing;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public static class SiteMatchProcessingExtensions
    {
        /// <summary>
        /// Each count is one more than the number of bins the fragments' mass/charge pairs fill at
        /// 0.0001 tolerance. Homotypic inter-links scale this by 1.5 and add one: 10 bins gives 11
        /// normally, or (int)(11 * 1.5) + 1 = 17.
        /// </summary>
        public static (int, int, int) CalculateExpectedCounts( this RunResult rr, List<CrossLinkFragment> frags ) 
        {
            int h = 1;
            int ha = 1;
            int hb = 1;
                
            // With no fragments every count is 1, and neither the +1 nor the homotypic scaling
            // below is applied.
            if ( frags == null || !frags.Any() )
                return ( h, ha, hb );

            h = new HashMassIndex<int>( frags.Select( f => ( f.MonoIsotopicMass, f.Charge ) ), 0.0001 ).BinCount;

            ha = new HashMassIndex<int>( frags.GetAlphaFragments().Select( f => ( f.MonoIsotopicMass, f.Charge ) ), 0.0001 ).BinCount;

            // Beta reuses the alpha count when there is no beta chain or the link is homotypic.
            hb = rr.LinkedPeptide.BetaPeptide == null || rr.LinkedPeptide.IsHomotypicInterLink ? ha : new HashMassIndex<int>( frags.GetBetaFragments().Select( f => ( f.MonoIsotopicMass, f.Charge ) ), 0.0001 ).BinCount;

            return rr.LinkedPeptide.IsHomotypicInterLink ?
                ( ( int ) ( ( h + 1 ) * 1.5 ) + 1, ( int ) ( ( ha + 1 ) * 1.5 ) + 1, ( int ) ( ( hb + 1 ) * 1.5 ) + 1 ) :
                ( h + 1, ha + 1, hb + 1 );
        }

        /// <summary>
        /// Only fragments of this match's own linked peptide that are consistent with its site
        /// count toward H, Ha and Hb.
        /// </summary>
        public static void UpdateExpectedCounts( this SiteMatch sm, List<CrossLinkFragment> frags )
        {
            (sm.H, sm.Ha, sm.Hb ) = CalculateExpectedCounts( sm.RunResult, frags.Where( x => x.Precursor == sm.RunResult.LinkedPeptide && x.EvaluateForSite( sm.Site, true ) ).ToList() );
        }
        
        /// <summary>
        /// Only the overall count is kept, as SpecH, and the alpha and beta counts are discarded.
        /// ConnectEvidenceGraph also writes SpecH, so whichever runs last wins.
        /// </summary>
        public static void UpdateSpectrumExpectedCount( this SiteMatch sm, HashSet<FragmentFeature> allMatchedFeatures )
        {
            var (h, _, _) = CalculateExpectedCounts( sm.RunResult, allMatchedFeatures.Select( ff => ff.Fragment ).ToList() );
            sm.SpecH = h;
        }

        public static void ConnectEvidenceGraph( this SiteMatch sm, MSDataTools tools, HashSet<FragmentFeature> features )
        {
            // Positive features are those whose fragment is consistent with the site, and every
            // other feature becomes negative.
            sm.PositiveFeatures = new HashSet<FragmentFeature>( features.Where( ff => ff.Fragment.EvaluateForSite( sm.Site, true ) ) );
            // Positives are indexed by the m/z of their first observed peak, so each one needs at
            // least one observed peak. AssignSharedFeatures receives this index, and its result
            // replaces the negative set.
            var hmi = new HashMassIndex<FragmentFeature>( sm.PositiveFeatures.Select( x => ( x.Observed[ 0 ].MZ, x ) ), 0.0001 );
            sm.NegativeFeatures = new HashSet<FragmentFeature>( features.Where( ff => !sm.PositiveFeatures.Contains( ff ) ) );

            sm.NegativeFeatures = sm.NegativeFeatures.AssignSharedFeatures( hmi, tools );
            
            // For example, 4 positives plus negatives with 3 distinct FeatureKeys gives 4 + 3 + 1
            // = 8.
            sm.SpecH = sm.PositiveFeatures.Count() + sm.NegativeFeatures.DistinctBy( f => f.Fragment.FeatureKey ).Count() + 1;
        }

        public static void ScoreSiteMatch( this SiteMatch sm, MSDataTools tools, int N, IList<MSPeak> peaks, bool mpf, int topPeaksN, int topPeaksL )
        {
            // With no expected fragments the match gets empty scores and AddScoresToMatch is
            // skipped, so Score and MinHalfScore keep their earlier values.
            if ( sm.H == 0 )
            {
                sm.ExpectationScores = new Scores();
                return;
            }

            // A zero chain count falls back to the overall H, which is non-zero past the check
            // above.
            if ( sm.Ha == 0 )
                sm.Ha = sm.H;

            if ( sm.Hb == 0 )
                sm.Hb = sm.H;

            (HashSet<FragmentFeature> pafs, HashSet<FragmentFeature> nafs, HashSet<FragmentFeature> pbfs, HashSet<FragmentFeature> nbfs) = ExtractPeptideFeatureSets( sm );

            var ( n, l ) = ( topPeaksN, topPeaksL );
            
            // Positive sets are scored with the top-peak window (n, l) against H, Ha and Hb.
            // Shared sets use the overload without that window and take SpecH for all three.
            sm.ExpectationScores = new Scores
            {
                Positive = new Scores.ScoresComponent
                {
                    All = new Scores.CrossLinkExpectationScores
                    {
                        E = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, sm.PositiveFeatures, mpf, n, l, N, sm.H ),
                        Ea = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, pafs, mpf, n, l, N, sm.Ha ),
                        Eb = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, pbfs, mpf, n, l, N, sm.Hb ),
                    },
                },
                Shared = new Scores.ScoresComponent
                {
                    All = new Scores.CrossLinkExpectationScores
                    {
                        E = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, sm.NegativeFeatures, mpf, N, sm.SpecH ),
                        Ea = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, nafs, mpf, N, sm.SpecH ),
                        Eb = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, nbfs, mpf, N, sm.SpecH ),
                    }
                }
            };

            // Only links that are both inter-protein and homotypic have their overall and alpha
            // scores averaged with the stricter split.
            if ( sm.RunResult.LinkedPeptide.InterProteinStatus && sm.RunResult.LinkedPeptide.IsHomotypicInterLink )
                AdjustObligateInterScores( sm, tools, peaks, mpf, topPeaksN, topPeaksL, N );
            
            // This must follow the adjustment so that Score and MinHalfScore reflect the averaged
            // values.
            sm.AddScoresToMatch();
        }

        public static (HashSet<FragmentFeature> pafs, HashSet<FragmentFeature> nafs, HashSet<FragmentFeature> pbfs, HashSet<FragmentFeature> nbfs) ExtractPeptideFeatureSets( this SiteMatch sm )
        {
            var pafs = new HashSet<FragmentFeature>( sm.PositiveFeatures.GetAlphaFragments() );
            var nafs = new HashSet<FragmentFeature>( sm.NegativeFeatures.GetAlphaFragments() );

            HashSet<FragmentFeature> pbfs;
            HashSet<FragmentFeature> nbfs;
            // The beta sets alias the alpha ones when there is no beta chain or both chains have
            // the same sequence and modified sequence. Otherwise they are split from the alpha sets.
            if ( sm.RunResult.LinkedPeptide.BetaPeptide == null || ( sm.RunResult.LinkedPeptide.AlphaPeptide.Sequence == sm.RunResult.LinkedPeptide.BetaPeptide.Sequence && sm.RunResult.LinkedPeptide.AlphaPeptide.ModifiedSequence == sm.RunResult.LinkedPeptide.BetaPeptide.ModifiedSequence ) )
                (pbfs, nbfs) = (pafs, nafs);
            else
            {
                pbfs = new HashSet<FragmentFeature>( sm.PositiveFeatures.GetBetaFragments() );
                nbfs = new HashSet<FragmentFeature>( sm.NegativeFeatures.GetBetaFragments() );
            }

            return (pafs, nafs, pbfs, nbfs);
        }
        
        /// <summary>
        /// Builds one row per item and one column per selector, then divides each entry by its
        /// column's sum of absolute values, keeping the sign: a column of -2 and 6 becomes -0.25
        /// and 0.75. An all-zero column yields NaN.
        /// </summary>
        public static double[][] SelectRelativeExpectations( this IEnumerable<SiteMatch> rtItems, params Func<SiteMatch, double>[] scoreSelectors )
        {
            var a = rtItems.ToList().Select( c => scoreSelectors.Select( ss => ss.Invoke( c ) ).ToArray() ).ToArray();

            var a_ = a.Select( row => row.Abs() ).ToArray();

            double[] colSums = null;
            for( int i = 0; i < a.Length; i++ )
            {
                // The sums are sized from the first row; with no items colSums stays null and the
                // result is an empty array.
                if ( colSums == null )
                    colSums = new double[ a[ i ].Length ];
                colSums = colSums.AddSIMD( a_[ i ] );
            }

            return a.Select( row => row.Divide( colSums ) ).ToArray();   
        }
        
        /// <summary>
        /// Applies the same column normalization as the SiteMatch overload, but to cross-link
        /// sites.
        /// </summary>
        public static double[][] SelectRelativeExpectations( this IEnumerable<CrossLinkSite> rtItems, params Func<CrossLinkSite, double>[] scoreSelectors )
        {
            var a = rtItems.ToList().Select( c => scoreSelectors.Select( ss => ss.Invoke( c ) ).ToArray() ).ToArray();

            var a_ = a.Select( row => row.Abs() ).ToArray();

            double[] colSums = null;
            for( int i = 0; i < a.Length; i++ )
            {
                if ( colSums == null )
                    colSums = new double[ a[ i ].Length ];
                colSums = colSums.AddSIMD( a_[ i ] );
            }

            return a.Select( row => row.Divide( colSums ) ).ToArray();   
        }
        
        public static void AddScoresToMatch( this SiteMatch sm )
        {
            sm.PositiveScore = sm.ExpectationScores.Positive.All.Score;
            sm.NegativeScore = sm.ExpectationScores.Shared.All.Score;
            sm.MinHalfPositiveScore = sm.ExpectationScores.Positive.All.MinPeptideScore;
            sm.MinHalfNegativeScore = sm.ExpectationScores.Shared.All.MinPeptideScore;
            // Both differences are positive minus shared, so shared evidence lowers the score, and
            // MinHalfScore uses each component's MinPeptideScore.
            sm.MinHalfScore = sm.MinHalfPositiveScore - sm.MinHalfNegativeScore;
            sm.Score = sm.PositiveScore - sm.NegativeScore;
        }

        private static void AdjustObligateInterScores( this SiteMatch sm, MSDataTools tools, IList<MSPeak> peaks, bool mpf, int topPeaksN, int topPeaksL, int N )
        {
            var ( n, l ) = ( topPeaksN, topPeaksL );

            // The features are re-split with EvaluateForSite in its false mode: positives that
            // fail it move into the shared set along with all existing negatives.
            var lpfs = new HashSet<FragmentFeature>( sm.PositiveFeatures.Where( ff => ff.Fragment.EvaluateForSite( sm.Site, false ) ) );
            var lnfs = new HashSet<FragmentFeature>( sm.PositiveFeatures.Where( ff => !ff.Fragment.EvaluateForSite( sm.Site, false ) ).Concat( sm.NegativeFeatures ) );

            var lpafs = new HashSet<FragmentFeature>( lpfs.GetAlphaFragments() );
            var lnafs = new HashSet<FragmentFeature>( lnfs.GetAlphaFragments() );

            var lpbfs = new HashSet<FragmentFeature>( lpfs.GetBetaFragments() );
            var lnbfs = new HashSet<FragmentFeature>( lnfs.GetBetaFragments() );

            // Unlike the first pass, the shared sets here are scored with the top-peak window and
            // against H, Ha and Hb instead of SpecH.
            var ls = new Scores
            {
                Positive = new Scores.ScoresComponent
                {
                    All = new Scores.CrossLinkExpectationScores
                    {
                        E = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lpfs, mpf, n, l, N, sm.H ),
                        Ea = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lpafs, mpf, n, l, N, sm.Ha ),
                        Eb = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lpbfs, mpf, n, l, N, sm.Hb ),
                    }
                },
                Shared = new Scores.ScoresComponent
                {
                    All = new Scores.CrossLinkExpectationScores
                    {
                        E = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lnfs, mpf, n, l, N, sm.H ),
                        Ea = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lnafs, mpf, n, l, N, sm.Ha ),
                        Eb = OMSSAScorer.ScoreUniqueMonoisotopicPeaks( tools, peaks, lnbfs, mpf, n, l, N, sm.Hb ),
                    }
                }
            };
            
            sm.ExpectationScores.Positive.All.E += ls.Positive.All.E;
            sm.ExpectationScores.Shared.All.E += ls.Shared.All.E;
            sm.ExpectationScores.Positive.All.Ea += ls.Positive.All.Ea;
            sm.ExpectationScores.Shared.All.Ea += ls.Shared.All.Ea;

            // The overall and alpha scores become the mean of the two passes, so 10 and 6 give 8.
            sm.ExpectationScores.Positive.All.E /= 2;
            sm.ExpectationScores.Shared.All.E /= 2;
            sm.ExpectationScores.Positive.All.Ea /= 2;
            sm.ExpectationScores.Shared.All.Ea /= 2;

            // Beta is set to the averaged alpha score in both the positive and shared components.
            sm.ExpectationScores.Positive.All.Eb = sm.ExpectationScores.Positive.All.Ea;
            sm.ExpectationScores.Shared.All.Eb = sm.ExpectationScores.Shared.All.Ea;
        }
    }
}
