using System;
using System.Collections.Generic;

namespace Proteowizard.SelvaTor.DataProvider.Tools.MSConvert
{
    // This is just a wrapper class for the MSConvert command-line utility. 
    // It encapsulates some of the arguments that a user would supply
    // to the MSConvert command-line utility. 
    // See http://proteowizard.sourceforge.net/doc_users/msconvert.html
    public class MSConvertInput
    {
        public MSConvertInput()
        {
            // The defaults give mzML output with no filters or compression, written to the user's
            // profile folder.
            FileType = "mzML";
            PeakPicking = false;
            MS2Deisotope = false;
            PrecursorRecalculation = false;
            GZip = false;
            ZibSpectralCompression = false;
            DataLevels = new List<int>();
            PeakPickingLevels = new List<int>();
            OutputDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }

        public string FileType { get; set; }
        public IEnumerable<int> DataLevels { get; set; }
        public bool MS2Deisotope { get; set; }
        public bool PrecursorRecalculation { get; set; }
        public bool PeakPicking { get; set; }
        public bool GZip { get; set; }
        public bool ZibSpectralCompression { get; set; }
        public IEnumerable<int> PeakPickingLevels { get; set; }

        /// <summary>
        /// InputFiles has no default and must be set before Execute, because enumerating null
        /// throws.
        /// </summary>
        public IEnumerable<string> InputFiles { get; set; }
        public string OutputDirectory { get; set; }
    }
}
