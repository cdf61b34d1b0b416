/*
 * Runs PyMOL as a separate process and controls it through its standard input. The public methods
 * turn loading, selection and coloring requests into PyMOL command text and append it to a shared
 * buffer. A 50 ms timer sends that buffer to the process as one line and then empties it. Output
 * and error lines from the process are gathered in a second buffer, which CustomCommand polls to
 * return a command's output. Start must be called before anything is sent. When the process exits,
 * a MolecularViewerClosedEvent is published and the timer is stopped.
 */
namespace ObriRia.Modules.MolecularViewer.Viewers
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Permissions;
    using System.Text;
    using System.Threading;
    using System.Timers;
    using SelvaTor.Core;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Win32;
    using Timer = System.Timers.Timer;

    internal class PymolModulecularViewerHandle : IMolecularViewerHandle
    {
        /// <summary>
        /// Static, so every instance shares this one lock. It guards commandPayload and the reads
        /// of _dataReceived.
        /// </summary>
        private static readonly object _threadLock = new object();

        private readonly IEventAggregator _eventAggregator;

        private readonly string _pathToPymol;

        /// <summary>
        /// Commands waiting to be sent, each ending in ';'. OnCommand writes the whole buffer at
        /// once and then clears it, so several queued commands reach PyMOL as a single line.
        /// </summary>
        private readonly StringBuilder commandPayload;

        private readonly Timer commandTimer;

        private readonly string initialPdbPath;

        private readonly string initialPdbCode;

        /// <summary>
        /// Collects stdout and stderr lines from PyMOL with no separators between them.
        /// CustomCommand compares its length before and after a command to cut out the new output.
        /// </summary>
        private readonly StringBuilder _dataReceived;

        /// <summary>
        /// Non-null only between the end of LaunchPymol and StopPymolIfRunning. IsConnected and
        /// OnCommand rely on this.
        /// </summary>
        private StreamWriter pymolCommandWriter;

        private Process pymol;

        private bool _waitingForMessage;

        private bool _runEmbedded;

        /// <summary>
        /// Names of selections made by the FindAndSelectSequence methods, so that
        /// ClearAllSelections can delete them.
        /// </summary>
        private readonly IList<string> lastSelectedPeptides = new List<string>();

        public PymolModulecularViewerHandle(IEventAggregator eventAggregator, bool runEmbeded, string path)
        {
            this._eventAggregator = eventAggregator;
            this._pathToPymol = path;
            this._runEmbedded = runEmbeded;

            this.lastSelectedPeptides = new List<string>();
            this.commandPayload = new StringBuilder();
            this._dataReceived = new StringBuilder();

            // The timer fires every 50 ms on a thread-pool thread. It is not enabled here, only in
            // LaunchPymol and when output arrives, so commands queued before Start wait in the
            // buffer.
            this.commandTimer = new Timer(50d);
            this.commandTimer.Elapsed += this.OnCommand;
        }

        /// <summary>
        /// The initial paths and PDB code are only used by InitializePymol once the process has
        /// started. pdbPath may list several files separated by ';'.
        /// </summary>
        public PymolModulecularViewerHandle(IEventAggregator eventAggregator, bool runEmbeded, string path, string pdbPath, string pdbCode)
            : this(eventAggregator, runEmbeded, path)
        {
            this.initialPdbPath = pdbPath;
            this.initialPdbCode = pdbCode;
        }

        #region Destructor

        /// <summary>
        /// Makes sure the external process is closed or killed when the handle is finalized without
        /// Close having been called.
        /// </summary>
        ~PymolModulecularViewerHandle()
        {
            this.StopPymolIfRunning();
        }
        #endregion

        #region Public Properties

        public bool IsConnected
        {
            get
            {
                return this.pymolCommandWriter != null;
            }
        }

        public bool IsRunning
        {
            get
            {
                return this.pymol != null && !this.pymol.HasExited;
            }
        }

        public MolecularViewerType Type
        {
            get
            {
                return MolecularViewerType.PyMOL;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Search for PyMOL.exe in the usual install folders and in the Registry if necessary
        /// </summary>
        /// <returns>Return full path to PyMOL if it exists or return null if cannot find PyMOL</returns>
        public static string FindPymolPath()
        {
            // A PyMOLPath stored in the settings wins, but only if the file still exists.
            // Otherwise the common install folders are tried, then the registry, and null means
            // nothing was found.
            if (File.Exists(Properties.Settings.Default.PyMOLPath))
            {
                return Properties.Settings.Default.PyMOLPath;
            }

            var result = FindPymolDefaultPath();

            if (result != null)
            {
                return result;
            }

            return FindPymolInRegistry();
        }

        private static string FindPymolDefaultPath()
        {
            const string Name = "PyMOLWin.exe";
            var possiblePymolInstallDirectories = new string[]
            {
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Schrodinger",
                    "PyMOL2",
                    Name),
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Schrodinger",
                    "PyMOL",
                    Name),
                Path.Combine(
                    Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"),
                    "PyMOL2",
                    Name),
                Path.Combine(
                    Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%"),
                    "PyMOL",
                    Name),
                @"C:\ProgramData\PyMOL\PyMOLWin.exe",
                @"C:\ProgramData\PyMOL2\PyMOLWin.exe"
            };

            // The candidates are checked in array order and the first existing file is returned,
            // so the PyMOL2 folders are preferred over the PyMOL ones at each location.
            foreach (var path in possiblePymolInstallDirectories)
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        private static string FindPymolInRegistry()
        {
            try
            {
                // check for permission to registry
                var registryPermission = new RegistryPermission(RegistryPermissionAccess.Read, @"HKEY_CLASSES_ROOT");
                // If the caller may not read HKEY_CLASSES_ROOT, Demand throws SecurityException
                // and the search gives up with null.
                registryPermission.Demand();
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }

            // Get pdbfile's execution command that was registered in the Windows Registry by PyMOL
            var result =
                (string)
                    Microsoft.Win32.Registry.GetValue(
                        @"HKEY_CLASSES_ROOT\\pdbfile\\Shell\\open\\command",
                        string.Empty,
                        string.Empty);
            // The 'pdbfile' open command is tried first and the 'PDB.File' one second. A value is
            // accepted only if it mentions PyMOL, so another program registered for .pdb files is
            // ignored.
            if (string.IsNullOrEmpty(result) || !result.Contains("PyMOL"))
            {
                result =
                    (string)
                        Microsoft.Win32.Registry.GetValue(
                            @"HKEY_CLASSES_ROOT\\PDB.File\\Shell\\open\\command",
                            string.Empty,
                            string.Empty);
            }

            if (string.IsNullOrEmpty(result) || !result.Contains("PyMOL"))
            {
                return null;
            }

            // Splitting on the quote character returns the text inside the first pair of quotes.
            // For example, '"C:\X\PyMOLWin.exe" "%1"' gives C:\X\PyMOLWin.exe. If the command has
            // no quotes, the index is out of range and the catch returns null.
            try
            {
                // Extract the full path of PyMOL.exe from the command
                return result.Split(new[] { '"' })[1];
            }
            catch
            {
                return null;
            }
        }

        public void Start()
        {
            this.LaunchPymol();
        }

        /// <summary>
        /// Run PyMOL's command
        /// </summary>
        /// <param name="command">Custom PyMOL's command</param>
        /// <param name="waitForMessage">True to return PyMOL's output after waiting until the timeout passes, false to return an empty string right away</param>
        /// <param name="timeout">Maximum time to wait for PyMOL's output</param>
        /// <returns>Return PyMOL's output. Return an empty string if waitForMessage is false</returns>
        public string CustomCommand(string command, bool waitForMessage, TimeSpan timeout)
        {
            // The command is only queued here. It reaches PyMOL on the next timer tick, within
            // about 50 ms, so the timeout has to cover that delay as well as PyMOL's reply.
            this.QueuePymolCommand(command);
            var result = string.Empty;

            // Nothing else in this class clears _waitingForMessage. When waiting is requested, the
            // loop below therefore polls every 10 ms for the full timeout and keeps the latest
            // snapshot of the buffer.
            this._waitingForMessage = true;

            if (waitForMessage)
            {
                string messageBefore;
                lock (_threadLock)
                {
                    messageBefore = this._dataReceived.ToString();
                }

                DateTime begin = DateTime.Now;
                while (this._waitingForMessage && (DateTime.Now - begin < timeout))
                {
                    lock (_threadLock)
                    {
                        result = this._dataReceived.ToString();
                    }

                    Thread.Sleep(10);
                }

                // Output from before the command is cut off, but the cut starts one character
                // early. For example, if the buffer held 10 characters before, the result starts
                // at index 9. If the buffer was empty before, the whole buffer is returned.
                if (!string.IsNullOrEmpty(messageBefore))
                {
                    result = result.Substring(Math.Max(0, messageBefore.Length - 1));
                }
            }

            this._waitingForMessage = false;
            return result;
        }

        public void OpenFile(string file)
        {
            this.QueuePymolCommand("load " + file);
        }

        public void FetchFromPDB(string pdbid)
        {
            this.QueuePymolCommand("fetch " + pdbid);
        }

        /// <summary>
        /// Removes PyMOL's default 'sele' selection and every named selection recorded by the
        /// FindAndSelectSequence methods, then forgets those names.
        /// </summary>
        public void ClearAllSelections()
        {
            var command = new StringBuilder();
            command.Append("delete sele;");
            foreach (var sequence in this.lastSelectedPeptides)
            {
                command.Append("delete " + sequence + ";");
            }

            this.lastSelectedPeptides.Clear();
            this.QueuePymolCommand(command.ToString());
        }

        public void FindAndSelectSequence(string peptideSequence)
        {
            this.FindAndSelectSequence(peptideSequence, "all");
        }

        public void FindAndSelectSequence(string peptideSequence, string searchSpace)
        {
            // findseq is a command added by findseq.py, which InitializePymol loads. The third
            // argument names the new selection after the sequence itself, which is why the
            // sequence is recorded for ClearAllSelections.
            this.QueuePymolCommand("findseq " + peptideSequence + ", " + searchSpace + ", " + peptideSequence);
            this.lastSelectedPeptides.Add(peptideSequence);
        }

        public void FindAndSelectSequences(IEnumerable<string> peptideSequences)
        {
            this.FindAndSelectSequences(peptideSequences.Select(item => new Tuple<string, string>(item, "all")));
        }

        public void FindAndSelectSequences(IEnumerable<Tuple<string, string>> peptideSequences)
        {
            // A single tuple goes through plain findseq. Otherwise the lists are joined with '_'.
            // For example, ("PEP","A") and ("TIDE","B") become 'findmanyseq PEP_TIDE, A_B, _,
            // selName=PEP_TIDE', with '_' passed as the separator.
            if (peptideSequences.Count() == 1)
            {
                var sequence = peptideSequences.First();
                this.FindAndSelectSequence(sequence.Item1, sequence.Item2);
                return;
            }

            var sequenceList = string.Join("_", peptideSequences.Select(item => item.Item1));
            var searchSpaceList = string.Join("_", peptideSequences.Select(item => item.Item2));
            this.QueuePymolCommand("findmanyseq " + sequenceList + ", " + searchSpaceList + ", _, selName=" + sequenceList);
            this.lastSelectedPeptides.Add(sequenceList);
        }

        public void SelectAminoAcidRanges(IEnumerable<Tuple<Range, string>> selectionRanges)
        {
            var command = new StringBuilder();
            // Enumerates the input only once by reusing it when it is already a list.
            var ranges = selectionRanges as IList<Tuple<Range, string>> ?? selectionRanges.ToList();
            if (selectionRanges != null && ranges.Any())
            {
                var select = "select (resi ";
                // Builds one select expression with an OR between ranges. For example, (10–20,
                // "A") and (30–40, "B") give 'select (resi 10-20 and chain A) or (resi 30-40 and
                // chain B);'. An empty input gives 'select none;'.
                foreach (var range in ranges)
                {
                    if (!Equals(range, ranges.First()))
                    {
                        select += " or (resi ";
                    }

                    select += range.Item1.Minimum + "-" + range.Item1.Maximum + " and chain " + range.Item2 + ")";
                }

                command.Append(select + ";");
            }
            else
            {
                command.Append("select none;");
            }

            this.QueuePymolCommand(command.ToString());
        }

        public void ColorChains(IEnumerable<string> chains, System.Windows.Media.Color color)
        {
            var command = new StringBuilder();
            var chainArray = chains as IList<string> ?? chains.ToList();
            if (chains != null && chainArray.Any())
            {
                // Registers a PyMOL color named after the WPF color's string form, with each
                // channel scaled to 0–1. For example, R=255 becomes 1 and G=51 becomes 0.2. The
                // color command then uses that name.
                command.Append("set_color " + color.ToString() + ",[" + color.R / 255d + "," + color.G / 255d + "," + color.B / 255d + "];");
                var colorCommand = "color " + color.ToString() + ", chain ";
                foreach (var chain in chainArray)
                {
                    if (!Equals(chain, chainArray.First()))
                    {
                        colorCommand += " or chain ";
                    }

                    colorCommand += chain;
                }

                command.Append(colorCommand + ";");
            }

            // If no chains are given, the empty string is queued, and QueuePymolCommand appends
            // nothing for it.
            this.QueuePymolCommand(command.ToString());
        }

        public void ColorEverything(System.Windows.Media.Color color)
        {
            // set_color and color are joined into one string. QueuePymolCommand adds the final
            // ';'.
            this.QueuePymolCommand("set_color "
                + color.ToString()
                + ",["
                + color.R / 255d
                + ","
                + color.G / 255d
                + ","
                + color.B / 255d
                + "];"
                + "color "
                + color.ToString()
                + ", all");
        }

        public void ColorAminoAcidRanges(IEnumerable<Tuple<Range, string>> colorRanges, System.Windows.Media.Color color)
        {
            var command = new StringBuilder();
            var ranges = colorRanges as IList<Tuple<Range, string>> ?? colorRanges.ToList();
            if (colorRanges != null && ranges.Any())
            {
                // Add command to change a user-choice color to PyMOL's color
                command.Append("set_color " + color.ToString() + ",[" + color.R / 255d + "," + color.G / 255d + "," + color.B / 255d + "];");

                // Uses the same '(resi min-max and chain X)' OR pattern as SelectAminoAcidRanges,
                // but colors the residues instead of selecting them. If there are no ranges,
                // nothing is sent.
                var colorCommand = "color " + color.ToString() + ", (resi ";
                foreach (var range in ranges)
                {
                    if (!Equals(range, ranges.First()))
                    {
                        colorCommand += " or (resi ";
                    }

                    colorCommand = colorCommand + range.Item1.Minimum + "-" + range.Item1.Maximum + " and chain " + range.Item2 + ")";
                }

                command.Append(colorCommand);
            }

            this.QueuePymolCommand(command.ToString());
        }

        /// <param name="peptideSequence">IMPORTANT: this sequence is sequence of only one group of connected atoms, not overall sequence</param>
        public void ColorSequence(string peptideSequence, System.Windows.Media.Color color)
        {
            // Create a command to find that sequence
            var command = new StringBuilder();

            // Find peptide
            command.Append("findseq " + peptideSequence + ", all, " + peptideSequence + ";");

            // Add command to change a user-choice color to PyMOL's color
            command.Append("set_color " + color.ToString() + ",[" + color.R / 255d + "," + color.G / 255d + "," + color.B / 255d + "];");

            // Add command to color the peptide
            command.Append("color " + color.ToString() + ", " + peptideSequence + ";");

            // Delete the peptide (AIM: to update the sequence selection later)
            command.Append("delete " + peptideSequence);
            // The temporary selection named after the sequence is deleted at the end, so it is not
            // recorded in lastSelectedPeptides and ClearAllSelections does not need to remove it.
            this.QueuePymolCommand(command.ToString());
        }

        public void Close()
        {
            this.StopPymolIfRunning();
            // The timer is turned off after the process stops, so OnCommand stops firing. Its
            // checks on IsRunning and IsConnected already keep it from writing once the process is
            // gone.
            this.commandTimer.Enabled = false;
        }
        #endregion

        #region Methods

        private void InitializePymol()
        {
            // Runs only when launch gave both a process and a writer. The commands are queued and
            // go out on the first timer tick.
            if (this.pymol != null && this.pymolCommandWriter != null)
            {
                // launch findseq.py and draw_links.py
                var command = new StringBuilder();
                // The helper scripts are expected next to this assembly. The ';' inside the
                // combined file name ends the first run command within the joined string.
                command.Append("run " + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "findseq.py;"));
                command.Append("run " + Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "draw_links.py"));
                this.QueuePymolCommand(command.ToString());

                if (!string.IsNullOrEmpty(this.initialPdbPath))
                {
                    // Each ';'-separated path is loaded only if the file exists. Missing paths are
                    // skipped without any message.
                    foreach (var path in this.initialPdbPath.Split(new[] { ';' }))
                    {
                        if (File.Exists(path))
                        {
                            this.OpenFile(path);
                        }
                    }
                }

                if (!string.IsNullOrEmpty(this.initialPdbCode))
                {
                    this.FetchFromPDB(this.initialPdbCode);
                }
            }
        }

        private void QueuePymolCommand(string command)
        {
            lock (_threadLock)
            {
                // Makes sure every queued command ends with ';' so that commands appended one
                // after another stay separate. For example, 'load a.pdb' is stored as 'load
                // a.pdb;'. Null or empty input is appended unchanged, which adds nothing.
                if (!string.IsNullOrEmpty(command) && command.Last() != ';')
                {
                    this.commandPayload.Append(command + ";");
                }
                else
                {
                    this.commandPayload.Append(command);
                }
            }
        }

        private void LaunchPymol()
        {
            // Any earlier process is stopped first, so a handle never drives two PyMOL instances.
            this.StopPymolIfRunning();
            var startInfo = new ProcessStartInfo()
            {
                UseShellExecute = false,
                FileName = this._pathToPymol,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Maximized,

                // '+2' launchs the Open Source version of PyMOL and enables reading commands from user's pipe
                // '-q' launchs the Pymol without printing initializing information
                // '-p' indicates to PyMOL that it should await commands on stdin
                Arguments = "+2 -qp",
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
            };

            try
            {
                this.pymol = new Process();
                this.pymol.StartInfo = startInfo;
                this.pymol.EnableRaisingEvents = true;
                this.pymol.Exited += this.PymolExitedEvent;
                this.pymol.OutputDataReceived += this.PymolDataReceivedEvent;
                this.pymol.ErrorDataReceived += this.PymolErrorReceivedEvent;
                // Handlers are attached and EnableRaisingEvents is set before Start, so early
                // output and the Exited event are not missed. The asynchronous reads then feed
                // PymolDataReceivedEvent and PymolErrorReceivedEvent.
                this.pymol.Start();

                this.pymol.BeginOutputReadLine();
                this.pymol.BeginErrorReadLine();
                // The timer starts before the writer is assigned below. Until then IsConnected is
                // false, so OnCommand sends nothing.
                this.commandTimer.Enabled = true;
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is wrapped here. Other failures from
                // Process.Start pass through unchanged.
                throw new InvalidOperationException("nERROR: Cannot Start PyMOL. \n" + e);
            }

            this.pymolCommandWriter = this.pymol.StandardInput;
            this.InitializePymol();
        }

        private void PymolDataReceivedEvent(object value, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                this._dataReceived.Append(e.Data);
                // New output turns the timer back on if it had been disabled, so queued commands
                // keep flowing.
                if (!this.commandTimer.Enabled)
                {
                    this.commandTimer.Enabled = true;
                }
            }
        }

        private void PymolErrorReceivedEvent(object value, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                // Error lines go into the same buffer as normal output, so CustomCommand returns
                // both together.
                this._dataReceived.Append(e.Data);
            }
        }

        private void PymolExitedEvent(object value, EventArgs e)
        {
            // The event carries the exited Process object. Close then drops that process and stops
            // the timer.
            this._eventAggregator.GetEvent<MolecularViewerClosedEvent>().Publish(this.pymol);
            this.Close();
        }

        private void StopPymolIfRunning()
        {
            if (this.pymol != null)
            {
                if (!this.pymol.HasExited)
                {
                    // First asks PyMOL to close its main window. If that request is delivered,
                    // WaitForExit waits with no time limit; otherwise the process is killed.
                    if (this.pymol.CloseMainWindow())
                    {
                        this.pymol.WaitForExit();
                    }
                    else
                    {
                        this.pymol.Kill();
                    }
                }

                this.pymol = null;
            }

            if (this.pymolCommandWriter != null)
            {
                try
                {
                    // Closing an already disposed stdin stream throws ObjectDisposedException. It
                    // is ignored so that the writer reference is still cleared.
                    this.pymolCommandWriter.Close();
                }
                catch (ObjectDisposedException)
                {
                }

                this.pymolCommandWriter = null;
            }
        }

        private void OnCommand(object source, ElapsedEventArgs e)
        {
            // The length check is made outside the lock. The write and the clear happen together
            // inside it, so a command queued during the write is not lost.
            if (this.IsRunning && this.IsConnected && this.commandPayload.Length > 0)
            {
                try
                {
                    lock (_threadLock)
                    {
                        // Every queued command goes out as one stdin line. If WriteLine throws,
                        // Clear is skipped, the exception is ignored, and the same payload is
                        // tried again on the next tick.
                        this.pymolCommandWriter.WriteLine(this.commandPayload.ToString());
                        this.commandPayload.Clear();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
    }
}
