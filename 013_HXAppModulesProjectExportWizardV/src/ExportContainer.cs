using System.Collections.Generic;
using System.IO;
using System.Linq;
using HXApp.Core.Domain;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Project.ExportWizardViews
{
    /// <summary>
    /// Carries the HX export wizard's choices to the export it runs: the result, the states to
    /// compare, the peptides left out, the folder and the significance thresholds.
    /// </summary>
    public class ExportContainer
    {
        public ExportContainer(Experiment experiment)
        {
            Experiment = experiment;
        }

        /// <summary>
        /// The choices for a result: its entry among the experiment's results, the experiment's
        /// first state as the target and its second (if any) as the control, and an "Export"
        /// folder in the experiment's folder.
        /// </summary>
        public static ExportContainer ForResult(Result result)
        {
            var experiment = result.Experiment;
            return new ExportContainer(experiment)
            {
                SelectedResult = experiment.Results.FirstOrDefault(placeholder => placeholder.Result == result) ?? new ResultPlaceholder(experiment, result),
                TargetState = experiment.ProteinStates.FirstOrDefault(),
                ControlState = experiment.ProteinStates.Skip(1).FirstOrDefault(),
                ExportLocation = Path.Combine(experiment.Directory, "Export")
            };
        }

        public Experiment Experiment { get; }

        public ResultPlaceholder SelectedResult { get; set; }

        public ISet<int> ExcludedPeptideIds { get; } = new HashSet<int>();

        public ProteinState TargetState { get; set; }

        /// <summary>
        /// Optional; without it the export covers the target state alone.
        /// </summary>
        public ProteinState ControlState { get; set; }

        public string ExportLocation { get; set; }

        public double OneMinusPThreshold { get; set; } = 0.95;

        public double NumSDThreshold { get; set; } = 2.0;
    }
}
