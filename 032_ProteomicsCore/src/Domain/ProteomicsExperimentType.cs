using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// The proteomics kind of experiment: the identification, transition library and export
    /// routines suit it, and its experiments open with <see cref="Experiment.Open"/>.
    /// </summary>
    [Export(typeof(IExperimentType))]
    public class ProteomicsExperimentType : IExperimentType
    {
        public string Name => "Proteomics";

        public IList<Tag> Tags => new List<Tag> { Constants.ProteinIdentificationTag, Constants.TransitionGroupIdentificationTag, Constants.ExportTag };

        public ExperimentBase Open(string path, ProjectBase project)
        {
            return Experiment.Open(path, project);
        }
    }
}
