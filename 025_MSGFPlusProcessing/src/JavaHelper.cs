using System;
using Microsoft.Win32;
using System.Diagnostics;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// Class to help check whether Java Runtime is installed.
    /// </summary>
    public static class JavaHelper
    {
        /// <summary>
        /// Java runtime version, which is System.Version(0,0,0,0) if java is not installed.
        /// </summary>
        public static Version? JavaRuntimeVersion
        {
            // Registry is tried first and the java command second; a zero version is returned when
            // both fail, so the getter never yields null and a fresh lookup runs on every read.
            get => GetUsingRegistry() ?? GetUsingCmd() ?? new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Gets Java Runtime Version using Registry.
        /// </summary>
        /// <returns>Version, or null if registry not found.</returns>
        internal static Version? GetUsingRegistry()
        {
            RegistryKey localMachine = Registry.LocalMachine;
            try
            {
                // A missing key or value throws a null reference here, and the catch turns that
                // and any parse failure into null.
                Version version = new Version(localMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment").GetValue("CurrentVersion").ToString());
                return version;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets Java Runtime Version, using the java command.
        /// </summary>
        /// <returns>Version, or null of java command not found, or error occured.</returns>
        internal static Version? GetUsingCmd()
        {
            try
            {
                // Java writes its version banner to standard error rather than standard output,
                // hence only stderr is redirected.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = Properties.Settings.Default.JavaPath,
                    Arguments = @" -version",
                    RedirectStandardError = true,
                    UseShellExecute = false
                });
                
                // Takes the third space-separated token of the first line, strips quotes and turns
                // underscores into dots; for example "1.8.0_291" becomes Version 1.8.0.291. A
                // banner with fewer than three tokens or more than four numeric parts throws and
                // falls back to null.
                Version version = new Version(process.StandardError.ReadLine().Split(' ')[2].Replace(@"""", "").Replace("_", "."));
                return version;
            }
            catch
            {
                return null;
            }
        }

    }
    
}
