using System;
using System.ComponentModel.Composition;
using pwiz.CLI.msdata;
using SelvaTor.Core;
using SelvaTor.Core.DataProvider;

namespace Proteowizard.SelvaTor.DataProvider
{
    /// <summary>
    /// Opens a data file through ProteoWizard's reader list and hands out the spectrum extractor,
    /// TIC and XIC generators over its run. NonShared: each sample gets its own instance, holding
    /// one open file.
    /// </summary>
    [Export(typeof(IDataProvider))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class PwizDataProvider : IDataProvider
    {
        public const string StaticTypeId = "Proteowizard.SelvaTor.DataProvider";

        private MSData _dataFile;

        public string TypeId => StaticTypeId;

        public string Name => "ProteoWizard";

        public bool IsOpen => _dataFile != null;

        public ISpectrumExtractor SpectrumExtractor { get; private set; }

        public ITicGenerator TicGenerator { get; private set; }

        public IXicGenerator XicGenerator { get; private set; }

        /// <summary>
        /// Reads the file's first data set; a file no reader knows throws.
        /// </summary>
        public void Open(string path)
        {
            Close();

            string fileType;
            lock (SampleExtensions._spinLock)
            {
                fileType = ReaderList.FullReaderList.identify(path);
            }

            if (string.IsNullOrEmpty(fileType))
                throw new ArgumentException("ProteoWizard cannot read '" + path + "'.", nameof(path));

            var msDataList = new MSDataList();
            ReaderList.FullReaderList.read(path, msDataList);
            _dataFile = msDataList[0];

            var extractor = new PwizSpectrumExtractor(_dataFile.run, fileType);
            SpectrumExtractor = extractor;
            TicGenerator = new PwizTicGenerator(_dataFile.run);
            XicGenerator = new PwizXicGenerator(extractor);
        }

        public void Close()
        {
            SpectrumExtractor = null;
            TicGenerator = null;
            XicGenerator = null;
            _dataFile?.Dispose();
            _dataFile = null;
        }
    }
}
