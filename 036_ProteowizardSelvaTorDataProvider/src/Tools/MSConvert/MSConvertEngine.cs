/*
 * Runs the external msconvert tool to convert mass-spectrometry files and reports which inputs
 * succeeded. Execute turns an MSConvertInput into a command line of quoted input paths, an output
 * folder, a format flag and --filter options, then starts the process through the base engine.
 * Each non-null standard-output line goes to a private tracker, which turns it into a
 * ProgressUpdated event, and is also passed on through OutputReceived. The tracker exists only
 * while a run is in progress, so a second Execute on the same instance throws until the first one
 * returns. After the run, a single matching .mzXML output per input is renamed, and inputs are
 * split into successes and failures.
 */
using SelvaTor.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Proteowizard.SelvaTor.DataProvider.Tools.MSConvert
{
    public class MSConvertEngine : ProcessEngine
    {
        public delegate void MSConvertProgressUpdatedEventHandler(object sender, MSConvertProgressUpdatedEventArgs e);

        /// <summary>
        /// Per-run parsing state; null between runs.
        /// </summary>
        private MSConvertProgressTracker _progressTracker;

        public MSConvertOutput Execute(MSConvertInput input)
        {
            if (input == null)
            {
                throw new ArgumentException("MSConvertInput cannot be null.", nameof(input));
            }

            // Only one run per instance at a time, because the output callbacks share this one
            // tracker.
            if (_progressTracker != null)
            {
                throw new Exception("Instance already has a running process. Unable to execute until the first process completes. Subscribe to the 'ProcessExited' event for info on completion.");
            }

            var filters = GetFilters(input);

            var inputArgs = GetMultipleinputFilesArgs(input.InputFiles);
            var filterArgs = GetMultipleFiltersArgs(filters);
            // With the default input this gives "--mzML", and -z and -g may be appended to it.
            var formatArgs = "--" + input.FileType;

            if (input.ZibSpectralCompression)
            {
                formatArgs += " -z";
            }

            if (input.GZip)
            {
                formatArgs += " -g";
            }

            _progressTracker = new MSConvertProgressTracker(input.InputFiles);
            // The list reference is kept here because the tracker field is cleared before the
            // results are built.
            var failedFiles = _progressTracker.FailedFiles;
            try
            {
                // Example: "a.raw" "b.raw" -o "C:\out" -v --mzML --filter "msLevel true 1"; -v
                // makes the tool print the per-file lines the tracker parses.
                Execute($"{inputArgs} -o {QuoteArgument(input.OutputDirectory)} -v {formatArgs} {filterArgs}");
            }
            catch
            {
                // The tracker is cleared on failure too, so the instance can be used again after
                // the exception is rethrown.
                _progressTracker = null;
                throw;
            }
            _progressTracker = null;

            foreach (var inputFile in input.InputFiles)
            {
                // Example: for input "C:\data\a.raw" this searches the output folder for
                // "a-*.mzXML" and moves a single match to "C:\data\a.mzXML", next to the input. If
                // there are zero or several matches, nothing is moved.
                var convertedFiles = Directory.GetFiles(input.OutputDirectory,
                    $"{Path.GetFileNameWithoutExtension(inputFile)}-*.mzXML", SearchOption.TopDirectoryOnly);
                if (convertedFiles.Length == 1)
                {
                    File.Move(convertedFiles[0], Path.ChangeExtension(inputFile, ".mzXML"));
                }
            }

            // A file counts as failed when the tool printed an error while processing it.
            var successFiles = input.InputFiles.Where(file => !failedFiles.Contains(file)).ToList();

            var output = new MSConvertOutput
            {
                SuccessFiles = successFiles,
                FailedFiles = failedFiles.ToList(),
            };

            return output;
        }

        public event MSConvertProgressUpdatedEventHandler ProgressUpdated;

        public event DataReceivedEventHandler OutputReceived;

        public event DataReceivedEventHandler ErrorReceived;

        private void Execute(string args)
        {
            // The msconvert setting is resolved against this assembly's folder (by default
            // msconvert.exe in "External Libraries"), which is also the working directory.
            var directory = Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSConvertEngine)).Location);

            base.Execute(Path.Combine(directory, Properties.Settings.Default.MSConvertPath), directory, args, OnOutputReceived, OnErrorReceived);
        }

        private void OnProgressUpdated(MSConvertProgressUpdatedEventArgs e)
        {
            ProgressUpdated?.Invoke(this, e);
        }

        private void OnOutputReceived(object sender, DataReceivedEventArgs e)
        {
            // update the progress and pass the output through
            if (e.Data != null)
            {
                // A null Data marks the end of the stream, so only real lines are parsed; every
                // event is still forwarded below.
                var progress = _progressTracker.GetProgressUpdate(e.Data);
                OnProgressUpdated(progress);
            }

            OutputReceived?.Invoke(this, e);
        }

        private void OnErrorReceived(object sender, DataReceivedEventArgs e)
        {
            ErrorReceived?.Invoke(this, e);
        }

        private IList<string> GetFilters(MSConvertInput input)
        {
            var filters = new List<string>();

            // Peak picking is added only when the flag is set and at least one level is given,
            // e.g. levels {1,2} give "peakPicking true [1,2]" and {2} gives "peakPicking true 2".
            if (input.PeakPicking && input.PeakPickingLevels != null && input.PeakPickingLevels.Any())
            {
                var filterLevels = input.PeakPickingLevels.ToList();
                if (filterLevels.Count == 1)
                {
                    filters.Add($"peakPicking true {filterLevels.First()}");
                }
                else
                {
                    filters.Add("peakPicking true [" + string.Join(",", filterLevels) + "]");
                }
            }

            // DataLevels has no null check here, so it must be non-null; an empty list adds no
            // msLevel filter.
            if (input.DataLevels.Any())
            {
                var levels = input.DataLevels.ToList();

                if (levels.Count == 1)
                {
                    filters.Add($"msLevel true {levels.First()}");
                }
                else
                {
                    filters.Add("msLevel true [" + string.Join(",", levels) + "]");
                }
            }

            if (input.MS2Deisotope)
            {
                filters.Add("MS2Deisotope");
            }

            if (input.PrecursorRecalculation)
            {
                filters.Add("precursorRecalculation");
            }

            return filters;
        }

        private string GetMultipleinputFilesArgs(IEnumerable<string> files)
        {
            return string.Join(" ", files.Select(file => QuoteArgument(file)));
        }

        private string GetMultipleFiltersArgs(IEnumerable<string> filters)
        {
            // Each filter is wrapped as --filter "text" and is not escaped with QuoteArgument.
            return string.Join(" ", filters.Select(filter => "--filter \"" + filter + "\""));
        }

        private static string QuoteArgument(string value)
        {
            // Backslashes just before a quote are doubled and the quote is escaped; trailing
            // backslashes are doubled so they don't escape the closing quote. Example: C:\out\
            // becomes "C:\out\\", and null becomes "".
            var escaped = Regex.Replace(value ?? string.Empty, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        private class MSConvertProgressTracker
        {
            /// <summary>
            /// Percent complete per input path, from 0 to 100; the reported progress is the mean of
            /// these values.
            /// </summary>
            private readonly IDictionary<string, double> _fileProgress;
            private string _currentFile;
            private string _currentStep;
            private string _currentMessage;

            /// <summary>
            /// Every file starts at 0%. A duplicate input path makes Dictionary.Add throw, so the
            /// input paths must be distinct.
            /// </summary>
            public MSConvertProgressTracker(IEnumerable<string> files)
            {
                _currentFile = null;
                _currentStep = "Initializing";
                _currentMessage = "Initializing...";
                _fileProgress = new Dictionary<string, double>();
                foreach (var file in files)
                {
                    _fileProgress.Add(file, 0.0);
                }
                FailedFiles = new List<string>();
            }

            public IList<string> FailedFiles { get; }

            public MSConvertProgressUpdatedEventArgs GetProgressUpdate(string data)
            {
                try
                {
                    if (data.StartsWith("processing file: "))
                    {
                        // "processing file: C:\a.raw" gives "C:\a.raw", and this text is then used
                        // as the progress key.
                        _currentFile = Regex.Split(data, ": ")[1];
                        _currentStep = "Processing";
                        _currentMessage = _currentStep + ": " + _currentFile;
                    }
                    else if (data.StartsWith("writing output file:"))
                    {
                        _currentStep = "Writing";
                        _currentMessage = _currentStep + ": " + _currentFile;
                    }
                    else if (Regex.Match(data, @"[0-9]+\/[0-9]+").Success)
                    {
                        // Example: "12/40" gives step 12 and total 40, so the current file is set
                        // to 30.0.
                        var groups = Regex.Match(data,
                            @"(?<step>[0-9\.]+)/(?<total>[0-9\.]+)").Groups;
                        var currentProgress = _fileProgress.Values.Sum();
                        // This uses the average from before this line: once every file is at 100,
                        // further count lines only report Completed.
                        if (currentProgress / _fileProgress.Count == 100)
                        {
                            _currentFile = null;
                            _currentStep = "Completed";
                            _currentMessage = "Completed";
                        }
                        else if (_currentFile != null)
                        {
                            var step = double.Parse(groups["step"].Value);
                            var total = double.Parse(groups["total"].Value);
                            _fileProgress[_currentFile] = 100.0 * step / total;
                        }
                    }
                    else if (data.StartsWith("Error") && _currentFile != null)
                    {
                        // A failed file is counted as 100% so the overall average can still reach
                        // completion.
                        _fileProgress[_currentFile] = 100.0;
                        FailedFiles.Add(_currentFile);
                    }

                    // Example: two files at 30 and 100 give PercentProgress 65.
                    return new MSConvertProgressUpdatedEventArgs
                    {
                        IsIntermediate = false,
                        Message = _currentMessage,
                        PercentProgress = _fileProgress.Values.Sum() / _fileProgress.Count,
                        Step = _currentStep,
                    };
                }
                catch
                {
                    // Any parsing failure, such as a malformed number in a count line, returns a
                    // placeholder at 50% marked intermediate instead of throwing into the output
                    // callback.
                    return new MSConvertProgressUpdatedEventArgs
                    {
                        IsIntermediate = true,
                        Message = "No progress available - please wait",
                        PercentProgress = 50.0,
                        Step = "Converting",
                    };
                }
            }
        }
    }
}
