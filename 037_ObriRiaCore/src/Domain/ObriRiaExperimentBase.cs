using System.Collections.Generic;
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace ObriRia.Core.Domain
{
    /// <summary>
    /// Base of the experiments whose molecules (peptides, fragments) come from ObriRia chemistry.
    /// </summary>
    [DataContract(IsReference = true)]
    public abstract class ObriRiaExperimentBase : ExperimentBase
    {
        protected ObriRiaExperimentBase()
        {
        }

        protected ObriRiaExperimentBase(string name, ProjectBase project, IExperimentType experimentType)
            : base(name, project, experimentType)
        {
        }

        /// <summary>
        /// The molecules the experiment looks for.
        /// </summary>
        public abstract IEnumerable<Molecule> MoleculeCollection { get; }
    }
}
