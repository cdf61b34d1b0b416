using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;

namespace CrossLink.Core.Domain
{
    /// <summary>
    /// The cross-linking kind of experiment: routines tagged for cross-linking suit it, and a
    /// project opens its experiments through <see cref="Experiment.Open"/>.
    /// </summary>
    [Export(typeof(IExperimentType))]
    public class CrossLinkExperimentType : IExperimentType
    {
        public string Name => "CrossLink";

        public IList<Tag> Tags => new List<Tag> { Constants.CrossLinkingTag };

        public ExperimentBase Open(string path, ProjectBase project) => Experiment.Open(path, project);
    }
}
