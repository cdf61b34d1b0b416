/*
 * Holds the general choice of where processing runs, Local by default, as a MEF part. Its changes
 * are announced to bound views, and its state is saved by wrapping the whole step in a
 * PersistedProcessingStep.
 */
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;

namespace OpenDIA.Processing.Steps
{
    /// <summary>
    /// Exported only under its own type, not also as IProcessingStep the way OpenSWATHStep is.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class GeneralSettings : ProcessingStepBase
    {
        private ProcessingOption _processingOption;

        [ImportingConstructor]
        public GeneralSettings()
        {
            Name = "General Settings";
            _processingOption = ProcessingOption.Local;
        }

        [PersistentParameter("ProcessingOption")]
        [DisplayName("Processing Destination")]
        public ProcessingOption ProcessingOption
        {
            get { return _processingOption; }
            set { _processingOption = value; NotifyPropertyChanged(() => this.ProcessingOption); }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this);
        }
    }
}
