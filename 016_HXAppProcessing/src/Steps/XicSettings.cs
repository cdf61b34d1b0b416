/*
 * Holds HX-specific XIC extraction options as an exported, non-shared processing step: an RT peak
 * width (default 0.5 min), an RT search tolerance (default ±0.4 min) and two advanced flags that
 * default to false. Each setter stores the value and raises a change notification.
 * BuildSerializableParameterList appends all four options under their property names after the
 * base entries, and TooltipMarkdown returns Markdown help text for them.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Processing;

namespace HXApp.Processing.Steps
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class XicSettings : ProcessingStepBase
    {
        /// <summary>
        /// Both advanced flags default to false; the help text states that by default the most
        /// intense predicted peak, not the monoisotopic one, is used for extraction.
        /// </summary>
        private bool _useMonoisotopicMZ;
        private bool _useIntegratedSpectrumForFitting;

        public XicSettings()
        {
            Name = "XIC Settings";
        }

        /// <summary>
        /// The help text covers width, RT variance and the monoisotopic lock; the
        /// integrated-spectrum flag has no entry.
        /// </summary>
        public override string TooltipMarkdown
        {
            get
            {
                return @"
*HX-specific additional parameters for XIC extraction.*

---

### **Total RT Width (min):** ###
The approximate expected size of an XIC peak. If this value is too small or too large, the resulting integrated spectrum may lead to inaccurate HX measurements. Width should be no smaller than full width half maximum of an elution peak.

### **RT Variance (+/- min):** ###
The RT range where a peak is searched for relative to the mapping RT from the peptide list.

### **[Advanced] Always use monoisotopic m/z (lock):** ###
Whether to strictly use the monoisotopic peak for XIC extraction. By default, the most intense predicted peak is used because the monoisotopic peak is harder to find at high %D.
";
            }
        }

        /// <summary>
        /// The setter enforces no range; per the help text, the width should be no smaller than the
        /// full width at half maximum of an elution peak.
        /// </summary>
        private double _width = 0.5;
        [DisplayName("Total RT Width (min)")]
        [Category("Extraction")]
        public double Width
        {
            get { return _width; }
            set
            {
                _width = value;
                NotifyPropertyChanged(() => Width);
            }
        }

        /// <summary>
        /// Applied on both sides of the mapping RT, per the help text: with a mapping RT of 12.0
        /// min the search spans 11.6 to 12.4 min.
        /// </summary>
        private double _rtVariance = 0.4;
        [DisplayName("RT Variance (+/- min)")]
        [Category("Search")]
        public double RTVariance
        {
            get { return _rtVariance; }
            set
            {
                _rtVariance = value;
                NotifyPropertyChanged(() => RTVariance);
            }
        }

        [DisplayName("Always use monoisotopic m/z (lock)")]
        [Category("Extraction")]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool UseMonoisotopicMZ
        {
            get { return _useMonoisotopicMZ; }
            set
            {
                _useMonoisotopicMZ = value;
                NotifyPropertyChanged(() => UseMonoisotopicMZ);
            }
        }

        [DisplayName("Use integrated spectrum")]
        [Category("Search")]
        [AdvancedProcessingParameter]
        [Browsable(true)]
        public bool UseIntegratedSpectrumForFitting
        {
            get { return _useIntegratedSpectrumForFitting; }
            set
            {
                _useIntegratedSpectrumForFitting = value;
                NotifyPropertyChanged(() => UseIntegratedSpectrumForFitting);
            }
        }

        /// <summary>
        /// Keys match the property names and are added after the base step's parameters.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var steps = base.BuildSerializableParameterList();
            steps.AddParameter("Width", Width);
            steps.AddParameter("RTVariance", RTVariance);
            steps.AddParameter("UseMonoisotopicMZ", UseMonoisotopicMZ);
            steps.AddParameter("UseIntegratedSpectrumForFitting", UseIntegratedSpectrumForFitting);

            return steps;
        }
    }
}
