/*
 * Presents one peptide labelling result for display, reading most values straight from its peptide
 * and computing the averages and PSM counts again on every get. The constructor stores the Q
 * cutoff, the result and its peptide, and builds a list of assessment flags with one per flag
 * name. Setting QCutoff re-announces only the cutoff-dependent count. Update is the refresh entry
 * point after the underlying PSMs or run results change: it re-announces every derived value and
 * rebuilds the flag query.
 */
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core;
using CLApp.Core.Processing;
using CLApp.Core.Domain;

namespace CLApp.Modules.Validation
{
    /// <summary>
    /// Wraps a peptide labelling result for the validation module.
    /// </summary>
    public class PeptideValidationWrapper : ViewModelBase
    {

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PeptideValidationWrapper"/> class.
        /// </summary>
        public PeptideValidationWrapper(PeptideLabellingResult labellingResult, double qCutoff)
        {
            _qCutoff = qCutoff;
            LabellingResult = labellingResult;
            Peptide = labellingResult.Peptide;
            // Flags from all run results are grouped by Name and the first of each group is kept,
            // so two runs both flagging the same name yield one entry, taken from the earlier run;
            // the query is deferred and re-reads RunResults on each enumeration.
            AssessmentFlags = labellingResult.RunResults.SelectMany(item => item.AssessmentFlags).GroupBy(item => item.Name).Select(group => group.First());
        }

        #endregion

        #region Properties

        public PeptideLabellingResult LabellingResult { get; }

        public CLPeptide Peptide { get; }

        private double _qCutoff;

        public double QCutoff
        {
            get => _qCutoff;
            set
            {
                _qCutoff = value;
                // Only ValidSingleLabelPSMs depends on the cutoff, so it is the only notification
                // needed here.
                NotifyPropertyChanged(() => ValidSingleLabelPSMs);
            }
        }
        #endregion

        #region Data Properties

        public int Id => Peptide.Id;

        public string Sequence => Peptide.SequenceWithModifications;

        public int Charge => Peptide.Charge;

        public int Start => Peptide.AminoAcidStart;

        public int Stop => Peptide.AminoAcidStop;

        public string ProteinName => Peptide.Protein.Name;

        /// <summary>
        /// Enumerable.Average throws InvalidOperationException on an empty sequence, so AverageQ
        /// and AverageE assume the peptide has at least one PSM.
        /// </summary>
        public double AverageQ => Peptide.PSMs.Average(psm => psm.Q);

        public double AverageE => Peptide.PSMs.Average(psm => psm.E);

        public int SingleLabelPSMs => Peptide.PSMs.Count(psm => psm.Reagents.Count == 1);

        /// <summary>
        /// A PSM with Q equal to the cutoff counts, as in the Q cutoff applied to the calculations.
        /// Only PSMs carrying exactly one reagent count.
        /// </summary>
        public int ValidSingleLabelPSMs => Peptide.PSMs.Where(psm => psm.Q <= _qCutoff).Count(psm => psm.Reagents.Count == 1);

        public IEnumerable<AssessmentFlag> AssessmentFlags { get; private set; }

        #endregion

        internal void Update()
        {
            NotifyPropertyChanged(() => AverageQ);
            NotifyPropertyChanged(() => AverageE);
            NotifyPropertyChanged(() => SingleLabelPSMs);
            NotifyPropertyChanged(() => ValidSingleLabelPSMs);
            // Reassigned so bindings that cached the old enumerable receive a new instance along
            // with the notification below.
            AssessmentFlags = LabellingResult.RunResults.SelectMany(item => item.AssessmentFlags).GroupBy(item => item.Name).Select(group => group.First());
            NotifyPropertyChanged(() => AssessmentFlags);
        }

    }
}
