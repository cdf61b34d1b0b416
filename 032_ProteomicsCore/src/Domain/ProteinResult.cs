using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using ObriRia.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// The matches and identifications found for one protein.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ProteinResult
    {
        /// <summary>
        /// A List passed in is kept as it is, so the result shares it with the caller. E starts at
        /// the lowest E of the matches (1 without matches). Without identifications (routines that
        /// only match spectra), each modified peptide and charge of a run stands as one, backed by
        /// its matches, over the RTs of the matches.
        /// </summary>
        public ProteinResult(Protein protein, IEnumerable<PeptideSpectrumMatch> psms, IEnumerable<PeptideIdentification> pids)
        {
            Protein = protein;
            PeptideSpectrumMatches = psms as List<PeptideSpectrumMatch> ?? psms.ToList();
            PeptideIdentifications = pids as List<PeptideIdentification> ?? pids.ToList();
            if (PeptideIdentifications.Count == 0)
            {
                PeptideIdentifications.AddRange(PeptideSpectrumMatches
                    .GroupBy(psm => (psm.Run, psm.Peptide.ModifiedSequence, psm.Peptide.Charge))
                    .Select(g => new PeptideIdentification(g.Key.Run, g.First().Peptide, g)
                    {
                        StartRT = g.Min(psm => psm.RT),
                        RT = g.OrderBy(psm => psm.E).First().RT,
                        EndRT = g.Max(psm => psm.RT)
                    }));
            }
            E = PeptideSpectrumMatches.Count > 0 ? PeptideSpectrumMatches.Min(psm => psm.E) : 1.0;
        }

        [DataMember(Order = 0)]
        public Protein Protein { get; private set; }

        [DataMember(Order = 1)]
        public List<PeptideSpectrumMatch> PeptideSpectrumMatches { get; private set; }

        [DataMember(Order = 2)]
        public List<PeptideIdentification> PeptideIdentifications { get; private set; }

        [DataMember(Order = 3)]
        public double E { get; set; }

        [DataMember(Order = 4)]
        public double Q { get; set; }

        [DataMember(Order = 5)]
        public bool SelectedForExport { get; set; }

        public bool IsDecoy => Protein?.IsDecoy ?? false;
    }
}
