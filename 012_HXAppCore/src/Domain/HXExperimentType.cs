using System.Collections.Generic;
using System.ComponentModel.Composition;
using SelvaTor.Core.Domain;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// The HX experiment kind: the shell opens the HX experiments a project lists through it, and
    /// the processing dialog marks the routines of its tag compatible with them.
    /// </summary>
    [Export(typeof(IExperimentType))]
    public class HXExperimentType : IExperimentType
    {
        public string Name => "HX-MS";

        public IList<Tag> Tags => new List<Tag> { Constants.HydrogenDeuteriumExchangeTag };

        public ExperimentBase Open(string path, ProjectBase project)
        {
            return Experiment.Open(path, project);
        }
    }
}
