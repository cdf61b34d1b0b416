/*
 * Runs the MS-GF+ Java tool as external processes. Execute checks that both input files exist,
 * builds the database index for targets and decoys, runs the search into an mzIdentML file and
 * parses that file into an MSGFPlusOutputMZIdentML, deleting the file if it was temporary. Each
 * command first checks the Java version, then passes the heap size and MSGFPlus.jar together with
 * this assembly's folder. Search output is parsed line by line into a tracer that turns per-thread
 * percentages into one overall progress and step, raised through ProgressUpdated; other commands
 * report raw lines only, and error lines go to ErrorReceived.
 */
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using MSGFPlus.Processing.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MSGFPlus.Processing
{
    public class MSGFPlusEngine : ProcessEngine
    {
        #region Static

        /// <summary>
        /// Passed to the mzIdentML parser as the marker that separates decoy entries from target
        /// entries.
        /// </summary>
        public const string DecoyTag = "XXX";
        public const string DecoyDatabaseFileTag = ".revCat";

        /// <summary>
        /// Read from application settings on each access, so a changed setting applies to the next
        /// command.
        /// </summary>
        private static string JavaExe => Properties.Settings.Default.JavaPath;
        /// <summary>
        /// Named without a folder; each command passes the folder holding this assembly along with
        /// it.
        /// </summary>
        private const string MSGFPlusJar = "MSGFPlus.jar";
        /// <summary>
        /// These entry classes are started from the jar with -cp, in place of the jar's default
        /// -jar entry point that the search uses.
        /// </summary>
        private const string BuildSAClass = "edu.ucsd.msjava.msdbsearch.BuildSA";
        private const string MzIDToTsvClass = "edu.ucsd.msjava.ui.MzIDToTsv";

        #endregion

        #region Member Variables

        /// <summary>
        /// Created on the first parsed search line, using the value of Parameters.NumThreads at
        /// that moment. It is never reset, so a later search on the same instance starts from the
        /// earlier flags and percentages.
        /// </summary>
        private MSGFPlusSearchOutputTracer _searchOutputTracer;

        #endregion

        public MSGFPlusEngine()
        {
            // 1440 minutes is 24 hours.
            TimeoutInMinutes = 1440;
            Parameters = new MSGFPlusParameters();
        }

        public MSGFPlusEngine(MSGFPlusParameters parameters) : this()
        {
            // The default constructor runs first, so the timeout is already set; these parameters
            // then replace the default ones.
            Parameters = parameters;
        }

        #region Public Members

        public delegate void MSGFPlusProgressUpdatedEventHandler(object sender,
            MSGFPlusProgressUpdatedEventArgs e);
        /// <summary>
        /// Raised for each non-empty standard output line, before OutputReceived fires for the same
        /// line.
        /// </summary>
        public event MSGFPlusProgressUpdatedEventHandler ProgressUpdated;

        public event DataReceivedEventHandler OutputReceived;

        public event DataReceivedEventHandler ErrorReceived;

        public MSGFPlusParameters Parameters { get; }

        /// <summary>
        /// Sent as -Xmx, which is Java's maximum heap size in megabytes; the default 16384 is 16
        /// GB.
        /// </summary>
        public int JavaRuntimeStackSizeMB { get; set; } = 16384;

        /// <summary>
        /// Throws before any process starts if either input file is missing. The index for both
        /// targets and decoys is rebuilt before every search.
        /// </summary>
        public MSGFPlusOutput Execute(MSGFPlusInput input)
        {
            if (!File.Exists(input.SpectrumFile))
            {
                throw new Exception("Spectrum file not found: " + input.SpectrumFile);
            }

            if (!File.Exists(input.DatabaseFile))
            {
                throw new Exception("Database file not found: " + input.DatabaseFile);
            }

            var useTempMzIDPath = true;

            if (!string.IsNullOrEmpty(input.OutputMzidPath))
            {
                useTempMzIDPath = false;
            }

            // When OutputMzidPath is empty, a GUID-named file is used; GetTempPath ends with a
            // separator, so plain concatenation gives a valid path.
            var mzIdPath = useTempMzIDPath ? Path.GetTempPath() + Guid.NewGuid() + ".mzid" : input.OutputMzidPath;

            // The index has to exist before the search reads the database.
            ExecuteBuildSA(input.DatabaseFile, DatabaseIndexOption.Both);

            ExecuteSearch(input.SpectrumFile, input.DatabaseFile, input.ModificationsFile, mzIdPath);

            // The whole file is read into memory first, and a temporary copy is deleted only after
            // parsing succeeds; a failed delete is ignored.
            var output = new MSGFPlusOutputMZIdentML(File.ReadAllText(mzIdPath), DecoyTag);

            try
            {
                if (useTempMzIDPath && File.Exists(mzIdPath))
                {
                    File.Delete(mzIdPath);
                }
            }
            catch
            {
                // Ignore file delete errors
            }

            return output;
        }

        /// <summary>
        /// Throws JavaRuntimeNotFoundException before starting anything if the detected Java is
        /// older than 9, the first to take --add-opens.
        /// </summary>
        public void ExecuteSearch(string spectrumFilePath, string databaseFilePath, string modificationFilePath, string outputMzIdFilePath)
        {
            CheckJavaVersion();

            const string javaCmd = "--add-opens java.base/java.lang=ALL-UNNAMED -Xmx{0}M -jar {1} -s \"{2}\" -d \"{3}\" -o \"{4}\" {5}";
            // {5} appends every search option from Parameters, for example "-t 20ppm -ti "0,1"
            // -thread 1 ...".
            var processArgs = string.Format(javaCmd, JavaRuntimeStackSizeMB, MSGFPlusJar, spectrumFilePath, databaseFilePath, outputMzIdFilePath, Parameters.ToArgsString());
            // -mod is added only when a modifications file path is given.
            if (!string.IsNullOrEmpty(modificationFilePath))
            {
                processArgs += " -mod \"" + modificationFilePath + "\"";
            }

            Console.WriteLine(@"MSGFPlusEngine[ExecuteSearch]: exec " + processArgs);

            // Search output goes through the tracer-based handler so that overall progress is
            // computed; error lines go to ErrorReceived.
            Execute(JavaExe, Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSGFPlusEngine)).Location), processArgs,
                OnOutputReceivedExecuteSearch, OnErrorReceived);
        }

        public void ExecuteMzIdtoTSV(string mzIdentMLPath, string tsvFilePath, bool showQValues, bool showDecoy, bool unrollSharedPeptides)
        {
            CheckJavaVersion();

            const string javaCmd = "--add-opens java.base/java.lang=ALL-UNNAMED -Xmx{0}M -cp {1} {2} -i \"{3}\" -o \"{4}\" -showQValue {5} -showDecoy {6} -unroll {7}";
            // Each boolean is sent as 1 or 0 for -showQValue, -showDecoy and -unroll.
            var processArgs = string.Format(javaCmd, JavaRuntimeStackSizeMB, MSGFPlusJar, MzIDToTsvClass, mzIdentMLPath, tsvFilePath, Convert.ToInt32(showQValues), Convert.ToInt32(showDecoy), Convert.ToInt32(unrollSharedPeptides));

            Console.WriteLine(@"MSGFPlusEngine[ExecuteMzIdtoTSV]: exec " + processArgs);

            Execute(JavaExe, Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSGFPlusEngine)).Location), processArgs,
                OnOutputReceivedIntermediate, OnErrorReceived);
        }

        public void ExecuteBuildSA(string databaseFilePath, DatabaseIndexOption option)
        {
            CheckJavaVersion();

            const string javaCmd = "--add-opens java.base/java.lang=ALL-UNNAMED -Xmx{0}M -cp {1} {2} -d \"{3}\" -tda {4}";
            // The option's integer goes to -tda: 0 builds the target index only, 1 the decoy index
            // only, 2 both.
            var processArgs = string.Format(javaCmd, JavaRuntimeStackSizeMB, MSGFPlusJar, BuildSAClass, databaseFilePath, (int) option);

            Console.WriteLine(@"MSGFPlusEngine[ExecuteBuildSA]: exec " + processArgs);

            Execute(JavaExe, Path.GetDirectoryName(Assembly.GetAssembly(typeof(MSGFPlusEngine)).Location), processArgs,
                OnOutputReceivedIntermediate, OnErrorReceived);
        }

        #endregion

        #region Event Handlers

        protected virtual void OnProgressUpdated(MSGFPlusProgressUpdatedEventArgs e)
        {
            ProgressUpdated?.Invoke(this, e);
        }

        protected virtual void OnOutputReceived(DataReceivedEventArgs e)
        {
            OutputReceived?.Invoke(this, e);
        }

        protected virtual void OnErrorReceived(DataReceivedEventArgs e)
        {
            ErrorReceived?.Invoke(this, e);
        }

        #endregion

        #region Private Functions

        private void OnOutputReceivedExecuteSearch(object sender, DataReceivedEventArgs e)
        {
            // Empty lines and the null that marks the end of the stream raise nothing.
            if (string.IsNullOrEmpty(e.Data)) return;

            OnProgressUpdated(ParseOutputDataExecuteSearch(e.Data));
            OnOutputReceived(e);
        }

        /// <summary>
        /// This overload is the process callback; the protected overload with one argument raises
        /// the public event.
        /// </summary>
        private void OnErrorReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;

            OnErrorReceived(e);
        }

        private void OnOutputReceivedIntermediate(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Data)) return;

            OnProgressUpdated(ParseOutputIntermediate(e.Data));
            OnOutputReceived(e);
        }

        /// <summary>
        /// Updates the tracer from one search line and returns a snapshot. For example,
        /// "pool-1-thread-3: Database search progress... 42.5% complete" sets thread 3's search
        /// progress to 42.5, and the returned percent and step reflect all threads at that moment.
        /// </summary>
        private MSGFPlusProgressUpdatedEventArgs ParseOutputDataExecuteSearch(string data)
        {
            if (_searchOutputTracer == null)
            {
                _searchOutputTracer = new MSGFPlusSearchOutputTracer(Parameters.NumThreads);
            }

            if (data.StartsWith("pool-"))
            {
                // The thread number is the last hyphen-separated part before the first colon; if
                // that part is not numeric, int.Parse throws.
                int threadNum = int.Parse(data.Split(':')[0].Split('-').Last());

                // Each "finished" message is tested before the progress message of the same phase.
                if (data.Contains("Computing spectral E-values finished"))
                {
                    _searchOutputTracer.ThreadEValueProgress[threadNum] = 100;
                }
                else if (data.Contains("Computing spectral E-values..."))
                {
                    // Only percentages with a decimal point match; a line that does not match
                    // leaves the previous value unchanged.
                    var regex = new Regex(@"pool-\d+-thread-\d+: Computing spectral E-values\.\.\. (?<progress>\d+\.\d+)% complete");
                    var match = regex.Match(data);
                    if (match.Success)
                    {
                        // Invariant culture makes the dot parse as the decimal separator
                        // regardless of the system locale.
                        _searchOutputTracer.ThreadEValueProgress[threadNum] = double.Parse(match.Groups["progress"].Value, CultureInfo.InvariantCulture);
                    }
                }
                else if (data.Contains("Database search finished"))
                {
                    _searchOutputTracer.ThreadSearchProgress[threadNum] = 100;
                }
                else if (data.Contains("Database search progress..."))
                {
                    var regex = new Regex(@"pool-\d+-thread-\d+: Database search progress\.\.\. (?<progress>\d+\.\d+)% complete");
                    var match = regex.Match(data);
                    if (match.Success)
                    {
                        _searchOutputTracer.ThreadSearchProgress[threadNum] = double.Parse(match.Groups["progress"].Value, CultureInfo.InvariantCulture);
                    }
                }
                else if (data.Contains("Preprocessing spectra finished"))
                {
                    // Preprocessing reports no intermediate percentages, so each thread jumps from
                    // 0 to 100.
                    _searchOutputTracer.ThreadPreprocessingProgress[threadNum] = 100;
                }
            }
            else if (data.StartsWith("Reading spectra finished"))
            {
                _searchOutputTracer.ReadingSpectraFinished = true;
            }
            else if (data.StartsWith("Writing results"))
            {
                // This flag is set when the writing message appears, so Step shows "Writing
                // Results" while writing is still running.
                _searchOutputTracer.WritingResultsFinished = true;
            }
            else if (data.StartsWith("MS-GF+ complete"))
            {
                _searchOutputTracer.AllFinished = true;
            }

            // Every search line, recognised or not, returns the current overall progress and step.
            return new MSGFPlusProgressUpdatedEventArgs
            {
                IsIntermediate = false,
                Message = data,
                PercentProgress = _searchOutputTracer.Progress,
                Step = _searchOutputTracer.Step
            };
        }

        /// <summary>
        /// Used for non-search commands, which report no percentage: PercentProgress stays 0 and
        /// Step stays null.
        /// </summary>
        private static MSGFPlusProgressUpdatedEventArgs ParseOutputIntermediate(string data)
        {
            return new MSGFPlusProgressUpdatedEventArgs
            {
                IsIntermediate = true,
                Message = data
            };
        }

        /// <summary>
        /// Compares the detected runtime against 9, since every command passes --add-opens;
        /// versions below it throw.
        /// </summary>
        private static void CheckJavaVersion()
        {
            var required = new Version(9, 0);
            
            if (JavaHelper.JavaRuntimeVersion < required)
            {
                throw new JavaRuntimeNotFoundException("Java version 9 or greater is required. Download and intall the latest Java Runtime Environment 64-bit (JRE) version from https://java.com/en/download/manual.jsp");
            }
        }

        #endregion

        /// <summary>
        /// Collects per-thread phase percentages and global phase flags from search output, and
        /// derives one step name and one overall percentage from them.
        /// </summary>
        private class MSGFPlusSearchOutputTracer
        {
            private readonly int _numThreads;
            public MSGFPlusSearchOutputTracer(int numThreads)
            {
                _numThreads = numThreads;
                ThreadPreprocessingProgress = new Dictionary<int, double>();
                ThreadSearchProgress = new Dictionary<int, double>();
                ThreadEValueProgress = new Dictionary<int, double>();
                // Keys 1 to numThreads match the thread numbers in the log. The indexer setters
                // add any number outside that range as a new key, which is counted in the sums
                // while the divisor stays numThreads.
                for (int i = 1; i <= _numThreads; i++)
                {
                    ThreadPreprocessingProgress.Add(i, 0);
                    ThreadSearchProgress.Add(i, 0);
                    ThreadEValueProgress.Add(i, 0);
                }
            }

            public Dictionary<int, double> ThreadPreprocessingProgress { get; }
            public Dictionary<int, double> ThreadSearchProgress { get; }
            public Dictionary<int, double> ThreadEValueProgress { get; }
            public bool ReadingSpectraFinished { private get; set; }
            public bool WritingResultsFinished { private get; set; }
            public bool AllFinished { private get; set; }

            public string Step
            {
                get
                {
                    // Checked in priority order, so a later phase flag overrides the earlier ones.
                    if (AllFinished) return "Finished";
                    if (WritingResultsFinished) return "Writing Results";
                    if (!ReadingSpectraFinished) return "Reading Spectra";
                    return "Searching Database";
                }
            }

            /// <summary>
            /// The first 5 covers reading spectra, 94 points are weighted 10% preprocessing, 50%
            /// search and 40% E-values, and finishing adds the rest. For example, with 2 threads,
            /// both preprocessed, search at 50 and 50, and E-values at 0, the result is 5 + .94 ×
            /// (10 + 25 + 0) = 37.9.
            /// </summary>
            public double Progress
            {
                get
                {
                    if (AllFinished) return 100;
                    if (WritingResultsFinished) return 99;
                    if (!ReadingSpectraFinished) return 5;
                    var p = 5 +
                            .94 *
                            (.1 * ThreadPreprocessingProgress.Values.Sum() / _numThreads +
                             .5 * ThreadSearchProgress.Values.Sum() / _numThreads +
                             .4 * ThreadEValueProgress.Values.Sum() / _numThreads);
                    // All phases at 100 already give 99, so the cap keeps the total below 100
                    // until AllFinished is set.
                    if (p > 99) p = 99;
                    return p;
                }
            }
        }
    }
}
