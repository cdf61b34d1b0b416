/*
 * Export contracts for results: the plain formatter writes a whole Result to a path and applies
 * the decoy, reject and q-value filters it is given on each call, while the generic one formats
 * typed records.
 */
using System.Collections.Generic;
using CrossLink.Core.Domain;

namespace CrossLink.Core.Export
{
    /// <summary>
    /// Writes one kind of record of a Result to a delimited text file.
    /// </summary>
    public interface IExportFormatter
    {
        string Name { get; }
        string Description { get; }
        bool Enabled { get; set; }
        string Header { get; }
        string RecordDelimiter { get; set; }
        string AttributeDelimiter { get; set; }
        void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold);
    }

    /// <summary>
    /// PreAggregatedExportArgs uses this form, whose items are written as they are rather than
    /// taken from a Result.
    /// </summary>
    public interface IExportFormatter<T>
    {
        string NestedDelimiter { get; set; }
        bool RequiresAggregation { get; }
        string Record(T item);
        string Export(IEnumerable<T> items);
        void WriteToFile(IEnumerable<T> items, string path);
    }
}
