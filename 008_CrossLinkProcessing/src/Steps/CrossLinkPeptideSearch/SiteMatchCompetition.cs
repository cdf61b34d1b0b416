/*
 * Picks winners among competing site matches by marking weaker ones invalid, then returns the
 * winners followed by a few losers. Labeling runs three passes in order: Score plus MinHalfScore,
 * then Score alone, then MinHalfScore alone. Each later pass runs only while more than one match
 * is still valid, so it only breaks ties.
 */
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core.Domain;
using SelvaTor.Processing;
using CrossLink.Core.Domain;

namespace CrossLink.Processing.Steps.CrossLinkPeptideSearch
{
    public class SiteMatchCompetition : ICompetitiveValidator<SiteMatch>
    {
        public MSDataTools Tools { get; }
        
        public SiteMatchCompetition( MSDataTools tools )
        {
            Tools = tools;
        }

        private void CompetitivelyLabelSites( List<SiteMatch> siteMatches )
        {
            // With no valid matches or only one, there is nothing to decide, so the labels stay as
            // they were given.
            if ( !siteMatches.Any() || siteMatches.Count( s => s.IsValid ) < 2 )
                return;

            // The first group in descending key order holds the highest value; combined values 5,
            // 5 and 3 leave only the two 5s valid.
            double bestCombinedScore = siteMatches.GroupBy( s => s.Score + s.MinHalfScore ).OrderByDescending( g => g.Key ).First().Key;

            foreach( var sm in siteMatches )
                if ( sm.Score + sm.MinHalfScore < bestCombinedScore )
                    sm.IsValid = false;

            if ( siteMatches.Count( s => s.IsValid ) > 1 )
            {
                double bestScore = siteMatches.Where( s => s.IsValid ).GroupBy( s => s.Score ).OrderByDescending( g => g.Key ).First().Key;
                foreach( var sm in siteMatches )
                    if ( sm.Score < bestScore )
                        sm.IsValid = false;
            }

            if ( siteMatches.Count( s => s.IsValid ) > 1 )
            {
                double bestMinScore = siteMatches.Where( s => s.IsValid ).GroupBy( s => s.MinHalfScore ).OrderByDescending( g => g.Key ).First().Key;
                foreach( var sm in siteMatches )
                    if ( sm.MinHalfScore < bestMinScore )
                        sm.IsValid = false;
            }
        }

        public IEnumerable<SiteMatch> CompetitivelyFilter( IEnumerable<SiteMatch> knownFeatures )
        {
            List<SiteMatch> sms = knownFeatures.ToList();
            // Labeling changes IsValid on the caller's SiteMatch objects, and because this is an
            // iterator it happens only once enumeration begins.
            CompetitivelyLabelSites( sms );

            foreach( var sm in sms.Where( f => f.IsValid ) )
                yield return sm;

            int i = 0;
            foreach( var sm in sms.Where( f => !f.IsValid ) )
            {
                yield return sm;
                // The counter is checked after each yield, so at most four invalid matches follow
                // the valid ones.
                if ( ++i > 3 )
                    break;
            }        
        }
        
        static private Comparer<MSPeak> PeakMZComparer
        {
            get { return Comparer<MSPeak>.Create( ( a, b ) => a.MZ.CompareTo( b.MZ ) ); }
        }
    }
}
