// Stands in for the outside library ProteoWizard (pwiz.CLI.msdata): the reader list, here with
// one reader, for mzML (plain or indexed; base64 arrays of 32/64-bit floats or integers, with or
// without zlib compression).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using pwiz.CLI.cv;
using pwiz.CLI.data;

namespace pwiz.CLI.msdata
{
    public class ReaderList
    {
        private const string MzML = "mzML";

        public static ReaderList FullReaderList { get; } = new ReaderList();

        /// <summary>
        /// The type of a data file ("mzML"), or "" when no reader knows it.
        /// </summary>
        public string identify(string filename)
        {
            var head = new byte[4096];
            int length;
            using (var stream = File.OpenRead(filename))
                length = stream.Read(head, 0, head.Length);
            var text = Encoding.UTF8.GetString(head, 0, length);
            // The first 4096 bytes are searched for an mzML root tag, and nothing else is
            // recognised; ProteoWizard's full reader list also identifies mzXML, MGF, vendor raw
            // files and more.
            return text.Contains("<mzML") || text.Contains("<indexedmzML") ? MzML : "";
        }

        /// <summary>
        /// Reads the file and adds its data to the list.
        /// </summary>
        public void read(string filename, MSDataList results)
        {
            if (identify(filename) != MzML)
                throw new ArgumentException("Unsupported file format: " + filename, nameof(filename));
            results.Add(ReadMzML(filename));
        }

        private static MSData ReadMzML(string filename)
        {
            var groups = new Dictionary<string, MzMLElement>();
            var spectra = new List<MzMLElement>();
            var chromatograms = new List<MzMLElement>();
            string runId = null;
            var settings = new XmlReaderSettings { IgnoreWhitespace = true, IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore };
            // The whole file is parsed up front and every spectrum and chromatogram element is
            // kept in memory; ProteoWizard's mzML reader reads each one from the file when it is
            // asked for.
            using (var reader = XmlReader.Create(filename, settings))
            {
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        var name = reader.LocalName;
                        if (name == "referenceableParamGroup" || name == "spectrum" || name == "chromatogram")
                        {
                            // ReadFrom leaves the reader on the node after the element.
                            var element = new MzMLElement((XElement) XNode.ReadFrom(reader), groups);
                            if (name == "spectrum")
                                spectra.Add(element);
                            else if (name == "chromatogram")
                                chromatograms.Add(element);
                            else
                                groups[element.Attribute("id")] = element;
                            continue;
                        }
                        if (name == "run")
                            runId = reader.GetAttribute("id");
                    }
                    reader.Read();
                }
            }
            // Only the run id, spectra, chromatograms and parameter groups are kept; the file
            // description, instrument configurations, software and data processing that
            // ProteoWizard's MSData holds are dropped.
            return new MSData(new Run(runId, new SpectrumList(spectra), new ChromatogramList(chromatograms)));
        }
    }

    /// <summary>
    /// One element of an mzML file, with the parameter groups of its file.
    /// </summary>
    internal sealed class MzMLElement
    {
        private readonly XElement _element;
        private readonly IDictionary<string, MzMLElement> _groups;

        public MzMLElement(XElement element, IDictionary<string, MzMLElement> groups)
        {
            _element = element;
            _groups = groups;
        }

        public string Attribute(string name)
        {
            return (string) _element.Attribute(name);
        }

        public int IndexOr(int position)
        {
            return int.TryParse(Attribute("index"), out var index) ? index : position;
        }

        public MzMLElement Child(string localName)
        {
            return Children(localName).FirstOrDefault();
        }

        public IEnumerable<MzMLElement> Children(string localName)
        {
            return _element.Elements().Where(e => e.Name.LocalName == localName).Select(e => new MzMLElement(e, _groups));
        }

        /// <summary>
        /// Adds the element's own parameters, then those of the groups it refers to.
        /// </summary>
        public T FillParams<T>(T container) where T : ParamContainer
        {
            foreach (var child in _element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "cvParam":
                        container.cvParams.Add(new CVParam(CV.FromAccession((string) child.Attribute("accession")), (string) child.Attribute("value"),
                                                           CV.FromAccession((string) child.Attribute("unitAccession"))));
                        break;
                    case "userParam":
                        container.userParams.Add(new UserParam((string) child.Attribute("name"), (string) child.Attribute("value"),
                                                               CV.FromAccession((string) child.Attribute("unitAccession"))));
                        break;
                    case "referenceableParamGroupRef":
                        if (!_groups.TryGetValue((string) child.Attribute("ref") ?? "", out var group))
                            throw new InvalidDataException("Unknown referenceableParamGroup '" + (string) child.Attribute("ref") + "'.");
                        group.FillParams(container);
                        break;
                }
            }
            return container;
        }

        public IList<BinaryDataArray> BinaryDataArrays()
        {
            var defaultLength = int.TryParse(Attribute("defaultArrayLength"), out var length) ? length : -1;
            var arrays = new List<BinaryDataArray>();
            var list = Child("binaryDataArrayList");
            if (list == null)
                return arrays;
            foreach (var arrayElement in list.Children("binaryDataArray"))
            {
                var arrayLength = int.TryParse(arrayElement.Attribute("arrayLength"), out var own) ? own : defaultLength;
                var types = arrayElement.FillParams(new ParamContainer());
                var binary = arrayElement.Child("binary");
                var values = Decode(binary == null ? "" : binary._element.Value, types);
                if (arrayLength >= 0 && values.Length != arrayLength)
                    throw new InvalidDataException(string.Format("Binary array of '{0}' holds {1} values, not {2}.", Attribute("id"), values.Length, arrayLength));
                var array = new BinaryDataArray(values);
                foreach (var param in types.cvParams)
                    array.cvParams.Add(param);
                arrays.Add(array);
            }
            return arrays;
        }

        private static double[] Decode(string base64, ParamContainer types)
        {
            var bytes = Convert.FromBase64String(base64.Trim());
            if (bytes.Length == 0)
                return new double[0];
            // Only zlib or no compression is accepted, and anything else throws; ProteoWizard also
            // decodes the MS-Numpress compressions.
            if (types.hasCVParam(CVID.MS_zlib_compression))
                bytes = Inflate(bytes);
            else if (!types.hasCVParam(CVID.MS_no_compression))
                throw new NotSupportedException("Binary array compression is neither zlib nor none.");

            if (types.hasCVParam(CVID.MS_64_bit_float))
                return ToDoubles(bytes, 8, i => BitConverter.ToDouble(bytes, i));
            if (types.hasCVParam(CVID.MS_32_bit_float))
                return ToDoubles(bytes, 4, i => BitConverter.ToSingle(bytes, i));
            if (types.hasCVParam(CVID.MS_64_bit_integer))
                return ToDoubles(bytes, 8, i => BitConverter.ToInt64(bytes, i));
            if (types.hasCVParam(CVID.MS_32_bit_integer))
                return ToDoubles(bytes, 4, i => BitConverter.ToInt32(bytes, i));
            throw new NotSupportedException("Binary array has no known number type.");
        }

        private static double[] ToDoubles(byte[] bytes, int size, Func<int, double> read)
        {
            if (bytes.Length % size != 0)
                throw new InvalidDataException("Binary array length is not a multiple of " + size + " bytes.");
            var values = new double[bytes.Length / size];
            for (var i = 0; i < values.Length; i++)
                values[i] = read(i * size);
            return values;
        }

        /// <summary>
        /// Unpacks a zlib stream: a 2-byte header, deflate data and a checksum that is not read.
        /// </summary>
        private static byte[] Inflate(byte[] zlib)
        {
            using (var input = new MemoryStream(zlib, 2, zlib.Length - 2))
            using (var deflate = new DeflateStream(input, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                deflate.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
