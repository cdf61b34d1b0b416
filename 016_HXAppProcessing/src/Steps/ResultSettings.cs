/*
 * Holds a run's output options: whether raw XIC data and raw MS data are written into the result
 * file, and the name to give the result. Each setter raises a change notification, and
 * BuildSerializableParameterList stores all three values under their property names.
 * TooltipMarkdown supplies fixed Markdown help text that describes the parameters.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq.Expressions;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Processing;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Encapsulates the steps for output of results
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ResultSettings : ProcessingStepBase
    {
        /// <summary>
        /// Both flags default to false, so raw data is left out unless the user turns it on.
        /// </summary>
        private bool _saveXICData;
        private bool _saveMSData;
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _resultName = string.Empty;

        public ResultSettings()
        {
            Name = "Result Settings";
        }

        /// <summary>
        /// Returns a fixed Markdown string. Its sections follow the display names of the parameters
        /// below.
        /// </summary>
        public override string TooltipMarkdown { get => @"
*Settings for performing deuteron deconvolution via Fourier Transforms.*

---

### **Result Name:** ###
Provide a custom name for your result. This name will be applied both for the .hxresult file (only path-friendly characters) as well as for the results list in the project tree. If no name is provided, one will be auto-generated based on the time and date of the analysis.

### **[Advanced] Save raw MS data to file (small projects only):** ###
Whether to save the raw spectrum data in the result file. This will increase the size of the result file, but will allow for faster peptide browsing. This is only recommended for small projects, as the raw data can be quite large.

### **[Advanced] Save raw XIC data to file (small projects only):** ###
Whether to save the raw XIC data in the result file. This will increase the size of the result file, but will allow for faster peptide browsing. This is only recommended for small projects, as the raw data can be quite large.
";}


        #region Parameters

        /// <summary>
        /// This and the MS data flag share the File Storage category and are also marked as
        /// advanced processing parameters.
        /// </summary>
        [Category("File Storage")]
        [DisplayName("Save raw XIC data to file (small projects only)")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public bool SaveXICData
        {
            get => _saveXICData;
            set
            {
                _saveXICData = value;
                NotifyPropertyChanged(() => SaveXICData);
            }
        }

        [Category("File Storage")]
        [DisplayName("Save raw MS data to file (small projects only)")]
        [Browsable(true)]
        [AdvancedProcessingParameter]
        public bool SaveMSData
        {
            get => _saveMSData;
            set
            {
                _saveMSData = value;
                NotifyPropertyChanged(() => SaveMSData);
            }
        }

        [Category("Naming")]
        [DisplayName("Result Name")]
        public string ResultName
        {
            get => _resultName;
            set
            {
                _resultName = value;
                NotifyPropertyChanged(() => ResultName);
            }
        }

        #endregion

        #region Overrides of ProcessingStepBase
        /// <summary>
        /// All three settings are stored after the base parameters, each under its property name.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep step = base.BuildSerializableParameterList();
            step.AddParameter(nameof(SaveXICData), SaveXICData);
            step.AddParameter(nameof(SaveMSData), SaveMSData);
            step.AddParameter(nameof(ResultName), ResultName);
            return step;
        }
        #endregion
    }
}
