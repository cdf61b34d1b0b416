using HXApp.Core.Domain;
using SelvaTor.Core;

namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// ViewModel of a residue result.
    /// </summary>
    public class ResidueResultViewModel : ViewModelBase
    {
        /// <summary>
        /// Creates the view model from a residue result.
        /// </summary>
        /// <param name="residueResult">the residue result</param>
        public ResidueResultViewModel(ResidueResult residueResult)
        {
            // Kept as given; ProteinName and StateName fall back to empty text when Protein or
            // State is null, but a null result itself is not guarded.
            ResidueResult = residueResult;
        }

        /// <summary>
        /// Gets the residue result.
        /// </summary>
        public ResidueResult ResidueResult { get; }

        /// <summary>
        /// Gets the protein name from the result value.
        /// </summary>
        public string ProteinName => ResidueResult.Protein?.Name ?? string.Empty;

        /// <summary>
        /// Gets the state name from the result value.
        /// </summary>
        public string StateName => ResidueResult.State?.Name ?? string.Empty;

        /// <summary>
        /// Gets the number of runs from the result.
        /// </summary>
        public int NumRuns => ResidueResult.NumRuns;
    }
}
