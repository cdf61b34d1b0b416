using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;

namespace CLApp.Core.Domain
{
    /// <summary>
    /// The covalent labelling experiments: the shell opens a project's CL experiments with it, and
    /// its tag marks the CL routines as suiting them.
    /// </summary>
    [Export(typeof(IExperimentType))]
    public class CLExperimentType : IExperimentType
    {
        public string Name => "Covalent Labeling";

        public IList<Tag> Tags => new List<Tag> { Constants.CovalentLabelingTag };

        public ExperimentBase Open(string path, ProjectBase project)
        {
            return Experiment.Open(path, project);
        }
    }
}
