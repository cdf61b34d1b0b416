/*
 * Holds three advanced peptide-identification settings: MS1 feature validation, a false discovery
 * rate and a gamma score. Each raises a change notification under its own name and is persisted
 * under that same name. The code here only stores and reports the values; nothing in it applies
 * them.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using SelvaTor.Core.Processing;

namespace Proteomics.Processing.Steps
{
    /// <summary>
    /// Unlike the sibling steps, no PartCreationPolicy is given, so whether importers share one
    /// instance is left to the container and the import.
    /// </summary>
    [Export]
    public class PeptideIdentificationParameters : ProcessingStepBase
    {
        /// <summary>
        /// Defaults are MS1 validation on, a false discovery rate of 0.05 and a gamma of 5; a new
        /// instance starts from these until other values are set.
        /// </summary>
        private bool _validateMS1DataForFeatures = true;
        private double _falseDiscoveryRate = 0.05;
        private double _gamma = 5;

        /// <summary>
        /// ImportingConstructor marks this parameterless constructor as the one MEF uses to create
        /// the part.
        /// </summary>
        [ImportingConstructor]
        public PeptideIdentificationParameters()
        {
            Name = "Peptide Identification Parameters (Advanced)";
        }

        [Category("Refinement")]
        [DisplayName("MS1 Features: Verify Charge and Monoisotopic Peak")]
        [Browsable(true)]
        [AdvancedProcessingParameterAttribute]
        public bool ValidateMS1DataForFeatures
        {
            get
            {
                return _validateMS1DataForFeatures;
            }
            set
            {
               _validateMS1DataForFeatures =  value;
               NotifyPropertyChanged(() => ValidateMS1DataForFeatures);
            }
        }

        [Category("MS2 Peptide Identification Settings")]
        [DisplayName("False Discovery Rate")]
        [Browsable(true)]
        [AdvancedProcessingParameterAttribute]
        public double FalseDiscoveryRate
        {
            get
            {
                return _falseDiscoveryRate;
            }
            set
            {
                _falseDiscoveryRate =  value;
                NotifyPropertyChanged(() => FalseDiscoveryRate);
            }
        }

        [Category("MS2 Peptide Identification Settings")]
        [DisplayName("Gamma Score")]
        [Browsable(true)]
        [AdvancedProcessingParameterAttribute]
        public double Gamma
        {
            get
            {
                return _gamma;
            }
            set
            {
               _gamma =  value;
               NotifyPropertyChanged(() => Gamma);
            }
        }

        /// <summary>
        /// Adds the three settings to the base record, each keyed by its property name.
        /// </summary>
        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            var serialization = base.BuildSerializableParameterList();
            serialization.AddParameter("ValidateMS1DataForFeatures", ValidateMS1DataForFeatures);
            serialization.AddParameter("FalseDiscoveryRate", FalseDiscoveryRate);
            serialization.AddParameter("Gamma", Gamma);
            return serialization;
        }
    }
 }
