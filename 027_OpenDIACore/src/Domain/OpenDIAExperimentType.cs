using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;

namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// The OpenDIA experiment type: a project opens its OpenDIA experiments through it, and the
    /// processing dialog marks the routines of its tag as compatible.
    /// </summary>
    [Export(typeof(IExperimentType))]
    public class OpenDIAExperimentType : IExperimentType
    {
        public string Name => "OpenDIA";

        public IList<Tag> Tags => new List<Tag> { Constants.DataIndependentAcquisitionTag };

        public ExperimentBase Open(string path, ProjectBase project)
        {
            return Experiment.Open(path, project);
        }
    }
}
