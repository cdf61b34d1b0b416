/*
 * Opens a chromatogram file with the ProteoWizard reader list, keeps the first data set's run, and
 * builds an id-to-index map at construction. Callers then fetch a chromatogram by id or by index;
 * each one is read with its binary data and returned as an ion chromatogram. Dispose releases the
 * data file and run and clears the map, while the finalizer only clears the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using pwiz.CLI.msdata;

using Chromatogram = pwiz.CLI.msdata.Chromatogram;

namespace Proteowizard.SelvaTor.DataProvider.Utility
{
    public sealed class DirectChromatogramExtractor : IDisposable
    {
        private readonly MSData _dataFile;
        private readonly Run _run;
        private IDictionary<string, int> _idIndexCache;
        private bool disposed;

        public DirectChromatogramExtractor(string chromatogramFile)
        {
            if (!File.Exists(chromatogramFile))
                throw new ArgumentException("File does not exist '" + chromatogramFile + "'.", "chromatogramFile");
            MSDataList msDataList = new MSDataList();
            ReaderList.FullReaderList.read(chromatogramFile, msDataList);
            // Only the first data set the reader returns is used; any others in the file are
            // ignored.
            _dataFile = msDataList[0];
            _run = _dataFile.run;
            _idIndexCache = LoadChromatogramIds(_run);
        }

        ~DirectChromatogramExtractor()
        {
            Dispose(false);
        }

        public IIonChromatogram GetChromatogramById(string id)
        {
            // An id missing from the map throws KeyNotFoundException, and after disposal the map
            // is null.
            return GetChromatogramByIndex(_idIndexCache[id]);
        }

        public IIonChromatogram GetChromatogramByIndex(int index)
        {
            Chromatogram chromatogram = _run.chromatogramList.chromatogram(index, true);
            TimeIntensityPairList pairs = new TimeIntensityPairList();
            chromatogram.getTimeIntensityPairs(ref pairs);
            List<XYPoint> xyPointList = new List<XYPoint>();
            foreach (TimeIntensityPair timeIntensityPair in pairs)
                xyPointList.Add(new XYPoint(timeIntensityPair.time / 60.0, timeIntensityPair.intensity));
            return new IonChromatogram(0.0, 0.0, xyPointList);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The native wrappers are released only on an explicit Dispose, never from the
                // finalizer.
                if (disposing)
                {
                    _dataFile?.Dispose();
                    _run?.Dispose();
                }
                _idIndexCache = null;
                disposed = true;
            }
        }

        private IDictionary<string, int> LoadChromatogramIds(Run run)
        {
            Dictionary<string, int> dictionary = new Dictionary<string, int>();
            int count = run.chromatogramList.size();
            for (int index = 0; index < count; ++index)
            {
                ChromatogramIdentity chromatogramIdentity = run.chromatogramList.chromatogramIdentity(index);
                // If an id appears twice, the first index is kept, and the stored value is the
                // identity's own index rather than the loop counter.
                if (!dictionary.ContainsKey(chromatogramIdentity.id))
                    dictionary.Add(chromatogramIdentity.id, chromatogramIdentity.index);
            }
            return dictionary;
        }
    }
}
