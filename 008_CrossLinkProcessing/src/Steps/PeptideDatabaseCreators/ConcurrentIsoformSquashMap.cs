using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ObriRia.Core.Domain;

namespace CrossLink.Processing.Steps.PeptideDatabaseCreators
{
    /// <summary>
    /// Peptides grouped by sequence across proteins: after <see cref="RemoveNonAmbiguous"/> it
    /// holds only the sequences found at more than one place (ambiguous peptides).
    /// </summary>
    public class ConcurrentIsoformSquashMap : ConcurrentDictionary<string, List<Peptide>>
    {
        public void AddRange(IEnumerable<Peptide> peptides)
        {
            foreach (var p in peptides)
            {
                var list = GetOrAdd(p.Sequence, s => new List<Peptide>());
                lock (list)
                {
                    list.Add(p);
                }
            }
        }

        public void RemoveNonAmbiguous()
        {
            foreach (var key in Keys.ToList())
            {
                if (this[key].Select(p => (p.Protein?.Name, p.AminoAcidStart)).Distinct().Count() < 2)
                {
                    TryRemove(key, out _);
                }
            }
        }
    }
}
