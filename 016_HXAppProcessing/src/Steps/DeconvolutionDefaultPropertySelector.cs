/*
 * Holds the user-editable defaults for deconvolution and exposes them as grouped, change-notifying
 * properties in the processing-step editor: the method, whether centroiding uses the fitted
 * profile, and the Kaiser-Bessel beta and resampling distance. Each setter stores the value and
 * then raises a change notification so bound views refresh. BuildSerializableParameterList appends
 * all four values under string keys after the base step's own parameters.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core.Processing;
using System.ComponentModel;
using HXApp.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// NonShared creation gives each import its own instance, so edited defaults are not shared
    /// between consumers of the export.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.NonShared)]
    public sealed class DeconvolutionDefaultPropertySelector : ProcessingStepBase
    {
        /// <summary>
        /// The small offset away from a round 0.005 matches the tooltip's note that round
        /// resampling distances produce artifacts in the deconvolved spectrum.
        /// </summary>
        private double _defaultResampling = 0.005001;
        private double _defaultKaiserBeta = 60.0;
        private bool _useFittedPeaks;
        /// <summary>
        /// Left at the enum's default until set, so the initial method is whichever member has
        /// value zero.
        /// </summary>
        private HXDeconvolutionType _defaultType;

        [ImportingConstructor]
        public DeconvolutionDefaultPropertySelector()
        {
            Name = "Deconvolution Default Property Selector";
        }

        public override string TooltipMarkdown
        {
            get
            {
                // Markdown help text for the step; the defaults it quotes (60.0 and 0.005001)
                // mirror the field initializers above and have to be kept in step with them by
                // hand.
                return
                @"
*General parameters for the saved result (.xlresult).*

---

### **Method:** ###
The deconvolution method. Options:
* None: No deconvolution is performed.
* Kaiser-Bessel: A fast, simple, and robust method for deconvolution. This method is recommended for clean profile data.
* Centroid: A centroiding method that uses a Gaussian fit to the peak. This method is recommended for low resolution data.

### **Use fitted profile:** ###
Whether to use the fitted profile for centroiding. If this option is disabled, the raw observed profile will be used instead (not recommended for heavily overlapped data).

### **Beta Value:** ###
The Beta parameter for Kaiser-Bessel deconvolution. This parameter controls the smoothness of the deconvolved spectrum. A higher value will result in a smoother spectrum, but may also result in a loss of resolution. A lower value will result in a sharper spectrum, but may also result in a loss of signal. The default value is 60.0.

### **Resampling Distance:** ###
The distance between points in the resampled spectrum. A smaller value will result in a more accurate deconvolution, but will also increase the computation time. The default value is 0.005001. __Note__: Round values result in artifacts in the deconvolved spectrum (we use an offset of 0.000001).
";
            }
        }

        /// <summary>
        /// The numeric prefixes in the Category names make the three groups sort as general,
        /// centroid, then Kaiser-Bessel when categories are listed alphabetically.
        /// </summary>
        [Category("3. Kaiser-Bessel Defaults"), DisplayName("Resampling Distance"), AdvancedProcessingParameter, Browsable(true)]
        public double DefaultResampling
        {
            get
            {
                return this._defaultResampling;
            }
            set
            {
                this._defaultResampling = value;

                this.NotifyPropertyChanged(() => DefaultResampling);
            }
        }

        [Category("3. Kaiser-Bessel Defaults"), DisplayName("Beta Value"), AdvancedProcessingParameter, Browsable(true)]
        public double DefaultKaiserBeta
        {
            get
            {
                return this._defaultKaiserBeta;
            }
            set
            {
                this._defaultKaiserBeta = value;

                this.NotifyPropertyChanged(() => DefaultKaiserBeta);
            }
        }

        [Category("2. Centroid Defaults"), DisplayName("Use fitted profile"), AdvancedProcessingParameter, Browsable(true)]
        public bool UseFittedPeaks
        {
            get
            {
                return this._useFittedPeaks;
            }
            set
            {
                this._useFittedPeaks = value;

                this.NotifyPropertyChanged(() => UseFittedPeaks);
            }
        }

        [Category("1. General Defaults"), DisplayName("Method"), AdvancedProcessingParameter, Browsable(true)]
        public HXDeconvolutionType DefaultType
        {
            get
            {
                return this._defaultType;
            }
            set
            {
                this._defaultType = value;

                this.NotifyPropertyChanged(() => DefaultType);
            }
        }

        /// <summary>
        /// Appends the four defaults after whatever the base class records; the string keys are the
        /// persisted names, so renaming a property leaves its key unchanged, while renaming a key
        /// changes the saved output.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep ppc = base.BuildSerializableParameterList();
            ppc.AddParameter("DefaultResampling", this.DefaultResampling);
            ppc.AddParameter("DefaultKaiserBeta", this.DefaultKaiserBeta);
            ppc.AddParameter("UseFittedPeaks", this.UseFittedPeaks);
            ppc.AddParameter("DefaultType", this.DefaultType);

            return ppc;
        }
    }
}
