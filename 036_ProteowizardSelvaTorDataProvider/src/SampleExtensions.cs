/*
 * Returns ProteoWizard's identified file-format name for a sample's path, serialising identify
 * calls across all threads with one shared lock object.
 */
using pwiz.CLI.msdata;
using SelvaTor.Core.Domain;

namespace Proteowizard.SelvaTor.DataProvider
{
    public static class SampleExtensions
    {
        public static readonly object _spinLock = new object();

        public static string ProteoWizardFileType<T>(this T s) where T : ISample
        {
            string identify = null;
            lock (_spinLock)
            {
                identify = pwiz.CLI.msdata.ReaderList.FullReaderList.identify(s.FullPath);
            }

            return identify;
        }
    }
}
