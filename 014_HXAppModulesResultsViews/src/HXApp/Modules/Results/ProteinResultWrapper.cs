/*
 * Holds one protein with the peptides identified for it, for display in a results list. The
 * peptides are copied into an observable collection, and the coverage is computed once from the
 * original sequence. Later changes to the collection therefore change the count and ranges but not
 * the coverage. A missing protein or sequence gives a length of 1.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using SelvaTor.Core;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;

namespace HXApp.Modules.Results
{
    public class ProteinResultWrapper : ViewModelBase
    {
        public ProteinResultWrapper(Protein protein, IEnumerable<Peptide> peptides, double totalIntensity)
        {
            Protein = protein;
            PeptideIdentifications = new ObservableCollection<Peptide>(peptides);
            TotalIntensity = totalIntensity;
            SequenceCoverage = ProteinUtility.CalculateProteinSequenceCoverage(protein, peptides);
        }

        public Protein Protein { get; }

        public ObservableCollection<Peptide> PeptideIdentifications { get; }

        public double TotalIntensity { get; }

        public double SequenceCoverage { get; }

        public int PeptideCount => PeptideIdentifications.Count;

        public IEnumerable<Range> SequenceRanges => PeptideIdentifications.Select(peptide => new Range(peptide.AminoAcidStart, peptide.AminoAcidStop));

        public string ProteinName => Protein?.Name;

        public int ProteinSequenceLength => Protein?.Sequence?.Length ?? 1;
    }
}
