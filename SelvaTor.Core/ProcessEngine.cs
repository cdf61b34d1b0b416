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
        /// How long a run may take; a process still running then is killed and the run throws a
        /// TimeoutException. 0 (the default) waits without limit.
        /// </summary>
        public double TimeoutInMinutes { get; set; }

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
                WaitForExit(process);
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
                WaitForExit(process);
                Task.WaitAll(outputTask, errorTask);
                ExitCode = process.ExitCode;
                output = outputTask.Result;
                error = errorTask.Result;
            }

            ProcessExited?.Invoke(this, EventArgs.Empty);
        }

        private void WaitForExit(Process process)
        {
            if (TimeoutInMinutes <= 0)
            {
                process.WaitForExit();
                return;
            }

            if (!process.WaitForExit((int)Math.Min(int.MaxValue, TimeoutInMinutes * 60000)))
            {
                try
                {
                    process.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It ended meanwhile.
                }

                throw new TimeoutException($"'{process.StartInfo.FileName}' did not finish within {TimeoutInMinutes} minutes.");
            }

            // Waits for the end of the redirected output as well.
            process.WaitForExit();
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
