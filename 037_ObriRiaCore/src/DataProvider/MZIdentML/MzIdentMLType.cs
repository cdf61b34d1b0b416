/*
 * These classes map mzIdentML onto plain XmlSerializer types, with properties named after the XML
 * elements and attributes they read. Under the root, the SequenceCollection branch holds proteins,
 * peptides and peptide evidences. The DataCollection branch holds the input spectra files and the
 * identification results. Objects point at each other only through string ids such as peptide_ref,
 * dBSequence_ref, peptideEvidence_ref and spectraData_ref, so readers must build id lookups to
 * join them.
 */
using System.Xml.Serialization;

namespace ObriRia.Core.DataProvider.MZIdentML
{
    /// <summary>
    /// Root of an mzIdentML 1.1 document for XmlSerializer. Only the parts that the PSM readers
    /// use are declared; every other element of the file is skipped when reading.
    /// </summary>
    [XmlRoot("MzIdentML", Namespace = Namespace)]
    [XmlType(Namespace = Namespace)]
    public class MzIdentMLType
    {
        /// <summary>
        /// Every type is bound to this namespace. A file whose root carries any other namespace
        /// does not match, and XmlSerializer.Deserialize then throws InvalidOperationException.
        /// </summary>
        public const string Namespace = "http://psidev.info/psi/pi/mzIdentML/1.1";

        public SequenceCollectionType SequenceCollection { get; set; }

        public DataCollectionType DataCollection { get; set; }

        /// <summary>
        /// An XmlAttribute without a name uses the property name, so the lowercase names must match
        /// the file exactly.
        /// </summary>
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string version { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class SequenceCollectionType
    {
        /// <summary>
        /// With XmlElement on an array, the repeated elements sit directly under the parent with no
        /// wrapper element; the array can be null when none occur.
        /// </summary>
        [XmlElement("DBSequence")]
        public DBSequenceType[] DBSequence { get; set; }

        [XmlElement("Peptide")]
        public PeptideType[] Peptide { get; set; }

        [XmlElement("PeptideEvidence")]
        public PeptideEvidenceType[] PeptideEvidence { get; set; }
    }

    /// <summary>
    /// A protein of the searched database; the accession is its name in the FASTA.
    /// </summary>
    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class DBSequenceType
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string accession { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class PeptideType
    {
        /// <summary>
        /// The plain residue string; modifications are held separately with their positions.
        /// </summary>
        public string PeptideSequence { get; set; }

        [XmlElement("Modification")]
        public ModificationType[] Modification { get; set; }

        [XmlAttribute]
        public string id { get; set; }
    }

    /// <summary>
    /// Location 0 is the peptide N-terminus, 1..length the residues and length + 1 the
    /// C-terminus.
    /// </summary>
    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class ModificationType
    {
        /// <summary>
        /// An absent location attribute leaves the default 0, which reads as the N-terminus.
        /// </summary>
        [XmlAttribute]
        public int location { get; set; }

        [XmlAttribute]
        public double monoisotopicMassDelta { get; set; }
    }

    /// <summary>
    /// One occurrence of a peptide in a protein, with the residues before and after it ("-" at a
    /// protein end).
    /// </summary>
    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class PeptideEvidenceType
    {
        [XmlAttribute]
        public string id { get; set; }

        /// <summary>
        /// peptide_ref matches a PeptideType.id, and dBSequence_ref matches a DBSequenceType.id.
        /// </summary>
        [XmlAttribute]
        public string peptide_ref { get; set; }

        [XmlAttribute]
        public string dBSequence_ref { get; set; }

        [XmlAttribute]
        public string pre { get; set; }

        [XmlAttribute]
        public string post { get; set; }

        /// <summary>
        /// An absent attribute leaves this false; the value is parsed as xs:boolean, so only
        /// "true", "false", "1" or "0" are accepted.
        /// </summary>
        [XmlAttribute]
        public bool isDecoy { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class DataCollectionType
    {
        public InputsType Inputs { get; set; }

        public AnalysisDataType AnalysisData { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class InputsType
    {
        [XmlElement("SpectraData")]
        public SpectraDataType[] SpectraData { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class SpectraDataType
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string name { get; set; }

        /// <summary>
        /// location names the spectra file that results point at through spectraData_ref.
        /// </summary>
        [XmlAttribute]
        public string location { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class AnalysisDataType
    {
        [XmlElement("SpectrumIdentificationList")]
        public SpectrumIdentificationListType[] SpectrumIdentificationList { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class SpectrumIdentificationListType
    {
        [XmlElement("SpectrumIdentificationResult")]
        public SpectrumIdentificationResultType[] SpectrumIdentificationResult { get; set; }

        [XmlAttribute]
        public string id { get; set; }
    }

    /// <summary>
    /// The identifications of one spectrum; its cvParams carry the scan number and start time.
    /// </summary>
    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class SpectrumIdentificationResultType
    {
        [XmlElement("SpectrumIdentificationItem")]
        public SpectrumIdentificationItemType[] SpectrumIdentificationItem { get; set; }

        /// <summary>
        /// Parameter values stay strings here; readers find them by accession or name and parse
        /// them.
        /// </summary>
        [XmlElement("cvParam")]
        public CVParamType[] cvParam { get; set; }

        [XmlElement("userParam")]
        public UserParamType[] userParam { get; set; }

        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string spectrumID { get; set; }

        /// <summary>
        /// This matches a SpectraDataType.id, and spectrumID identifies the spectrum within that
        /// file.
        /// </summary>
        [XmlAttribute]
        public string spectraData_ref { get; set; }
    }

    /// <summary>
    /// One peptide matched to the spectrum, with its scores as cvParams and userParams.
    /// </summary>
    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class SpectrumIdentificationItemType
    {
        [XmlElement("PeptideEvidenceRef")]
        public PeptideEvidenceRefType[] PeptideEvidenceRef { get; set; }

        [XmlElement("cvParam")]
        public CVParamType[] cvParam { get; set; }

        [XmlElement("userParam")]
        public UserParamType[] userParam { get; set; }

        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public int chargeState { get; set; }

        [XmlAttribute]
        public double experimentalMassToCharge { get; set; }

        [XmlAttribute]
        public double calculatedMassToCharge { get; set; }

        [XmlAttribute]
        public string peptide_ref { get; set; }

        /// <summary>
        /// Neither rank nor passThreshold is applied here; filtering on them is left to the
        /// readers.
        /// </summary>
        [XmlAttribute]
        public int rank { get; set; }

        [XmlAttribute]
        public bool passThreshold { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class PeptideEvidenceRefType
    {
        /// <summary>
        /// An item can carry several of these when its peptide occurs in more than one protein;
        /// each matches a PeptideEvidenceType.id.
        /// </summary>
        [XmlAttribute]
        public string peptideEvidence_ref { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class CVParamType
    {
        [XmlAttribute]
        public string cvRef { get; set; }

        [XmlAttribute]
        public string accession { get; set; }

        [XmlAttribute]
        public string name { get; set; }

        /// <summary>
        /// The unit attributes are optional and stay null when absent.
        /// </summary>
        [XmlAttribute]
        public string value { get; set; }

        [XmlAttribute]
        public string unitAccession { get; set; }

        [XmlAttribute]
        public string unitName { get; set; }
    }

    [XmlType(Namespace = MzIdentMLType.Namespace)]
    public class UserParamType
    {
        [XmlAttribute]
        public string name { get; set; }

        [XmlAttribute]
        public string value { get; set; }
    }
}
