/*
 * Writes the result's summary records under the header from SummarySeries.Header. It implements
 * IExportFormatter directly, without using BaseExport. Result.Summary formats the records as
 * finished strings joined with AttributeDelimiter, and this class writes them line by line. When
 * there are no summaries, nothing is written.
 */
using CrossLink.Core.Domain;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System;
using System.IO;

namespace CrossLink.Core.Export
{
    [Export]
    [Export(typeof(IExportFormatter))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ResultSummaryExport : IExportFormatter
    {
        public string Name { get; protected set; }
        public string Description { get { return @"A set of summarized matches and aggregate results, including ground-truth/entrapment based analysis if provided a ground truth. Summarization performed separately according to the integration target set in the next step. If no ground truth is provided the analysis falls back to a Target:Decoy x Accept:Reject style analysis."; } }
        public bool Enabled { get; set; }

        //Formatting
        public string RecordDelimiter { get; set; }
        public string AttributeDelimiter { get; set; }

        /// <summary>
        /// The header columns come from SummarySeries.Header; the records from result.Summary are
        /// written under them unchanged.
        /// </summary>
        private List<string> _headerCols = SummarySeries.Header;

        [ImportingConstructor()]
        public ResultSummaryExport()
        {
            Name = "Result Summaries";
            AttributeDelimiter = ",";
            // Environment.NewLine makes the record separator platform-dependent: "\r\n" on Windows
            // and "\n" elsewhere.
            RecordDelimiter = Environment.NewLine;
        }

        public string Header
        {
            get { return string.Join(AttributeDelimiter, _headerCols); }
        }

        public bool RequiresAggregation { get { return true; } }

        public void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold)
        {
            // A missing summary, a missing list or an empty list returns before any file is
            // deleted or created, so an older file at the path stays as it was.
            if (result.Summary == null ||
                result.Summary.Summaries == null ||
                result.Summary.Summaries.Count < 1)
            {
                return;
            }

            // Each record arrives already joined with this exporter's AttributeDelimiter.
            WriteToFile(result.Summary.Records(AttributeDelimiter), path);
        }

        public void WriteToFile(IEnumerable<string> records, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    // Unlike BaseExport.WriteToFile, there is no culture switch here, because the
                    // records are already strings.
                    sw.Write(Header + RecordDelimiter);
                    foreach (var item in records)
                    {
                        var row = item + RecordDelimiter;
                        sw.Write(row);
                    }
                    sw.WriteLine();
                }
            }
        }
    }
}
