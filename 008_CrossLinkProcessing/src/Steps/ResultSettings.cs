/*
 * Holds the user-chosen name for a saved result as a persisted processing step, with markdown
 * tooltip text for the editor.
 */
using SelvaTor.Core.Processing;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;

namespace CrossLink.Processing.Steps
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ResultSettings : ProcessingStepBase
    {
        /// <summary>
        /// Starts null; this step only stores the value and raises change notification.
        /// </summary>
        string _resultName;
        public ResultSettings()
        {
            Name = "Result Settings";
        }
        /// <summary>
        /// Shown as help text; the content is fixed markdown, not built from the current settings.
        /// </summary>
        public override string TooltipMarkdown
        {
            get
            {
                return
@"
*General parameters for the saved result (.xlresult).*

---

### **Result Name:** ###
Provide a custom name for your result. This name will be applied both for the .xlresult file (only path-friendly characters) as well as for the results list in the project tree. If no name is provided, one will be auto-generated based on the time and date of the analysis.
";
            }
        }

        [Category("Result")]
        [DisplayName("Name (optional)")]
        [PersistentParameter]
        public string ResultName { get { return _resultName; } set { _resultName = value; NotifyPropertyChanged(() => ResultName); } }

    }
}
