using System.Collections.Generic;
using System.Linq;
using pwiz.CLI.msdata;
using SelvaTor.Core.Domain;

namespace OpenDIA.Processing.Data {
    /// <summary>
    /// Gives the chromatograms of a .chrom file (OpenSWATH's chromatogram output in mzML form) by
    /// their native ids. The file is read once, when constructed; times are given in minutes, as
    /// the sqMass extractor gives them.
    /// </summary>
    internal class ChromChromatogramExtractor : IChromatogramExtractor {
        private readonly MSDataFile _file;
        private readonly IDictionary<string, int> _indexById = new Dictionary<string, int>();

        public ChromChromatogramExtractor(string chromFile) {
            _file = new MSDataFile(chromFile);
            var list = _file.run.chromatogramList;
            for (var i = 0; i < list.size(); i++) {
                _indexById[list.chromatogramIdentity(i).id] = i;
            }
        }

        public IIonChromatogram GetChromatogramById(string id) {
            if (!_indexById.TryGetValue(id, out var index)) {
                return null;
            }

            var pairs = new TimeIntensityPairList();
            _file.run.chromatogramList.chromatogram(index, true).getTimeIntensityPairs(ref pairs);
            return new IonChromatogram(0, 0, pairs.Select(p => p.time / 60.0), pairs.Select(p => p.intensity)) { Title = id };
        }

        public void Dispose() { _file.Dispose(); }
    }
}
