/*
 * Holds one TIC dictionary in memory; IsInCache reports only whether a non-null dictionary was
 * set, and Read returns that same instance, not a copy.
 */
using SelvaTor.Core.Domain;
using System.Collections.Generic;

namespace Proteowizard.SelvaTor.DataProvider
{
    internal class TicCache
    {
        private IDictionary<string, IIonChromatogram> cache;

        public TicCache()
        {

        }

        public void Set(IDictionary<string, IIonChromatogram> tic)
        {
            cache = tic;
        }

        public IDictionary<string, IIonChromatogram> Read()
        {
            return cache;
        }

        public bool IsInCache()
        {
            return cache != null;
        }
    }
}
