using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace SelvaTor.Core
{
    /// <summary>
    /// Runs an outside program in a working folder and hands on what it writes.
    /// </summary>
    public abstract class ProcessEngine
    {
        /// <summary>
        /// Raised when a run's process has exited.
        /// </summary>
        public event EventHandler ProcessExited;

        /// <summary>
        /// The exit code of the last run.
        /// </summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Runs the program and waits for it; each line of standard output and error goes to the
        /// callbacks as it arrives (a null line marks the end of a stream).
        /// </summary>
        protected void Execute(string fileName, string workingDirectory, string arguments, DataReceivedEventHandler outputReceived, DataReceivedEventHandler errorReceived)
        {
            using (var process = new Process { StartInfo = CreateStartInfo(fileName, workingDirectory, arguments, false) })
            {
                if (outputReceived != null) process.OutputDataReceived += outputReceived;
                if (errorReceived != null) process.ErrorDataReceived += errorReceived;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }

            ProcessExited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs the program with the lines of <paramref name="standardInput"/> on its standard input
        /// and returns all it wrote to standard output and error.
        /// </summary>
        protected void Execute(string fileName, string workingDirectory, string arguments, IEnumerable<string> standardInput, out string output, out string error)
        {
            using (var process = new Process { StartInfo = CreateStartInfo(fileName, workingDirectory, arguments, true) })
            {
                process.Start();
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                if (standardInput != null)
                {
                    foreach (var line in standardInput)
                        process.StandardInput.WriteLine(line);
                }

                process.StandardInput.Close();
                Task.WaitAll(outputTask, errorTask);
                process.WaitForExit();
                ExitCode = process.ExitCode;
                output = outputTask.Result;
                error = errorTask.Result;
            }

            ProcessExited?.Invoke(this, EventArgs.Empty);
        }

        private static ProcessStartInfo CreateStartInfo(string fileName, string workingDirectory, string arguments, bool redirectInput)
        {
            return new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                WorkingDirectory = workingDirectory ?? string.Empty,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = redirectInput
            };
        }
    }
}
