using System;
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
        public IIonChromatogram GetChromatogramById(string id) { return _extractor.GetChromatogramById(id); }
        /// <summary>
        /// Releases the chromatogram file; call once retrieval is finished.
        /// </summary>
        public void Dispose() { _extractor.Dispose(); }
    }
}
