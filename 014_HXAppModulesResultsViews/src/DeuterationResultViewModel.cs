/*
 * Wraps one deuteration result as a table row, passing its peptide, labeling, protein state and
 * fitted values through read-only properties. No value is cached: each getter reads the wrapped
 * result when a binding asks. So RefreshValues only has to raise a change notification, and the
 * bindings then re-read the current values.
 */
using HXApp.Core.Domain;
using SelvaTor.Core;

namespace HXApp.Modules.Results.Views
{
    public class DeuterationResultViewModel : ViewModelBase
    {
        public DeuterationResultViewModel(DeuterationResult deutResult)
        {
            DeuterationResult = deutResult;
        }

        /// <summary>
        /// Set once in the constructor and never replaced, so each row always follows the same
        /// result object.
        /// </summary>
        public DeuterationResult DeuterationResult { get; }

        public string Sequence => DeuterationResult.Peptide.Sequence;

        public string ElementalModification => DeuterationResult.Peptide.ElementalModification;

        public int Start => DeuterationResult.Peptide.AminoAcidStart;

        public int Stop => DeuterationResult.Peptide.AminoAcidStop;

        public double MonoIsotopicMass => DeuterationResult.Peptide.MonoIsotopicMass;

        public int Charge => DeuterationResult.Peptide.Charge;

        public double RT => DeuterationResult.Peptide.RetentionTime;

        public string Labeling => DeuterationResult.Labeling.Name;

        public string ProteinState => DeuterationResult.ProteinState.Name;

        public double FittedDeuterationAverage => DeuterationResult.FittedDeuterationAverage;

        public double FittedDeuterationStandardDeviation => DeuterationResult.FittedDeuterationStandardDeviation;

        public double CorrectedPercentFittedDeuterationAverage => DeuterationResult.CorrectedPercentFittedDeuterationAverage;

        public double CorrectedPercentFittedDeuterationStandardDeviation =>
            DeuterationResult.CorrectedPercentFittedDeuterationStandardDeviation;

        public double FittedCentroidMassAverage => DeuterationResult.FittedCentroidMassAverage;

        public double FittedCentroidMassStandardDeviation => DeuterationResult.FittedCentroidMassStandardDeviation;

        public double TheoreticalCentroidMass => DeuterationResult.TheoreticalCentroidMass;

        public int NValue => DeuterationResult.NValue;

        public void RefreshValues()
        {
            // An empty property name is the WPF binding signal for every property having changed,
            // so this one call makes every bound column read its value again.
            NotifyPropertyChanged(string.Empty);
        }
    }
}
