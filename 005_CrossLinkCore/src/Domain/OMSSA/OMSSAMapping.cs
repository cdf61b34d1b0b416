using System.Collections.Generic;

namespace CrossLink.Core.Domain.OMSSA
{
    /// <summary>
    /// OMSSA-like scores of one candidate at each retention time: (overall E, alpha E, beta E,
    /// percent of MS2 intensity matched, status).
    /// </summary>
    public class OMSSAMapping
    {
        public Dictionary<double, (double, double, double, double, bool)> BestSiteUnion { get; } = new Dictionary<double, (double, double, double, double, bool)>();
    }
}
