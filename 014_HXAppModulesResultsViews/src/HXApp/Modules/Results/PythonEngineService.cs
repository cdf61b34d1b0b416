using System;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Python.Runtime;

namespace HXApp.Modules.Results
{
    /// <summary>
    /// Starts Python in the background when first asked for. Which Python library is loaded comes
    /// from the PythonDLLPath setting, else from the PYTHONNET_PYDLL environment variable (read by
    /// Python.Runtime).
    /// </summary>
    [Export(typeof(IPythonEngine))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PythonEngineService : IPythonEngine
    {
        private volatile bool _isPythonReady;

        public PythonEngineService()
        {
            Task.Run(() => Start());
        }

        public bool IsPythonReady => _isPythonReady;

        /// <summary>
        /// Releases the lock Initialize takes, so worker threads can enter Python with Py.GIL().
        /// A failed start leaves IsPythonReady false.
        /// </summary>
        private void Start()
        {
            try
            {
                if (!PythonEngine.IsInitialized)
                {
                    if (!string.IsNullOrEmpty(Properties.Settings.Default.PythonDLLPath))
                    {
                        Runtime.PythonDLL = Properties.Settings.Default.PythonDLLPath;
                    }

                    PythonEngine.Initialize();
                    PythonEngine.BeginAllowThreads();
                }
                _isPythonReady = true;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Python could not be started: " + e.Message);
            }
        }
    }
}
