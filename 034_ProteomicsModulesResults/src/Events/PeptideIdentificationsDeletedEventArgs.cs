/*
 * Carries the peptide identification wrappers that were deleted, set once by the constructor and
 * exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace Proteomics.Modules.Results.Events
{
    class PeptideIdentificationsDeletedEventArgs : EventArgs
    {
        internal PeptideIdentificationsDeletedEventArgs(IEnumerable<PeptideIdentificationWrapper> peptides)
        {
            Peptides = peptides;
        }

        public IEnumerable<PeptideIdentificationWrapper> Peptides { get; }
    }
}
