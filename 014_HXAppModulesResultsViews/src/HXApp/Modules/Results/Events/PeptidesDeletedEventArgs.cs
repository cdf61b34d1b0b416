using System;
using System.Collections.Generic;
using HXApp.Modules.Results.Views;

namespace HXApp.Modules.Results.Events
{
    /// <summary>
    /// Carries the peptides of the list that are about to be deleted.
    /// </summary>
    public class PeptidesDeletedEventArgs : EventArgs
    {
        public PeptidesDeletedEventArgs(IList<PeptideViewModel> peptides)
        {
            Peptides = peptides;
        }

        public IList<PeptideViewModel> Peptides { get; }
    }
}
