/*
 * Parses MS-GF+ mzIdentML text into a flat list of peptide spectrum matches, all built inside the
 * constructor. The XML is deserialized once, then lookup dictionaries are built from the sequence
 * and input collections: database sequences by id, peptides with their evidences by peptide id,
 * and spectrum file names by spectra data id. The first spectrum identification list is then
 * walked result by result and item by item, reading scores and ion statistics from cvParam and
 * userParam entries by name. One match is emitted per peptide evidence reference, so a peptide
 * found in several proteins yields several matches.
 */
using ObriRia.Core.DataProvider.MZIdentML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using System.Runtime.Serialization;
using System.Globalization;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// MS-GF+ Output parser (mzIdentML) implementation.
    /// </summary>
    public class MSGFPlusOutputMZIdentML : MSGFPlusOutput
    {
        /// <summary>
        /// Filled only by the constructor; PeptideSpectrumMatches returns this same list, so its
        /// order is result order, then item order, then evidence reference order.
        /// </summary>
        private readonly IList<PeptideSpectrumMatch> _psms;

        /// <summary>
        /// Initializes new instance of <see cref="MSGFPlusOutputMZIdentML"/> class.
        /// </summary>
        /// <param name="mzidContent">mzIdentML content.</param>
        /// <param name="decoyTag">Tag to determine decoy from target entries.</param>
        public MSGFPlusOutputMZIdentML(string mzidContent, string decoyTag = "XXX")
        {
            _psms = new List<PeptideSpectrumMatch>();

            MzIdentMLType? mzid = null;
            // XmlSerializer maps the whole document onto the MzIdentMLType tree; malformed XML or
            // an unexpected root element makes Deserialize throw InvalidOperationException rather
            // than return null.
            XmlSerializer serializer = new XmlSerializer(typeof(MzIdentMLType));
            using (var sr = new StringReader(mzidContent))
            using (var xr = System.Xml.XmlReader.Create(sr))
                mzid = (MzIdentMLType?)serializer.Deserialize(xr);

            // A null result stops construction here, before any dictionary is built.
            if (mzid == null)
                throw new SerializationException("Cannot deserialize mzid content.");

            // Keyed by DBSequence id so each evidence can resolve its dBSequence_ref; Add throws
            // ArgumentException on a repeated id, which aborts the parse.
            Dictionary<string, DBSequenceType> dbSeqDic = new Dictionary<string, DBSequenceType>();

            foreach (DBSequenceType dbSeq in mzid.SequenceCollection.DBSequence)
                dbSeqDic.Add(dbSeq.id, dbSeq);

            // Each peptide id maps to the peptide itself plus its evidences keyed by evidence id,
            // so an identification item's peptide_ref and evidence refs resolve with two lookups.
            Dictionary<string, Tuple<PeptideType, Dictionary<string, PeptideEvidenceType>>> peptideEvidenceDic =
                new Dictionary<string, Tuple<PeptideType, Dictionary<string, PeptideEvidenceType>>>();

            foreach (PeptideType peptide in mzid.SequenceCollection.Peptide)
            {
                peptideEvidenceDic.Add(peptide.id, new Tuple<PeptideType, Dictionary<string, PeptideEvidenceType>>(
                    peptide, new Dictionary<string, PeptideEvidenceType>()
                    ));
            }

            // Runs only after every peptide is registered, because each evidence is filed under
            // its peptide_ref; a ref with no matching peptide throws KeyNotFoundException.
            foreach (PeptideEvidenceType peptideEvidence in mzid.SequenceCollection.PeptideEvidence)
            {
                var peptidePair = peptideEvidenceDic[peptideEvidence.peptide_ref];
                
                // A repeated evidence id under the same peptide keeps the first entry instead of
                // throwing.
                if (!peptidePair.Item2.ContainsKey(peptideEvidence.id))
                    peptidePair.Item2.Add(peptideEvidence.id, peptideEvidence);
            }

            // Maps each spectra data id to its name, which becomes SpecFile on every match from
            // results that reference it; a repeated id throws.
            Dictionary<string, string> spectraDataDic = new Dictionary<string, string>();
            foreach (SpectraDataType spectraData in mzid.DataCollection.Inputs.SpectraData)
            {
                spectraDataDic.Add(spectraData.id, spectraData.name);
            }

            // Only the first identification list is read; any further lists are ignored, and an
            // empty list array throws.
            foreach (var spectrumResult in mzid.DataCollection.AnalysisData.SpectrumIdentificationList[0].SpectrumIdentificationResult)
            {
                string spectraDataRef = spectrumResult.spectraData_ref;
                string specFile = spectraDataDic[spectraDataRef];

                // MS:1001115 carries the scan number; when it is absent or not an integer,
                // TryParse leaves scanNumber at 0.
                int.TryParse(spectrumResult.cvParam.FirstOrDefault(x => x.accession == "MS:1001115")?.value, out int scanNumber);


                // Parsed with the invariant culture so a "." decimal separator is read regardless
                // of the machine's locale; a missing value gives 0.
                double.TryParse(spectrumResult.cvParam.FirstOrDefault(x => x.accession == "MS:1000016")?.value, NumberStyles.Float, CultureInfo.InvariantCulture, out double retentionTime);
                
                var retentionTimeUnit = spectrumResult.cvParam.FirstOrDefault(x => x.accession == "MS:1000016")?.unitName;

                // Values are brought to minutes: 1800 with unit "second" becomes 30, and 0.5 with
                // unit "hour" becomes 30; any other unit name, and a parsed NaN, are left as read.
                if (!double.IsNaN(retentionTime) && !string.IsNullOrEmpty(retentionTimeUnit))
                {
                    if (retentionTimeUnit == "second")
                        retentionTime /= 60;
                    else if (retentionTimeUnit == "hour")
                        retentionTime *= 60;
                }

                string spectrumId = spectrumResult.spectrumID;
                // A result can hold several ranked items; each produces its own matches, all
                // sharing this result's spectrum file, scan number and retention time.
                foreach (SpectrumIdentificationItemType identificationItem in spectrumResult.SpectrumIdentificationItem)
                {
                    double calculatedMZ = identificationItem.calculatedMassToCharge;
                    double experimentalMZ = identificationItem.experimentalMassToCharge;
                    int charge = identificationItem.chargeState;
                    
                    // Each score is found by cvParam name; a missing or unparsable entry yields 0,
                    // so a real 0 cannot be told apart from absence.
                    int.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:RawScore")?.value, 
                        out int msgfScore);
                    int.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:DeNovoScore")?.value, 
                        out int denovoScore);
                    
                    double.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:SpecEValue")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double specEValue);
                    double.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:EValue")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double eValue);
                    double.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:QValue")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double qValue);
                    double.TryParse(identificationItem.cvParam.FirstOrDefault(x => x.name == "MS-GF:PepQValue")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double pepQValue);

                    // Ion statistics and error figures come from userParam entries, again by name
                    // and with the same 0 default; only fragmentationMethod stays null when its
                    // entry is absent.
                    int.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "IsotopeError")?.value, 
                        out int isotopeError);
                    string? fragmentationMethod = identificationItem.userParam.FirstOrDefault(x => x.name == "AssumedDissociationMethod")?.value;
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "ExplainedIonCurrentRatio")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double explainedIonRatio);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "NTermIonCurrentRatio")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double nTermIonRatio);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "CTermIonCurrentRatio")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double cTermIonRatio);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "MS2IonCurrent")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double ms2IonCurrent);
                    int.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "NumMatchedMainIons")?.value, 
                        out int numMatchedMainIons);

                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "MeanErrorAll")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double meanErrorAll);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "StdevErrorAll")?.value, 
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double stdevErrorAll);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "MeanErrorTop7")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double meanErrorTop7);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "StdevErrorTop7")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double stdevErrorTop7);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "MeanRelErrorAll")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double meanRelErrorAll);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "StdevRelErrorAll")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double stdevRelErrorAll);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "MeanRelErrorTop7")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double meanRelErrorTop7);
                    double.TryParse(identificationItem.userParam.FirstOrDefault(x => x.name == "StdevRelErrorTop7")?.value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double stdevRelErrorTop7);

                    // Throws KeyNotFoundException if the item references a peptide that is not in
                    // the sequence collection.
                    var peptidePair = peptideEvidenceDic[identificationItem.peptide_ref];
                    string peptideSequence = peptidePair.Item1.PeptideSequence;
                    
                    // One list per item, assigned by reference to every match created for that
                    // item's evidences, so changing it through one match changes it for all of
                    // them.
                    List<Tuple<int, double>> mods = new List<Tuple<int, double>>();
                    
                    if (peptidePair.Item1.Modification != null)
                    {
                        // For "PEPTIDE" (length 7), location 0 maps to 0, location 3 maps to 2,
                        // and location 8, the C-terminus, maps to 6.
                        foreach (ModificationType mod in peptidePair.Item1.Modification)
                        {
                            // mzIdentML locations are 1-based with 0 for the N-terminus and
                            // length + 1 for the C-terminus, so subtracting one gives 0-based
                            // residue indices, and terminal mods go on the first or last residue.
                            mods.Add(new Tuple<int, double>(Math.Min(Math.Max(mod.location - 1, 0), peptideSequence.Length - 1), mod.monoisotopicMassDelta));
                        }
                    }

                    // One match per evidence reference; the evidence is looked up only among this
                    // peptide's own evidences, so a ref belonging to another peptide throws
                    // KeyNotFoundException.
                    foreach (var evidenceRef in identificationItem.PeptideEvidenceRef)
                    {
                        var peptideEvidence = peptidePair.Item2[evidenceRef.peptideEvidence_ref];
                        // This holds the database entry's accession, which is also what
                        // ProteinName receives.
                        string proteinSequence = dbSeqDic[peptideEvidence.dBSequence_ref].accession;

                        // Decoy status is a case-sensitive substring test on the accession; with
                        // the default tag "XXX", an accession such as "XXX_P12345" counts as a
                        // decoy.
                        bool isDecoy = proteinSequence.Contains(decoyTag);

                        // Flanking residues are the first character of pre and post, so an empty
                        // flank string throws IndexOutOfRangeException; a fresh Guid gives every
                        // match its own identity even when several come from one item.
                        PeptideSpectrumMatch psm = new PeptideSpectrumMatch()
                        {
                            Guid = Guid.NewGuid(),
                            IsDecoy = isDecoy,
                            SpecFile = specFile,
                            SpecID = spectrumId,
                            ScanNumber = scanNumber,
                            
                            RT = retentionTime,
                            RTUnit = retentionTimeUnit,

                            ExperimentalPrecursorMZ = experimentalMZ,
                            CalculatedPrecursorMZ = calculatedMZ,
                            IsotopeError = isotopeError,
                            PeptideCharge = charge,
                            
                            PeptideSequence = peptideSequence,
                            FlankNAminoAcid = peptideEvidence.pre[0],
                            FlankCAminoAcid = peptideEvidence.post[0],
                            Modifications = mods,
                            
                            ProteinName = proteinSequence,
                            
                            FragmentationMethod = fragmentationMethod,
                            
                            DeNovoScore = denovoScore,
                            MSGFScore = msgfScore,
                            
                            SpecEValue = specEValue,
                            EValue = eValue,
                            QValue = qValue,
                            PepQValue = pepQValue,
                            
                            ExplainedIonCurrentRatio = explainedIonRatio,
                            NTermIonCurrentRatio = nTermIonRatio,
                            CTermIonCurrentRatio = cTermIonRatio,
                            MS2IonCurrent = ms2IonCurrent ,
                            NumMatchedMainIons = numMatchedMainIons,

                            MeanErrorAll = meanErrorAll,
                            StdevErrorAll = stdevErrorAll,
                            MeanErrorTop7 = meanErrorTop7,
                            StdevErrorTop7 = stdevErrorTop7,

                            MeanRelErrorAll = meanRelErrorAll,
                            StdevRelErrorAll = stdevRelErrorAll,
                            MeanRelErrorTop7 = meanRelErrorTop7,
                            StdevRelErrorTop7 = stdevRelErrorTop7
                        };
                        
                        _psms.Add(psm);
                    }

                }
            }
        }

        /// <summary>
        /// Peptide spectrum matches (PSM).
        /// </summary>
        public override IEnumerable<PeptideSpectrumMatch> PeptideSpectrumMatches => _psms;
    }
}
