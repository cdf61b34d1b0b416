/*
 * Holds the score switches for an OpenSwathWorkflow parameter set as a bindable view model, one
 * property per score kind. Each property pairs a backing field with a getter and a setter; the
 * setter stores the new value and then raises a change notification through the inherited
 * NotifyPropertyChanged, passing a lambda that names the property. The attributes on each property
 * supply a parameter key with a type name, a persistence name, a category, a display label and
 * help text. Toggles typed as string start as the text "true", while toggles typed as bool start
 * as false. The class-level Export with a NonShared creation policy makes MEF build a separate
 * instance for each import, so values set on one instance are not seen by another.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using OpenMS.Parameters;
using OpenMS.Parameters.SelvaTor.Attributes;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
    /// <summary>
    /// The "Scores" name given here matches the Category attribute placed on every property below,
    /// so the class and its properties are grouped under one label.
    /// </summary>
    [OpenMSNodeParameterMSSAttribute("Scores")]

    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class Scores : ViewModelBase, IOpenMSParameters
    {

        #region fields
        /// <summary>
        /// String toggles keep their value as text, and this one starts as the literal "true", so
        /// the score is on until another string is assigned.
        /// </summary>
        private string _UseShapeScore = "true";

        /// <summary>
        /// Same text default as the shape score field; the setter keeps whatever string it is
        /// given, so a value other than "true" or "false" is stored as it is.
        /// </summary>
        private string _UseCoelutionScore= "true";

        private string _UseRtScore = "true";

        private string _UseLibraryScore = "true";

        private string _UseIntensityScore = "true";

        private string _UseNrPeaksScore = "true";

        private string _UseTotalXicScore = "true";

        /// <summary>
        /// Has no initializer, so it starts as false. This is one of the bool-typed toggles, unlike
        /// the string-typed total XIC field above it.
        /// </summary>
        private bool _UseTotalMiScore;

        private string _UseSnScore = "true";

        private string _UseMiScore= "true";

        private string _UseDiaScores = "true";

        /// <summary>
        /// Starts as false, like every bool field in this class, because none of them has an
        /// initializer.
        /// </summary>
        private bool _UseMs1Correlation;

        private bool _UseSonarScores;

        private bool _UseIonMobilityScores;

        private bool _UseMs1Fullscan;

        /// <summary>
        /// Text-typed MS1 MI toggle, on by default, while the neighbouring MS1 full-scan field is a
        /// bool that starts off.
        /// </summary>
        private string _UseMs1Mi = "true";

        private bool _UseUisScores;
        #endregion

        #region properties
        /// <summary>
        /// The first attribute argument is the parameter key and the second is its type name; the
        /// type name is "string" here because the property is a string, and the bool properties
        /// below use "bool". AdvancedProcessingParameter together with Browsable(false) hides the
        /// property from a standard property grid.
        /// </summary>
        [OpenMSItemParameterMSS("use_shape_score", "string")]
        [PersistentParameter("UseShapeScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Shape Score")]
        [Description("Use the shape score (this score measures the similarity in shape of the transitions using a cross-correlation)")]
        public string UseShapeScore
        {
            get
            {
                return _UseShapeScore;
            }
            set
            {
                // The field is written before the notification, so a listener reading
                // UseShapeScore in its handler sees the new value; there is no equality check, so
                // assigning the same value again still raises the event.
                _UseShapeScore = value;
                // The lambda names the property for the notification; renaming the property
                // updates this reference as well, which a literal string would not.
                NotifyPropertyChanged(() => UseShapeScore);
            }
        }



        [OpenMSItemParameterMSS("use_coelution_score", "string")]
        [PersistentParameter("UseCoelutionScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Coelution Score")]
        [Description("Use the coelution score (this score measures the similarity in coelution of the transitions using a cross-correlation)")]
        public string UseCoelutionScore
        {
            get
            {
                return _UseCoelutionScore;
            }
            set
            {
                // Same store-then-notify order as the other setters in this class.
                _UseCoelutionScore = value;
                NotifyPropertyChanged(() => UseCoelutionScore);
            }
        }


        [OpenMSItemParameterMSS("use_rt_score", "string")]
        [PersistentParameter("UseRtScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Rt Score")]
        [Description("Use the retention time score (this score measure the difference in retention time)")]
        public string UseRtScore
        {
            get
            {
                return _UseRtScore;
            }
            set
            {
                _UseRtScore = value;
                NotifyPropertyChanged(() => UseRtScore);
            }
        }


        [OpenMSItemParameterMSS("use_library_score", "string")]
        [PersistentParameter("UseLibraryScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Library Score")]
        [Description("Use the library score")]
        public string UseLibraryScore
        {
            get
            {
                return _UseLibraryScore;
            }
            set
            {
                // Any string is accepted and stored as given; no parsing to a boolean happens in
                // this class.
                _UseLibraryScore = value;
                NotifyPropertyChanged(() => UseLibraryScore);
            }
        }


        [OpenMSItemParameterMSS("use_intensity_score", "string")]
        [PersistentParameter("UseIntensityScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Intensity Score")]
        [Description("Use the intensity score")]
        public string UseIntensityScore
        {
            get
            {
                return _UseIntensityScore;
            }
            set
            {
                _UseIntensityScore = value;
                NotifyPropertyChanged(() => UseIntensityScore);
            }
        }


        [OpenMSItemParameterMSS("use_nr_peaks_score", "string")]
        [PersistentParameter("UseNrPeaksScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Nr Peaks Score")]
        [Description("Use the number of peaks score")]
        public string UseNrPeaksScore
        {
            get
            {
                return _UseNrPeaksScore;
            }
            set
            {
                _UseNrPeaksScore = value;
                NotifyPropertyChanged(() => UseNrPeaksScore);
            }
        }


        [OpenMSItemParameterMSS("use_total_xic_score", "string")]
        [PersistentParameter("UseTotalXicScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Total Xic Score")]
        [Description("Use the total XIC score")]
        public string UseTotalXicScore
        {
            get
            {
                return _UseTotalXicScore;
            }
            set
            {
                _UseTotalXicScore = value;
                NotifyPropertyChanged(() => UseTotalXicScore);
            }
        }

        /// <summary>
        /// Declared with the type name "bool" to match its CLR type, unlike the string-typed
        /// toggles around it, so its key carries a different declared type.
        /// </summary>
        [OpenMSItemParameterMSS("use_total_mi_score", "bool")]
        [PersistentParameter("UseTotalMiScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Total Mi Score")]
        [Description("Use the total MI score")]
        public bool UseTotalMiScore
        {
            get
            {
                return _UseTotalMiScore;
            }
            set
            {
                // Store first, then notify, matching every other setter in this class.
                _UseTotalMiScore = value;
                NotifyPropertyChanged(() => UseTotalMiScore);
            }
        }

        [OpenMSItemParameterMSS("use_sn_score", "string")]
        [PersistentParameter("UseSnScore")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Sn Score")]
        [Description("Use the SN (signal to noise) score")]
        public string UseSnScore
        {
            get
            {
                return _UseSnScore;
            }
            set
            {
                _UseSnScore = value;
                NotifyPropertyChanged(() => UseSnScore);
            }
        }


        /// <summary>
        /// Only this property and UseMs1Mi lack AdvancedProcessingParameter and Browsable(false),
        /// so these two stay visible in a standard property grid while every other score toggle is
        /// hidden.
        /// </summary>
        [OpenMSItemParameterMSS("use_mi_score", "string")]
        [PersistentParameter("UseMiScore")]
        [Category("Scores")]
        [DisplayName("Use Mi Score")]
        [Description("Use the MI (mutual information) score")]
        public string UseMiScore
        {
            get
            {
                return _UseMiScore;
            }
            set
            {
                _UseMiScore = value;
                NotifyPropertyChanged(() => UseMiScore);
            }
        }



        /// <summary>
        /// The description says that turning this off stops fragment ion spectra from being used
        /// for scoring; because the property is a string, turning it off means assigning text
        /// rather than a boolean.
        /// </summary>
        [OpenMSItemParameterMSS("use_dia_scores", "string")]
        [PersistentParameter("UseDiaScores")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Dia Scores")]
        [Description(
            "Use the DIA (SWATH) scores. If turned off, will not use fragment ion spectra for scoring.")]
        public string UseDiaScores
        {
            get
            {
                return _UseDiaScores;
            }
            set
            {
                _UseDiaScores = value;
                NotifyPropertyChanged(() => UseDiaScores);
            }
        }



        /// <summary>
        /// A bool toggle that starts as false, so MS1 correlation scoring is off until it is set.
        /// </summary>
        [OpenMSItemParameterMSS("use_ms1_correlation", "bool")]
        [PersistentParameter("UseMs1Correlation")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Ms1 Correlation")]
        [Description("Use the correlation scores with the MS1 elution profiles")]
        public bool UseMs1Correlation
        {
            get
            {
                return _UseMs1Correlation;
            }
            set
            {
                _UseMs1Correlation = value;
                NotifyPropertyChanged(() => UseMs1Correlation);
            }
        }


        /// <summary>
        /// SONAR scoring is also off by default, since its backing field is a bool with no
        /// initializer.
        /// </summary>
        [OpenMSItemParameterMSS("use_sonar_scores", "bool")]
        [PersistentParameter("UseSonarScores")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Sonar Scores")]
        [Description("Use the scores for SONAR scans (scanning swath)")]
        public bool UseSonarScores
        {
            get
            {
                return _UseSonarScores;
            }
            set
            {
                _UseSonarScores = value;
                NotifyPropertyChanged(() => UseSonarScores);
            }
        }

        /// <summary>
        /// The same attribute set as the other hidden bool toggles; only its key, label and text
        /// differ.
        /// </summary>
        [OpenMSItemParameterMSS("use_ion_mobility_scores", "bool")]
        [PersistentParameter("UseIonMobilityScores")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Ion Mobility Scores")]
        [Description("Use the scores for Ion Mobility scans")]
        public bool UseIonMobilityScores
        {
            get
            {
                return _UseIonMobilityScores;
            }
            // The blank line before this setter's body has no effect; the setter behaves like
            // every other one in the class.
            set
            
            {
                // The new value is stored before the event is raised, so handlers read the updated
                // flag.
                _UseIonMobilityScores = value;
                NotifyPropertyChanged(() => UseIonMobilityScores);
            }
        }


        /// <summary>
        /// Off by default. The description says that enabling it scores with the full MS1 scan at
        /// the peak apex.
        /// </summary>
        [OpenMSItemParameterMSS("use_ms1_fullscan", "bool")]
        [PersistentParameter("UseMs1Fullscan")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Ms1 Fullscan")]
        [Description("Use the full MS1 scan at the peak apex for scoring (ppm accuracy of precursor and isotopic pattern)")]
        public bool UseMs1Fullscan
        {
            get
            {
                return _UseMs1Fullscan;
            }
            set
            {
                _UseMs1Fullscan = value;
                NotifyPropertyChanged(() => UseMs1Fullscan);
            }
        }


        /// <summary>
        /// Shown in a standard property grid like UseMiScore, because it carries no
        /// Browsable(false) attribute, and it starts as the text "true".
        /// </summary>
        [OpenMSItemParameterMSS("use_ms1_mi", "string")]
        [PersistentParameter("UseMs1Mi")]
        [Category("Scores")]
        [DisplayName("Use Ms1 Mi")]
        [Description("Use the MS1 MI score")]
        public string UseMs1Mi
        {
            get
            {
                return _UseMs1Mi;
            }
            set
            {
                // The string is stored without any check, so the value read back is exactly the
                // value that was assigned.
                _UseMs1Mi = value;
                NotifyPropertyChanged(() => UseMs1Mi);
            }
        }


        /// <summary>
        /// The last toggle in the class: a hidden bool that starts as false, declared with the type
        /// name "bool".
        /// </summary>
        [OpenMSItemParameterMSS("use_uis_scores", "bool")]
        [PersistentParameter("UseUisScores")]
        [AdvancedProcessingParameter]
        [Browsable(false)]
        [Category("Scores")]
        [DisplayName("Use Uis Scores")]
        [Description("Use UIS scores for peptidoform identification ")]
        public bool UseUisScores
        {
            get
            {
                return _UseUisScores;
            }
            set
            {
                // Writes the field before raising the event, following the same order as every
                // setter above.
                _UseUisScores = value;
                NotifyPropertyChanged(() => UseUisScores);
            }
        }

        #endregion
    }
}
