/*
 * Holds one named state's time points and peptide measurements, copied into new lists on
 * construction; time points are sorted ascending and peptides are sorted by start, then stop, then
 * time.
 */
using System.Collections.Generic;
using System.Linq;

namespace ObriRia.UI.Controls
{
    public class EngenDataSet
    {
        private List<double> _timePoints;
        private List<IEngenPeptide> _peptides;
      
        public EngenDataSet(
            string stateName,
            IEnumerable<double> timePoints,
            IEnumerable<IEngenPeptide> peptides)
        {
            StateName = stateName;
            _timePoints = timePoints.OrderBy(val => val).ToList();
            _peptides = peptides.OrderBy(item => item.AminoAcidStart).ThenBy(item => item.AminoAcidStop).ThenBy(item => item.Time).ToList();
        }

        public string StateName { get; }
        public IReadOnlyList<double> TimePoints => _timePoints;
        public IReadOnlyList<IEngenPeptide> Peptides => _peptides;
    }
}
