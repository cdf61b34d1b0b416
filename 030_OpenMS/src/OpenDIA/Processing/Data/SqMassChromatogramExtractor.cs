using System;
using System.Linq;
using SelvaTor.Core.DataProvider.External;
using SelvaTor.Core.Domain;

namespace OpenDIA.Processing.Data {
    internal interface IChromatogramExtractor : IDisposable {
        IIonChromatogram GetChromatogramById(string id);
    }

    internal class SqMassChromatogramExtractor : IChromatogramExtractor {
        private readonly SqMassReader _extractor;
        /// <summary>
        /// The reader is opened here and owned by this instance, so the file stays held until
        /// Dispose is called.
        /// </summary>
        public SqMassChromatogramExtractor(string sqMassFile) { _extractor = new SqMassReader(sqMassFile); }
        /// <summary>
        /// The file holds times in seconds; the chromatogram gives them in minutes, as the results
        /// views and the peak bounds they draw (the *Minutes members) are.
        /// </summary>
        public IIonChromatogram GetChromatogramById(string id) {
            var chromatogram = _extractor.GetChromatogramById(id);
            return chromatogram == null ? null : new IonChromatogram(chromatogram.StartMZ, chromatogram.EndMZ, chromatogram.XValues.Select(t => t / 60.0), chromatogram.YValues) { Title = id };
        }
        /// <summary>
        /// Releases the chromatogram file; call once retrieval is finished.
        /// </summary>
        public void Dispose() { _extractor.Dispose(); }
    }
}
