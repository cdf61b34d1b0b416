namespace ObriRia.Modules.MolecularViewer
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Media;
    using SelvaTor.Core;

    public interface IMolecularViewerHandle
    {
        /// <summary>
        /// Check if PyMOL is connected to other modules
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Check if PyMOL is running or end of failure
        /// </summary>
        bool IsRunning { get; }

        MolecularViewerType Type { get; }

        /// <summary>
        /// Clear all selections in PyMOL
        /// </summary>
        void ClearAllSelections();

        /// <summary>
        /// Find and select a peptide in PyMOL's structure.
        /// Only works after a structure has been loaded
        /// </summary>
        /// <param name="sequence">Peptide's sequence (IMPORTANT: The current version doesn't support the case of spantting peptide)</param>
        void FindAndSelectSequence(string sequence);

        /// <summary>
        /// Find and select a peptide in PyMOL's structure.
        /// Only works after a structure has been loaded
        /// <param name="sequence">Peptide's sequence (IMPORTANT: The current version doesn't support the case of spantting peptide)</param>
        /// <param name="searchSpace">Sequence search space (chain) of the Atom source</param>
        /// </summary>
        void FindAndSelectSequence(string sequence, string searchSpace);

        void FindAndSelectSequences(IEnumerable<string> sequences);

        void FindAndSelectSequences(IEnumerable<Tuple<string, string>> sequences);

        /// <summary>
        /// Selects the amino acid ranges specified by the tuples in above IEnumerable
        /// </summary>
        void SelectAminoAcidRanges(IEnumerable<Tuple<Range, string>> selectionRanges);

        /// <summary>
        /// Color a peptide in PyMOL's query protein structure.
        /// IMPORTANT: This function has some different rules, look into them in the source code before using this function
        /// </summary>
        /// <param name="sequence">Peptide's sequence (IMPORTANT: The current version doesn't support the case of spatting peptide)</param>
        /// <param name="color">Color used to color the peptide</param>
        void ColorSequence(string sequence, Color color);

        /// <summary>
        /// Color all atoms in the protein with a desired color
        /// </summary>
        void ColorEverything(Color color);

        void ColorChains(IEnumerable<string> chains, Color color);

        void ColorAminoAcidRanges(IEnumerable<Tuple<Range, string>> colorRanges, Color color);

        /// <summary>
        /// Open a pdb file in PyMOL
        /// </summary>
        /// <param name="file">Path of the file</param>
        void OpenFile(string file);

        /// <summary>
        /// Download pdb file and open it in PyMOL
        /// </summary>
        /// <param name="pdbid">PDB's ID</param>
        void FetchFromPDB(string pdbid);

        /// <summary>
        /// Run PyMOL's command
        /// </summary>
        /// <param name="command">Custom PyMOL's command</param>
        /// <param name="waitForMessage">True to return PyMOL's output after waiting until the timeout passes, false to return an empty string right away</param>
        /// <param name="timeout">Maximum time to wait for PyMOL's output</param>
        /// <returns>Return PyMOL's output. Return an empty string if waitForMessage is false</returns>
        string CustomCommand(string command, bool waitForMessage, TimeSpan timeout);
    }

    /// <summary>
    /// Type of molecular viewers that can be launch by this module
    /// </summary>
    public enum MolecularViewerType
    {
        PyMOL,
        Jmol,
        Chimera
    }
}
