/*
 * Writes items of type T as delimited text. A subclass supplies the Header, a Record for one item,
 * and an Export(Result, …) that filters the result and hands the items to WriteToFile.
 * Export(items) builds the whole text in memory. WriteToFile streams the header and then each
 * record, with every record followed by RecordDelimiter. Records are formatted under the invariant
 * culture. ConvertType gives the text label for each CrossLinkType.
 */
using CrossLink.Core.Domain;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CrossLink.Core.Export
{
    public abstract class BaseExport<T> : IExportFormatter, IExportFormatter<T>
    {
        /// <summary>
        /// The defaults put a comma between attributes, a semicolon between values nested inside
        /// one attribute, and "\n" between records.
        /// </summary>
        public BaseExport(string attributeDelimiter = ",", string nestedDelimiter = ";", string recordDelimiter = "\n")
        {
            AttributeDelimiter = attributeDelimiter;
            NestedDelimiter = nestedDelimiter;
            RecordDelimiter = recordDelimiter;
        }

        public string Name { get; protected set; } = "Base";
        public bool Enabled { get; set; }
        public abstract string Description { get; }
        public string RecordDelimiter { get; set; }
        public string AttributeDelimiter { get; set; }
        public string NestedDelimiter { get; set; }

        public abstract string Header { get; }
        public virtual bool RequiresAggregation { get; } = true;

        public string Export(IEnumerable<T> items)
        {
            // The header comes first, then one Record per item, all joined by RecordDelimiter with
            // no trailing delimiter; for header H and items a and b, the result is "H\na\nb".
            // Unlike WriteToFile, this path does not switch the culture.
            return string.Join(RecordDelimiter, (new string[] { Header }).Concat(from item in items select Record(item)).ToArray());
        }

        public void WriteToFile(IEnumerable<T> items, string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(Header + RecordDelimiter);
                    // Numbers are written with the invariant culture, so a decimal comma can't
                    // clash with the delimiter.
                    var culture = CultureInfo.CurrentCulture;
                    // The items are enumerated inside this block, so lazy filter lambdas also run
                    // under the invariant culture. The finally block restores the caller's culture
                    // even when Record or the enumeration throws.
                    CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
                    try
                    {
                        foreach (var item in items)
                        {
                            var row = Record(item) + RecordDelimiter;
                            sw.Write(row);
                        }
                    }
                    finally
                    {
                        CultureInfo.CurrentCulture = culture;
                    }
                    // The last record already ends with RecordDelimiter, so the file ends with
                    // that delimiter followed by the writer's newline.
                    sw.WriteLine();
                }
            }
        }

        public abstract string Record(T item);
        public abstract void Export(Result result, string path, bool removeDecoys, bool removeRejects, double qThreshold);

        /// <summary>
        /// Any value not listed below maps to an empty string.
        /// </summary>
        public static string ConvertType(CrossLinkType type)
        {
            switch (type)
            {
                case CrossLinkType.CleavedCrossLink:
                    return "cleaved link";

                case CrossLinkType.CrossLinked:
                    return "cross-linked";

                case CrossLinkType.DeadEnd:
                    return "mono-link";

                case CrossLinkType.SelfLinked:
                    return "loop-link";

                case CrossLinkType.Free:
                    return "free";

                case CrossLinkType.CrossLinkedPlusDeadEnd:
                    return "cross-link + mono-link";
            }

            return "";
        }
    }
}
