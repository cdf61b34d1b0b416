using System.Collections.Generic;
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
