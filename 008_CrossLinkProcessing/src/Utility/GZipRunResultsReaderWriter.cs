/*
 * Stores lists of run results in a cache file and loads them back, then attaches them to the given
 * experiment. Write always uses the first serializer in the list. Read tries each serializer in
 * turn until one returns a non-null list. It then points each result at the experiment's matching
 * run, resets its cross-linker and interns the results.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System;
using CrossLink.Core.Domain;
using CrossLink.Processing.Steps;
using SelvaTor.Core.Performance;
using SelvaTor.Core.Serialization;
using System.IO;

namespace CrossLink.Processing.Utility
{
    public interface ICacheReaderWriter
    {
        List<RunResult> Read(string path);

        void Write(List<RunResult> rrs, string path);
    }

    public class GZipRunResultsReaderWriter : ICacheReaderWriter
    {
        /// <summary>
        /// Order matters: Write uses only the first entry, while Read tries all three in this
        /// order, so a file produced by any of them can be loaded.
        /// </summary>
        private static readonly IList<ISerializer> _serializers = new List<ISerializer>()
        {
            new GzipXmlBinarySerializer(),
            new BsonSerializer(),
            new XmlBinarySerializer()
        };

        protected Experiment Experiment { get; }

        public GZipRunResultsReaderWriter(Experiment exp)
        {
            Experiment = exp;
        }

        public List<RunResult> Read(string path)
        {
            List<RunResult> rrs = null;

            foreach (var serializer in _serializers)
            {
                // Any exception from opening or deserializing is swallowed so that the next
                // serializer gets a turn. A file that none of them can read ends in the exception
                // below.
                try
                {
                    using (var stream = new FileStream(path, FileMode.Open))
                    {
                        rrs = serializer.Deserialize<List<RunResult>>(stream).ToList();
                        if (rrs != null)
                            break;
                    }
                }
                catch (Exception) { }
            }

            if (rrs == null) throw new Exception("Could not read cached results");

            foreach (var rr in rrs)
            {
                // Each deserialized run is replaced by the experiment's own run with the same
                // source file name. If none matches, Run becomes null.
                rr.Run = Experiment.Runs
                    .FirstOrDefault(r => r.Source.FileName == rr.Run.Source.FileName);

                // Free peptides get no cross-linker; every other type takes the experiment's
                // current one.
                rr.LinkedPeptide.CrossLinker = rr.LinkedPeptide.Type == CrossLinkType.Free ? null : Experiment.CrossLinker;
            }

            Steps.CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(rrs, null);

            return rrs;
        }

        public void Write(List<RunResult> rrs, string path)
        {
            // Null or empty input writes nothing, so any existing file at the path stays as it is.
            if (rrs == null || !rrs.Any()) return;

            Steps.CrossLinkPeptideSearch.DefaultProcessor.InternXLsAndAssignIDs(rrs, null);
            // Interning and collapsing act on the whole list passed in, including results that the
            // filter below leaves out of the file.
            RunResult.CollapseDataForSerialization(rrs, GlobalPerformanceSettings.Default.PForOptions);

            // only the results belonging to the first result's sample are written
            var key = rrs[0].Run.Sample.FileName;

            using (var file = new FileStream(path, FileMode.Create))
            {
                _serializers.First().Serialize(file, rrs.Where(rr => rr.Run.Sample.FileName == key).ToList());
            }
        }
    }
}
