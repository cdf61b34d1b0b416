/*
 * A DIA sample file tied to its experiment, serialized as a data contract that keeps shared
 * references.
 */
using System.Runtime.Serialization;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// One DIA (SWATH) data file of an experiment.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Run : Sample
    {
        public Run(string fileName, string fullPath, Experiment experiment, IDataProvider dataProvider)
            : base(fileName, fullPath, dataProvider)
        {
            // File name, path and data provider are handled by Sample.
            Experiment = experiment;
        }

        public Experiment Experiment { get; set; }
    }
}
