/*
 * Keeps a plotting table derived from a list of per-state data sets: a sorted list of unique
 * peptide range labels and, for each state name, one row of cells per label across that state's
 * sorted time points. Every change to the collection rebuilds both from scratch in the
 * CollectionChanged handler, so Labels and StructuredData match the contents after each add,
 * remove, replace or clear. Several measurements for the same label and time point are averaged
 * into one cell. A label and time point with no measurement stays NaN.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace ObriRia.UI.Controls
{
    public class EngenDataCollection : ObservableCollection<EngenDataSet>
    {
        /// <summary>
        /// Replaced by a new list on every rebuild, so a reference taken earlier from Labels keeps
        /// the old contents.
        /// </summary>
        private List<string> _labels;
        private Dictionary<string, IReadOnlyDictionary<string, double[]>> _structuredData;

        public EngenDataCollection()
        {
            _labels = new List<string>();
            _structuredData = new Dictionary<string, IReadOnlyDictionary<string, double[]>>();
            // ObservableCollection raises CollectionChanged after the change is applied, so the
            // handler enumerates the updated contents.
            CollectionChanged += OnCollectionChanged;
        }
       
        public IReadOnlyList<string> Labels => _labels;
        public IReadOnlyDictionary<string, IReadOnlyDictionary<string, double[]>> StructuredData => _structuredData;

        private static string GetPeptideLabel(IEngenPeptide peptide)
        {
            return GetPeptideLabel(peptide.AminoAcidStart, peptide.AminoAcidStop);
        }

        /// <summary>
        /// Example: start 12 and stop 25 give "12 - 25". Peptides with equal start and stop share
        /// one label, which is the key in both Labels and each StructuredData row.
        /// </summary>
        public static string GetPeptideLabel(int aminoAcidStart, int aminoAcidStop)
        {
            return $"{aminoAcidStart} - {aminoAcidStop}";
        }

        /// <summary>
        /// Sorting by start, then stop, before Distinct keeps labels in sequence order. Example:
        /// peptides (5,9), (1,4), (5,7), (1,4) give "1 - 4", "5 - 7", "5 - 9". Labels come from
        /// every data set, not just one.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Retrieve all labels.
            _labels = this
                .SelectMany(item => item.Peptides)
                .OrderBy(item => item.AminoAcidStart)
                .ThenBy(item => item.AminoAcidStop)
                .Select(peptide => GetPeptideLabel(peptide.AminoAcidStart, peptide.AminoAcidStop))
                .Distinct()
                .ToList();

            // Create the structured data.
            _structuredData = new Dictionary<string, IReadOnlyDictionary<string, double[]>>();
            // Each data set adds one row set keyed by its StateName; Dictionary.Add throws on a
            // repeated or null state name.
            foreach (var item in this)
            {
                // Map all peptides for each label: label, time-point, values
                Dictionary<string, Dictionary<double, List<double>>> mappedPeptidesValues = new Dictionary<string, Dictionary<double, List<double>>>();
                foreach (IEngenPeptide peptide in item.Peptides)
                {
                    string peptideLabel = GetPeptideLabel(peptide);
                    if (!mappedPeptidesValues.TryGetValue(peptideLabel, out var mappedPeptideValues))
                    {
                        mappedPeptideValues = new Dictionary<double, List<double>>();
                        mappedPeptidesValues.Add(peptideLabel, mappedPeptideValues);
                    }

                    // The time is used as an exact double key, so a measurement lands in a cell
                    // only if its time equals one of the set's TimePoints exactly.
                    double value = peptide.Time;
                    if (!mappedPeptideValues.TryGetValue(value, out var values))
                    {
                        values = new List<double>();
                        mappedPeptideValues.Add(value, values);
                    }

                    values.Add(peptide.Value);
                }

                // Make a sorted list of time-points: [time-point]
                List<double> timePoints = item.TimePoints.OrderBy(val => val).ToList();

                // Create conformation: [label, [cells]]
                Dictionary<string, double[]> data = new Dictionary<string, double[]>();
                foreach (var label in _labels)
                {
                    // Every global label gets a row of NaN cells, one per time point of this set,
                    // so labels that only occur in other states still appear here, all NaN.
                    data.Add(label, timePoints.Select(val => double.NaN).ToArray());
                }

                // Iterate each peptide and build labels, time-points and cells.
                foreach (string peptideLabel in mappedPeptidesValues.Keys)     // each label
                {
                    // Always found, because _labels was built from the peptides of every item,
                    // including this one.
                    double[] cells = data[peptideLabel];
                    var mappedPeptideValues = mappedPeptidesValues[peptideLabel];

                    // Iterate each time-point and get value.
                    for (int timePointIndex = 0; timePointIndex < timePoints.Count; ++timePointIndex)
                    {
                        double timePoint = timePoints[timePointIndex];
                        // Example: values 2.0 and 4.0 at time 10 for "1 - 4" put 3.0 in that row
                        // at time 10's index in the sorted list.
                        if (mappedPeptideValues.TryGetValue(timePoint, out var values))
                        {
                            // Take the average of all labels time-point values.
                            double value = values.Average();

                            // Assign value to data.
                            cells[timePointIndex] = value;
                        }
                    }
                }

                _structuredData.Add(item.StateName, data);
            }
        }
    }
}
