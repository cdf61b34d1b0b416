using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using SelvaTor.Core.Domain;

namespace Proteomics.Core.Domain
{
    /// <summary>
    /// One LC-MS(/MS) acquisition of an experiment; the data file is reached through Sample.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Run
    {
        private static readonly string[] _openFormats = { ".mzML", ".mzXML" };

        public Run(Sample sample, Experiment experiment)
        {
            Sample = sample;
            Experiment = experiment;
        }

        [DataMember(Order = 0)]
        public Sample Sample { get; set; }

        /// <summary>
        /// Not serialized; Experiment.Open sets it again.
        /// </summary>
        public Experiment Experiment { get; set; }

        /// <summary>
        /// Open-format files (mzML, mzXML) holding this run's data: the sample file itself when it
        /// is in such a format, then any converted file of the same name beside it.
        /// </summary>
        public IEnumerable<string> AvailableOpenFormats
        {
            get
            {
                var path = Sample.FullPath;
                foreach (var extension in _openFormats)
                {
                    if (string.Equals(Path.GetExtension(path), extension, System.StringComparison.OrdinalIgnoreCase))
                        yield return path;
                }

                foreach (var extension in _openFormats)
                {
                    var converted = Path.ChangeExtension(path, extension);
                    if (!string.Equals(converted, path, System.StringComparison.OrdinalIgnoreCase) && File.Exists(converted))
                        yield return converted;
                }
            }
        }

        public override string ToString()
        {
            return Sample?.FileName;
        }
    }
}
