/*
 * Holds a routine's parameters: the path to a transitions file of reference peptides for iRT
 * normalisation, and a flag for controlling the protein identification FDR. Each setter stores its
 * value and raises a change notification. Both properties are marked persistent, and
 * BuildSerializableParameterList wraps the step for saving.
 */
using SelvaTor.Core.Processing;
using Microsoft.Practices.Prism;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;

namespace Proteomics.Processing
{
    [Export]
    public class TransitionGroupIdentificationParameters : ProcessingStepBase
    {
        private string _RTStandardTSV;
        /// <summary>
        /// Defaults to true, so a new instance controls protein FDR until it is switched off.
        /// </summary>
        private bool _controlProteinFDR = true;

        [ImportingConstructor]
        public TransitionGroupIdentificationParameters()
        {
            Name = "Routine Parameters";
        }
        
        [PersistentParameter]
        [Category("iRT Normalization")]
        [DisplayName("RT Standard Transition File")]
        [Description("The reference peptides for iRT normalization in the transitions .tsv format")]
        public string RTStandardTSV
        {
            get { return _RTStandardTSV; }
            set
            {
                _RTStandardTSV = value;
                // The lambda names the property for the notification, so renaming the property
                // keeps the event in step with it.
                NotifyPropertyChanged(() => RTStandardTSV);
            }
        }

        [PersistentParameter]
        [Category("FDR Control")]
        [DisplayName("Control Protein Identification FDR")]
        [Description("Should we control the intra-run FDR of protein results?")]
        public bool ControlProteinIdentificationFDR
        {
            get { return _controlProteinFDR; }
            set
            {
                _controlProteinFDR = value;
                NotifyPropertyChanged(() => ControlProteinIdentificationFDR);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }
    }
}
