/*
 * Exposes the MS-GF+ search settings as a MEF-exported processing step that a property grid can
 * edit, grouped by Category and labelled by DisplayName. Most properties read and write straight
 * through to one MSGFPlusParameters instance created in the constructor. The Java stack size,
 * modification count, Percolator flag and Q-value cutoff live in fields of this class instead.
 * Every setter raises a change notification through the base class after storing the value.
 * EnzymeCleaveSite and IsEnzymeFullUnspecific derive from the chosen enzyme, and
 * BuildSerializableParameterList writes each setting out under its property name.
 */
using CLApp.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using MSGFPlus.Processing;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace CLApp.Processing.Steps
{
    using SelvaTor.Core.Processing;

    using MSGFPlus.Processing;

    /// <summary>
    /// Exported as IProcessingStep and as its own type; NonShared makes each import get a fresh
    /// instance with its own MSGFPlusParameters.
    /// </summary>
    [Export(typeof(IProcessingStep))]
    [Export(typeof(MSGFPlusIdentificationStep))]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class MSGFPlusIdentificationStep : ProcessingStepBase
    {
        /// <summary>
        /// These settings are held here rather than in Parameters; their defaults are Percolator
        /// off, the Q-value default from Constants, two modifications per peptide and a 3500 MB
        /// Java stack.
        /// </summary>
        private bool _usePercolator;
        private double _cutoffQValue = Constants.DefaultQValueCutoff;
        private int _numModsPerPeptide = 2;
        private int _javaRuntimeStackSizeMB = 3500;

        /// <summary>
        /// ImportingConstructor marks this parameterless constructor as the one MEF uses to build
        /// the part.
        /// </summary>
        [ImportingConstructor]
        public MSGFPlusIdentificationStep()
        {
            Name = "MS-GF+ Configuration";
            // Parameters is get-only and assigned only here, so the forwarding properties below
            // always act on this one object.
            Parameters = new MSGFPlusParameters();
        }

        /// <summary>
        /// Hidden from the grid; the forwarding properties are the editable view of it, and changes
        /// made directly on this object raise no notification from this class.
        /// </summary>
        [Browsable(false)]
        public MSGFPlusParameters Parameters { get; }

        [Category("Digestion")]
        [DisplayName("Number of tolerable termini")]
        public int NumTolerableTermini
        {
            // No value check happens here; the value goes straight into Parameters.
            get => Parameters.NumTolerableTermini;
            set
            {
                Parameters.NumTolerableTermini = value;
                // The notification runs after the value is stored, so a listener reading the
                // property sees the new value.
                NotifyPropertyChanged(() => NumTolerableTermini);
            }
        }

        /// <summary>
        /// Hidden from the grid but still forwarded to Parameters and serialized like the visible
        /// settings.
        /// </summary>
        [Browsable(false)]
        [Category("Performance")]
        [DisplayName("Number of threads")]
        public int NumThreads
        {
            get => Parameters.NumThreads;
            set
            {
                Parameters.NumThreads = value;
                NotifyPropertyChanged(() => NumThreads);
            }
        }

        [Category("Performance")]
        [DisplayName("Java Stack Size (MB)")]
        public int JavaRuntimeStackSizeMB
        {
            // Stored in a field of this class rather than forwarded to Parameters.
            get => _javaRuntimeStackSizeMB;
            set
            {
                _javaRuntimeStackSizeMB = value;
                NotifyPropertyChanged(() => JavaRuntimeStackSizeMB);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Length Minimum")]
        public int MinPepLength
        {
            get => Parameters.MinPepLength;
            set
            {
                Parameters.MinPepLength = value;
                NotifyPropertyChanged(() => MinPepLength);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Length Maximum")]
        public int MaxPepLength
        {
            get => Parameters.MaxPepLength;
            set
            {
                Parameters.MaxPepLength = value;
                NotifyPropertyChanged(() => MaxPepLength);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Charge Minimum")]
        public int MinPepCharge
        {
            // The forwarded member is MinCharge, while the serialized key uses the property name
            // MinPepCharge.
            get => Parameters.MinCharge;
            set
            {
                Parameters.MinCharge = value;
                NotifyPropertyChanged(() => MinPepCharge);
            }
        }

        [Category("Digestion")]
        [DisplayName("Peptide Charge Maximum")]
        public int MaxPepCharge
        {
            get => Parameters.MaxCharge;
            set
            {
                Parameters.MaxCharge = value;
                NotifyPropertyChanged(() => MaxPepCharge);
            }
        }

        [Category("Database Search")]
        [DisplayName("Number of matches per spectrum")]
        public int NumMatchesPerSpec
        {
            get => Parameters.NumMatchesPerSpec;
            set
            {
                Parameters.NumMatchesPerSpec = value;
                NotifyPropertyChanged(() => NumMatchesPerSpec);
            }
        }

        [Category("Database Search")]
        [DisplayName("Output additional features")]
        public bool OutputAdditionalFeatures
        {
            get => Parameters.OutputAdditionalFeatures;
            set
            {
                Parameters.OutputAdditionalFeatures = value;
                NotifyPropertyChanged(() => OutputAdditionalFeatures);
            }
        }

        [Category("Database Search")]
        [DisplayName("Perform decoy search")]
        public bool SearchDecoyDataBase
        {
            get => Parameters.SearchDecoyDataBase;
            set
            {
                Parameters.SearchDecoyDataBase = value;
                NotifyPropertyChanged(() => SearchDecoyDataBase);
            }
        }

        [Category("Database Search")]
        [DisplayName("Isotope error range")]
        public string IsotopeErrorRange
        {
            // Passed through as free text with no parsing here.
            get => Parameters.IsotopeErrorRange;
            set
            {
                Parameters.IsotopeErrorRange = value;
                NotifyPropertyChanged(() => IsotopeErrorRange);
            }
        }

        [Category("Experiment")]
        [DisplayName("Instrument")]
        public InstrumentID InstrumentID
        {
            get => Parameters.InstrumentID;
            set
            {
                Parameters.InstrumentID = value;
                NotifyPropertyChanged(() => InstrumentID);
            }
        }

        [Category("Experiment")]
        [DisplayName("Fragmentation method")]
        public FragmentMethodID FragmentMethodID
        {
            get => Parameters.FragmentMethodID;
            set
            {
                Parameters.FragmentMethodID = value;
                NotifyPropertyChanged(() => FragmentMethodID);
            }
        }

        [Category("Peptide")]
        [DisplayName("Enzyme")]
        public EnzymeID EnzymeID
        {
            // Changing EnzymeID also changes what EnzymeCleaveSite and IsEnzymeFullUnspecific
            // return, but only EnzymeID's own change is notified.
            get => Parameters.EnzymeID;
            set
            {
                Parameters.EnzymeID = value;
                NotifyPropertyChanged(() => EnzymeID);
            }
        }

        [Category("Experiment")]
        [DisplayName("Protocol")]
        public ProtocolID ProtocolID
        {
            get => Parameters.ProtocolID;
            set
            {
                Parameters.ProtocolID = value;
                NotifyPropertyChanged(() => ProtocolID);
            }
        }

        [Category("Database Search")]
        [DisplayName("Precursor tolerance")]
        public double MassTolerance
        {
            // Reads and writes the Value of the PrecursorMassTolerance object held by Parameters;
            // its unit is set separately through MassToleranceOption.
            get => Parameters.PrecursorMassTolerance.Value;
            set
            {
                Parameters.PrecursorMassTolerance.Value = value;
                NotifyPropertyChanged(() => MassTolerance);
            }
        }

        [Category("Database Search")]
        [DisplayName("Precursor tolerance units")]
        public MassToleranceOption MassToleranceOption
        {
            get => Parameters.PrecursorMassTolerance.Option;
            set
            {
                Parameters.PrecursorMassTolerance.Option = value;
                NotifyPropertyChanged(() => MassToleranceOption);
            }
        }

        [Category("Modifications")]
        [DisplayName("Max modifications per peptide")]
        public int NumModsPerPeptide
        {
            get => _numModsPerPeptide;
            set
            {
                _numModsPerPeptide = value;
                NotifyPropertyChanged(() => NumModsPerPeptide);
            }
        }

        /// <summary>
        /// Hidden from the grid yet still serialized with the other settings.
        /// </summary>
        [Browsable(false), Category("PSM Selection"), DisplayName("Run Percolator")]
        public bool UsePercolator
        {
            get => _usePercolator;
            set
            {
                _usePercolator = value;
                NotifyPropertyChanged(() => UsePercolator);
            }
        }

        [Category("PSM Selection"), DisplayName("Cutoff Q-value")]
        public double CutoffQValue
        {
            get => _cutoffQValue;
            set
            {
                _cutoffQValue = value;
                NotifyPropertyChanged(() => CutoffQValue);
            }
        }

        [Browsable(false)]
        public CleaveSiteType EnzymeCleaveSite
        {
            get
            {
                // Sorts the enzymes into two cases: FullUnspecific and the next six give
                // CleaveSiteType.C, and Lys_N and AspN give CleaveSiteType.N.
                switch (EnzymeID)
                {
                    case EnzymeID.FullUnspecific:
                    case EnzymeID.Trypsin:
                    case EnzymeID.Chymotrypsin:
                    case EnzymeID.ArgC:
                    case EnzymeID.Lys_C:
                    case EnzymeID.AlphaLP:
                    case EnzymeID.GluC:
                        return CleaveSiteType.C;

                    case EnzymeID.Lys_N:
                    case EnzymeID.AspN:
                        return CleaveSiteType.N;

                    // Any other EnzymeID value throws ArgumentException, so adding an enzyme to
                    // the enum without a case here makes this getter fail for it.
                    default:
                        throw new ArgumentException("Missing cleavage information for MSGF+ enzyme.");
                }
            }
        }

        [Browsable(false)]
        public bool IsEnzymeFullUnspecific => EnzymeID == EnzymeID.FullUnspecific;

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            // Adds each setting to the base step's entry under its nameof key, so renaming a
            // property changes the stored key; the tolerance unit is written before its value, and
            // the derived EnzymeCleaveSite and IsEnzymeFullUnspecific are not written.
            var step = base.BuildSerializableParameterList();
            step.AddParameter(nameof(NumTolerableTermini), NumTolerableTermini);
            step.AddParameter(nameof(NumThreads), NumThreads);
            step.AddParameter(nameof(JavaRuntimeStackSizeMB), JavaRuntimeStackSizeMB);
            step.AddParameter(nameof(MinPepLength), MinPepLength);
            step.AddParameter(nameof(MaxPepLength), MaxPepLength);
            step.AddParameter(nameof(MinPepCharge), MinPepCharge);
            step.AddParameter(nameof(MaxPepCharge), MaxPepCharge);
            step.AddParameter(nameof(NumMatchesPerSpec), NumMatchesPerSpec);
            step.AddParameter(nameof(OutputAdditionalFeatures), OutputAdditionalFeatures);
            step.AddParameter(nameof(SearchDecoyDataBase), SearchDecoyDataBase);
            step.AddParameter(nameof(IsotopeErrorRange), IsotopeErrorRange);
            step.AddParameter(nameof(InstrumentID), InstrumentID);
            step.AddParameter(nameof(FragmentMethodID), FragmentMethodID);
            step.AddParameter(nameof(EnzymeID), EnzymeID);
            step.AddParameter(nameof(ProtocolID), ProtocolID);
            step.AddParameter(nameof(MassToleranceOption), MassToleranceOption);
            step.AddParameter(nameof(MassTolerance), MassTolerance);
            step.AddParameter(nameof(NumModsPerPeptide), NumModsPerPeptide);
            step.AddParameter(nameof(UsePercolator), UsePercolator);
            step.AddParameter(nameof(CutoffQValue), CutoffQValue);
            return step;
        }
    }
}
