/*
 * Loads peak-group results from an SQLite results database into ScoredTransitionResult objects,
 * filtered by q-value. GetScoredTransitionResults first reads two whole lookup tables into
 * dictionaries: protein accessions per peptide and per-transition intensities and annotations per
 * feature. It then streams the main joined query and completes each row from those dictionaries.
 * As an iterator, it opens the connection only when enumeration starts and keeps it open until
 * enumeration ends or the enumerator is disposed.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using OpenDIA.Core.Domain;

namespace OpenDIA.Core.Data
{
    class OSWReader
    {
        /// <summary>
        /// Database file path, used only to build the connection string when enumeration begins.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// Only stores the path, so a missing or unreadable file surfaces on first enumeration, not
        /// here.
        /// </summary>
        public OSWReader(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Rows are kept only when their SCORE_MS2.QVALUE is strictly below the cutoff: with the
        /// default 0.01, a q-value of 0.009 is returned and one of exactly 0.01 is not.
        /// </summary>
        public IEnumerable<ScoredTransitionResult> GetScoredTransitionResults(double qValueCutoff = 0.01)
        {
            // Peptide id to protein accessions joined by ';'.
            var proteins = new Dictionary<long, string>();
            // Feature id to the ';'-joined area intensities, apex intensities and fragment
            // annotations of its transitions.
            var transitionAggrInfo = new Dictionary<long, (string, string, string)>();

            using (SQLiteConnection connection = new SQLiteConnection($"Data Source={_path}"))
            {
                connection.Open();

                #region QueryProteinInfo

                using (var proteinQueryCommand = new SQLiteCommand(connection))
                {

                    proteinQueryCommand.CommandText = @"
                        SELECT PEPTIDE_ID AS id_peptide,
                               GROUP_CONCAT(PROTEIN.PROTEIN_ACCESSION,';') AS ProteinName
                        FROM PEPTIDE_PROTEIN_MAPPING
                        INNER JOIN PROTEIN ON PEPTIDE_PROTEIN_MAPPING.PROTEIN_ID = PROTEIN.ID
                        GROUP BY PEPTIDE_ID;";

                    using (var proteinReader = proteinQueryCommand.ExecuteReader())
                    {
                        while (proteinReader.Read())
                        {
                            // GROUP BY PEPTIDE_ID gives one row per peptide, so Add never sees a
                            // duplicate key here.
                            proteins.Add(proteinReader.GetInt64(0), proteinReader.GetString(1).ToString());
                        }
                    }
                }

                #endregion

                #region QueryAggrInfo

                using (var aggrQueryCommand = new SQLiteCommand(connection))
                {
                    // Each annotation is transition id, type plus ordinal, and charge joined by
                    // '_', e.g. id 12, type y, ordinal 5, charge 1 gives "12_y5_1".
                    aggrQueryCommand.CommandText = @"
                        SELECT FEATURE_ID AS id,
                               GROUP_CONCAT(AREA_INTENSITY,';') AS aggr_Peak_Area,
                               GROUP_CONCAT(APEX_INTENSITY,';') AS aggr_Peak_Apex,
                               GROUP_CONCAT(TRANSITION.ID || '_' || TRANSITION.TYPE || TRANSITION.ORDINAL || '_' || TRANSITION.CHARGE,';') AS aggr_Fragment_Annotation
                        FROM FEATURE_TRANSITION
                        INNER JOIN TRANSITION ON FEATURE_TRANSITION.TRANSITION_ID = TRANSITION.ID
                        GROUP BY FEATURE_ID;";

                    using (var aggrReader = aggrQueryCommand.ExecuteReader())
                    {
                        while (aggrReader.Read())
                        {
                            // GROUP BY FEATURE_ID keeps keys unique, so Add does not throw on
                            // duplicates.
                            transitionAggrInfo.Add(aggrReader.GetInt64(0), (aggrReader.GetString(1), aggrReader.GetString(2), aggrReader.GetString(3)));
                        }
                    }
                }

                #endregion

                using (var command = new SQLiteCommand(connection))
                {
                    // assay_rt is EXP_RT minus DELTA_RT, e.g. 30.5 - 0.5 = 30.0. Because the WHERE
                    // clause tests a column of the left-joined SCORE_MS2, features with no score
                    // row give a NULL comparison and are dropped.
                    command.CommandText = @"
                        SELECT RUN.ID AS id_run,
                               PEPTIDE.ID AS id_peptide,
                               PRECURSOR.ID AS transition_group_id,
                               PRECURSOR.DECOY AS decoy,
                               RUN.ID AS run_id,
                               RUN.FILENAME AS filename,
                               FEATURE.EXP_RT AS RT,
                               FEATURE.EXP_RT - FEATURE.DELTA_RT AS assay_rt,
                               FEATURE.DELTA_RT AS delta_rt,
                               FEATURE.NORM_RT AS iRT,
                               PRECURSOR.LIBRARY_RT AS assay_iRT,
                               FEATURE.NORM_RT - PRECURSOR.LIBRARY_RT AS delta_iRT,
                               FEATURE.ID AS id,
                               PEPTIDE.UNMODIFIED_SEQUENCE AS Sequence,
                               PEPTIDE.MODIFIED_SEQUENCE AS FullPeptideName,
                               PRECURSOR.CHARGE AS Charge,
                               PRECURSOR.PRECURSOR_MZ AS mz,
                               FEATURE_MS2.AREA_INTENSITY AS Intensity,
                               FEATURE_MS1.AREA_INTENSITY AS aggr_prec_Peak_Area,
                               FEATURE_MS1.APEX_INTENSITY AS aggr_prec_Peak_Apex,
                               FEATURE.LEFT_WIDTH AS leftWidth,
                               FEATURE.RIGHT_WIDTH AS rightWidth,
                               SCORE_MS2.RANK AS peak_group_rank,
                               SCORE_MS2.SCORE AS d_score,
                               SCORE_MS2.QVALUE AS m_score
                        FROM PRECURSOR
                        INNER JOIN PRECURSOR_PEPTIDE_MAPPING ON PRECURSOR.ID = PRECURSOR_PEPTIDE_MAPPING.PRECURSOR_ID
                        INNER JOIN PEPTIDE ON PRECURSOR_PEPTIDE_MAPPING.PEPTIDE_ID = PEPTIDE.ID
                        INNER JOIN FEATURE ON FEATURE.PRECURSOR_ID = PRECURSOR.ID
                        INNER JOIN RUN ON RUN.ID = FEATURE.RUN_ID
                        LEFT JOIN FEATURE_MS1 ON FEATURE_MS1.FEATURE_ID = FEATURE.ID
                        LEFT JOIN FEATURE_MS2 ON FEATURE_MS2.FEATURE_ID = FEATURE.ID
                        LEFT JOIN SCORE_MS2 ON SCORE_MS2.FEATURE_ID = FEATURE.ID
                        WHERE SCORE_MS2.QVALUE < @qValueCutoff;";
                    // Bound as a parameter rather than formatted into the SQL text.
                    command.Parameters.AddWithValue("@qValueCutoff", qValueCutoff);

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Column indexes follow the SELECT order exactly; column 0 (id_run) is
                            // not read, and RunID comes from the duplicate run_id at index 4. Only
                            // the three intensity columns from optional MS1/MS2 rows are
                            // null-checked and become NaN.
                            var scoredTransition = new ScoredTransitionResult
                            {
                                PeptideId = reader.GetInt64(1),
                                GroupID = reader.GetInt64(2),
                                Decoy = reader.GetInt32(3),
                                RunID = reader.GetInt64(4),
                                FileName = reader.GetString(5),
                                RT = reader.GetDouble(6),
                                AssayRT = reader.GetDouble(7),
                                DeltaRT = reader.GetDouble(8),
                                iRT = reader.GetDouble(9),
                                AssayiRT = reader.GetDouble(10),
                                DeltaiRT = reader.GetDouble(11),
                                ID = reader.GetInt64(12),
                                Sequence = reader.GetString(13),
                                FullPeptideName = reader.GetString(14),
                                Charge = reader.GetInt32(15),
                                MZ = reader.GetDouble(16),
                                Intensity = reader.IsDBNull(17) ? double.NaN : reader.GetDouble(17),
                                AggrPrecPeakArea = reader.IsDBNull(18) ? double.NaN : reader.GetDouble(18),
                                AggrPrecPeakApex = reader.IsDBNull(19) ? double.NaN : reader.GetDouble(19),
                                LeftWidth = reader.GetDouble(20),
                                RightWidth = reader.GetDouble(21),
                                PeakGroupRank = reader.GetInt32(22),
                                DScore = reader.GetDouble(23),
                                MScore = reader.GetDouble(24)
                            };
                            // Throws KeyNotFoundException if the peptide has no protein mapping
                            // row, since the lookup indexes the dictionary directly.
                            scoredTransition.ProteinName = proteins[scoredTransition.PeptideId];
                            // Likewise throws if the feature has no FEATURE_TRANSITION rows.
                            var (area, apex, fragAnnot) = transitionAggrInfo[scoredTransition.ID];
                            // Invariant culture makes '.' the decimal separator whatever the
                            // current locale, so "1.5;2" parses to [1.5, 2].
                            scoredTransition.AggrPeakArea = area.Split(';').Select((val) => { return double.Parse(val, CultureInfo.InvariantCulture); }).ToList();
                            scoredTransition.AggrPeakApex = apex.Split(';').Select((val) => { return double.Parse(val, CultureInfo.InvariantCulture); }).ToList();
                            // Split yields one entry per transition of the feature, e.g.
                            // "12_y5_1;13_b3_2" gives two annotations.
                            scoredTransition.AggrFragmentAnnotation = fragAnnot.Split(';').ToList();

                            // Each result is yielded while the reader is still open, so a caller
                            // that stops early disposes the reader and connection through the
                            // using blocks.
                            yield return scoredTransition;
                        }
                    }
                }
            }
        }
    }
}
