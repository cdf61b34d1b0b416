/*
 * Holds the experiment an export wizard works on and the result that the selection step chose.
 * Next to it is a simple type that pairs an MS1 result with an MS2 result.
 */
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    public class ExportContainer
    {
        public ExportContainer(Experiment experiment)
        {
            Experiment = experiment;
        }

        public Experiment Experiment { get; }
        public Result Result { get; set; }
    }


    public class PeptideIdentificationResultPair
    {
        public PeptideIdentificationResultPair(Result ms1Result, Result ms2Result)
        {
            MS1Identification = ms1Result;
            MS2Identification = ms2Result;
        }

        public Result MS1Identification { get; }
        public Result MS2Identification { get; }
    }
}
