/*
 * Stores the expected chromatographic peak width in minutes as a pipeline setting, with a default
 * of 0.5. It exposes the width to the property editor with change notification and writes it into
 * the persisted parameter list alongside the base step parameters. It has no execution method of
 * its own.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Steps
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(ElutionTimeSelector))]
    public class ElutionTimeSelector : ProcessingStepBase
    {
        private double _elutionWidth = 0.5;

        public ElutionTimeSelector()
        {
            Name = "Elution Time Selector";
        }

        public override string TooltipMarkdown
        {
            get
            {
                return @"
*The elution time selector for describing average peak widths.*

---

### **Width (min):** ###
The average length of time a peptide spends in the LC column (the average width of an XIC peak).
";
            }
        }

        [Category("Retention Time Width")]
        [DisplayName("Width (min)")]
        public double ElutionWidth
        {
            get => _elutionWidth;
            set
            {
                _elutionWidth = value;
                NotifyPropertyChanged(() => ElutionWidth);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var parameters = base.BuildSerializableParameterList();
            // Stored under the key produced by nameof, so renaming the property changes the saved
            // key.
            parameters.AddParameter(nameof(ElutionWidth), ElutionWidth);
            return parameters;
        }
    }
}
