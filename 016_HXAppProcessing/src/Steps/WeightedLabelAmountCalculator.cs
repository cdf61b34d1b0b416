/*
 * Processing step with one persisted option, Enabled, shown in the Common category, which raises a
 * change notification on every set. BuildSerializableParameterList appends it under the key
 * "Enabled" after the base entries, and Execute returns immediately when the flag is off.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using HXApp.Core.Domain;
using SelvaTor.Core.Events;
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism.PubSubEvents;

namespace HXApp.Processing.Steps
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class WeightedLabelAmountCalculator : ProcessingStepBase
    {
        private readonly OutputDetailedEvent _output;

        [ImportingConstructor]
        public WeightedLabelAmountCalculator(IEventAggregator eventAggregator)
        {
            _output = eventAggregator.GetEvent<OutputDetailedEvent>();
            Name = "Weighted Deuteration Calculator";
        }

        /// <summary>
        /// Defaults to false, so Execute returns at once until the option is turned on.
        /// </summary>
        private bool enabled;
        [DisplayName("Enabled")]
        [Category("Common")]
        public bool Enabled
        {
            get { return enabled; }
            set
            {
                enabled = value;
                NotifyPropertyChanged(() => Enabled);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = base.BuildSerializableParameterList();
            parameters.AddParameter("Enabled", Enabled);
            return parameters;
        }

        public void Execute(RunResult result)
        {
            if (!Enabled) return;
        }
    }
}
