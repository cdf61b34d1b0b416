/*
 * Exposes one PeptideLabellingResult to data binding as flat read-only properties. Each property
 * reads the wrapped result afresh on every get, so the wrapper holds no copy of the values. The
 * label-count columns look up keys 0, 1 and 2 in the average and standard-deviation XIC area
 * distributions, and the per-residue arrays are turned into display strings. When the wrapped
 * result changes, DataChanged tells bindings to re-read every property.
 */
using System;
using System.Linq;
using CLApp.Core.Domain;
using SelvaTor.Core;

namespace CLApp.Modules.Results
{
    public class PeptideResultWrapper: ViewModelBase
    {
        public PeptideResultWrapper(PeptideLabellingResult result)
        {
            PeptideLabellingResult = result;
        }

        public PeptideLabellingResult PeptideLabellingResult { get; }
        public string ProteinName => PeptideLabellingResult.ProteinName;
        public string ProteinState => PeptideLabellingResult.ProteinState;
        public string ReagentName => PeptideLabellingResult.ReagentName;
        public string Sequence => PeptideLabellingResult.SequenceWithModifications;
        public int Charge => PeptideLabellingResult.Charge;
        public int Start => PeptideLabellingResult.Start;
        public int Stop => PeptideLabellingResult.Stop;
        public double AverageLabelling => PeptideLabellingResult.AverageLabelling;
        public double StdevLabelling => PeptideLabellingResult.StdevLabelling;

        /// <summary>
        /// A missing key yields NaN instead of the KeyNotFoundException the indexer would throw;
        /// the five properties below follow the same pattern for keys 0, 1 and 2.
        /// </summary>
        public double UnlabelledAverage =>
            PeptideLabellingResult.AverageXICAreaDistribution.ContainsKey(0)
                ? PeptideLabellingResult.AverageXICAreaDistribution[0]
                : double.NaN;

        public double UnlabelledStdev =>
            PeptideLabellingResult.StdevXICAreaDistribution.ContainsKey(0)
                ? PeptideLabellingResult.StdevXICAreaDistribution[0]
                : double.NaN;

        public double SingleLabelAverage =>
            PeptideLabellingResult.AverageXICAreaDistribution.ContainsKey(1)
                ? PeptideLabellingResult.AverageXICAreaDistribution[1]
                : double.NaN;

        public double SingleLabelStdev =>
            PeptideLabellingResult.StdevXICAreaDistribution.ContainsKey(1)
                ? PeptideLabellingResult.StdevXICAreaDistribution[1]
                : double.NaN;

        public double DoubleLabelAverage =>
            PeptideLabellingResult.AverageXICAreaDistribution.ContainsKey(2)
                ? PeptideLabellingResult.AverageXICAreaDistribution[2]
                : double.NaN;

        public double DoubleLabelStdev =>
            PeptideLabellingResult.StdevXICAreaDistribution.ContainsKey(2)
                ? PeptideLabellingResult.StdevXICAreaDistribution[2]
                : double.NaN;

        /// <summary>
        /// Each value is rounded to two decimals with Math.Round's default to-even midpoint rule
        /// and formatted with the current culture, so {0.125, 0.5} becomes "0.12, 0.5". A null
        /// array shows "n/a" and an empty one shows an empty string. The next three properties do
        /// the same.
        /// </summary>
        public string ForwardAverageResidueLabelling =>
            PeptideLabellingResult.ForwardAverageResidueLabelling == null
                ? "n/a"
                : string.Join(", ", PeptideLabellingResult.ForwardAverageResidueLabelling.Select(item => Math.Round(item, 2).ToString()));

        public string BackwardAverageResidueLabelling =>
            PeptideLabellingResult.BackwardAverageResidueLabelling == null
                ? "n/a"
                : string.Join(", ", PeptideLabellingResult.BackwardAverageResidueLabelling.Select(item => Math.Round(item, 2).ToString()));

        public string ForwardStdevResidueLabelling =>
            PeptideLabellingResult.ForwardStdevResidueLabelling == null
                ? "n/a"
                : string.Join(", ", PeptideLabellingResult.ForwardStdevResidueLabelling.Select(item => Math.Round(item, 2).ToString()));

        public string BackwardStdevResidueLabelling =>
            PeptideLabellingResult.BackwardStdevResidueLabelling == null
                ? "n/a"
                : string.Join(", ", PeptideLabellingResult.BackwardStdevResidueLabelling.Select(item => Math.Round(item, 2).ToString()));

        public int NValue => PeptideLabellingResult.NValue;


        /// <summary>
        /// Passes an empty property name, which WPF bindings take as a change to every property, so
        /// all the values above are re-read from the wrapped result.
        /// </summary>
        public void DataChanged()
        {
            NotifyPropertyChanged(string.Empty);
        }
    }
}
