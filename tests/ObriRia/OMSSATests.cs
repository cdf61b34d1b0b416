/*
 * Checks OMSSAAlgorithm.EScore against fixed values: the score for three matches among five
 * candidates, with and without major-peak filtering, and the candidate count returned when nothing
 * matches.
 */
using ObriRia.Processing.Algorithms;
using Xunit;

namespace SelvaTor.Tests.ObriRia
{
    public class OMSSATests
    {
        // t = 0.5, h = 10, v = 10, m = 1000 give mu = 0.1 expected chance matches.
        [Theory]
        [InlineData(false, 0.0038651)]
        [InlineData(true, 0.0856950)]
        public void EValueOfThreeMatchesAmongFiveCandidates(bool majorPeakFiltering, double expected)
        {
            Assert.Equal(expected, OMSSAAlgorithm.EScore(majorPeakFiltering, 5, 3, 10, 3, 10, 0.5, 1000), 6);
        }

        [Fact]
        public void NoMatchGivesTheCandidateCount()
        {
            Assert.Equal(5, OMSSAAlgorithm.EScore(false, 5, 0, 10, 3, 10, 0.5, 1000));
        }
    }
}
