using System;
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core;
using CsvHelper;
using CsvHelper.Configuration;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace MSGFPlus.Processing
{
    /// <summary>
    /// MS-GF+ Output parser (TSV) implemenetation.
    /// </summary>
    public class MSGFPlusOutputTSV : MSGFPlusOutput
    {
        /// <summary>
        /// Filled once in the constructor, one entry per TSV row.
        /// </summary>
        private readonly IList<PeptideSpectrumMatch> _psms;

        /// <summary>
        /// Initializes the new instance of <see cref="MSGFPlusOutputTSV"/> class.
        /// </summary>
        /// <param name="tsvContent">The TSV content to parse.</param>
        /// <param name="decoyTag">The string tag to determine decoys from targets.</param>
        /// <remarks>
        /// MS-GF+ doesn't provide error columns for v2021.9.09.
        /// </remarks>
        public MSGFPlusOutputTSV(string tsvContent, string decoyTag = "XXX")
        {
            _psms = new List<PeptideSpectrumMatch>();

            using (StringReader sr = new StringReader(tsvContent))
            using (CsvReader csv = new CsvReader(sr, CultureInfo.InvariantCulture)
            {
                Configuration = { Delimiter = "\t" }
            })
            {

                // The class map binds column headers to record properties; a header it cannot
                // match makes reading throw.
                csv.Configuration.RegisterClassMap<TSVPeptideIdentificationClassMap>();
                var records = csv.GetRecords<TSVPeptideIdentification>().ToList();

                // Matches signed decimal deltas such as "+15.995"; an integer delta without a
                // decimal point is not recognised.
                var modReg = new Regex(@"[\+\-]\d+\.\d+");

                foreach (var record in records)
                {
                    PeptideSpectrumMatch psm = new PeptideSpectrumMatch();

                    psm.Guid = Guid.NewGuid();
                    psm.SpecFile = record.SpecFile;
                    psm.SpecID = record.SpecID;
                    psm.ScanNumber = record.ScanNumber;
                    psm.ExperimentalPrecursorMZ = record.PrecursorMZ;
                    // Recovers the theoretical m/z from the ppm error: 500 m/z with +2 ppm gives
                    // 500 / 1.000002, about 499.999.
                    psm.CalculatedPrecursorMZ = 1_000_000 * record.PrecursorMZ / (1_000_000 + record.PrecrusorErrorPPM);
                    psm.IsotopeError = record.IsotopeError;
                    psm.PeptideCharge = record.PeptideCharge;

                    psm.PeptideSequenceWithMods = record.PeptideSequence;

                    // Removing the mass deltas leaves "K.PEPTIDE.R": the flanking residues, the
                    // dots and the bare sequence.
                    string tempSeq = Regex.Replace(record.PeptideSequence, modReg.ToString(), string.Empty);

                    // Drops one flank residue and its dot from each end; a string shorter than
                    // four characters throws.
                    psm.PeptideSequence = tempSeq.Substring(2, tempSeq.Length - 4);
                    psm.FlankCAminoAcid = tempSeq.Last();
                    psm.FlankNAminoAcid = tempSeq.First();


                    psm.ProteinName = record.ProteinName;

                    psm.DeNovoScore = record.DeNovoScore;
                    psm.MSGFScore = record.MSGFScore;
                    psm.SpecEValue = record.SpecEValue;
                    psm.EValue = record.EValue;
                    psm.QValue = record.QValue;
                    psm.PepQValue = record.PepQValue;
                    psm.FragmentationMethod = record.FragmentationMethod;
                    psm.IsDecoy = record.ProteinName.Contains(decoyTag);

                    List<Tuple<int, string>> tempMods = new List<Tuple<int, string>>();

                    foreach (var mod in modReg.Matches(psm.PeptideSequenceWithMods))
                    {
                        // Each match holds a single capture, so this adds one entry per
                        // modification.
                        foreach (Capture item in ((Match)mod).Captures)
                        {
                            tempMods.Add(new Tuple<int, string>(
                                item.Index, item.Value
                            ));
                        }
                    }
                    tempMods = tempMods.OrderBy(item => item.Item1).ToList();
                    psm.Modifications = new List<Tuple<int, double>>();

                    // Three covers the N flank, its dot and the shift to a 0-based residue index;
                    // each earlier delta's length is then added so the positions count residues
                    // only. In "K.P+15.995EP.R" the delta at index 3 maps to 0, meaning it follows
                    // residue P; an N-terminal delta, before the first residue, goes on residue 0.
                    int offset = 3;
                    for (int i = 0; i < tempMods.Count; i++)
                    {
                        psm.Modifications.Add(new Tuple<int, double>(
                            Math.Max(tempMods[i].Item1 - offset, 0),
                            double.Parse(tempMods[i].Item2, CultureInfo.InvariantCulture)
                            ));
                        // The text length is used, so "+15.995" moves later positions back by
                        // seven.
                        offset += tempMods[i].Item2.Length;
                    }

                    _psms.Add(psm);
                }
            }
        }

        /// <summary>
        /// Peptide spectrum matches.
        /// </summary>
        public override IEnumerable<PeptideSpectrumMatch> PeptideSpectrumMatches => _psms;
    }
}
