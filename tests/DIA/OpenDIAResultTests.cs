/*
 * Checks two ways scored OpenSWATH results reach the domain model. One test saves an experiment
 * whose result names a scored TSV, reopens the experiment and loads the rows. It checks that each
 * row is tied to its run by file name and that numbers and semicolon lists are parsed. The other
 * builds a small .osw SQLite database and calls the internal OSW reader by reflection with a
 * q-value cutoff. Both tests work under a fresh temporary path and remove it in a finally block.
 */
namespace SelvaTor.Tests.DIA
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;
    using OpenDIA.Core.Domain;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Processing;
    using Xunit;

    public class OpenDIAResultTests
    {
        /// <summary>
        /// Header of the scored TSV. The data row in the first test follows this order, so a column
        /// added here needs a value at the same position in that row.
        /// </summary>
        private static readonly string[] Columns =
        {
            "transition_group_id", "decoy", "run_id", "filename", "RT", "assay_rt", "delta_rt", "iRT", "assay_iRT", "delta_iRT", "id", "Sequence",
            "FullPeptideName", "Charge", "mz", "Intensity", "aggr_prec_Peak_Area", "aggr_prec_Peak_Apex", "leftWidth", "rightWidth",
            "peak_group_rank", "d_score", "m_score", "ProteinName", "aggr_Peak_Area", "aggr_Peak_Apex", "aggr_Fragment_Annotation"
        };

        /// <summary>
        /// A saved result comes back with its experiment; its scored table is read, and each row
        /// is tied to the run of the same name (run10 is not run1).
        /// </summary>
        [Fact]
        public void SavedResultReopensWithItsTableAndRuns()
        {
            var root = Path.Combine(Path.GetTempPath(), "dia-" + Guid.NewGuid().ToString("N"));
            try
            {
                var project = new ProjectBase(Path.Combine(root, "p" + ProjectBase.FileExtension));
                var experiment = new Experiment("exp", project, null);
                experiment.CreateDirectoryStructure();
                // The two run names share a prefix. The row names run10, so matching by prefix
                // would pick run1 and fail the Assert.Same below.
                experiment.Runs.Add(new Run("run1.mzML", null, experiment, null));
                experiment.Runs.Add(new Run("run10.mzML", null, experiment, null));
                // The result names only the TSV file, which is written into the result's own
                // directory. That directory has to exist before the write.
                var result = new Result(experiment)
                {
                    OpenSWATHResultsFileName = "scored.tsv",
                    ProcessingRoutine = new PersistedProcessingRoutine { TypeId = "routine", Name = "OpenSWATH" }
                };
                experiment.Results.Add(result);
                Directory.CreateDirectory(result.Directory);
                // One row: run10 by full path, RT 1260 s, assay RT 1250, iRT 30.5 against 30, and
                // q 0.001. Its two proteins and its transition areas, apexes and annotations are
                // semicolon lists in matching order.
                File.WriteAllLines(Path.Combine(result.Directory, "scored.tsv"), new[]
                {
                    string.Join("\t", Columns),
                    "7\t0\t1\t/data/run10.mzML\t1260\t1250\t10\t30.5\t30\t0.5\t99\tPEPTIDEK\tPEPTIDEK\t2\t464.7347\t3e5\t1e4\t2e3\t1230\t1290\t1\t2.5\t0.001\tP1;P2\t100;200.5\t10;20\t10_y3_1;13_y6_1"
                });
                // Saving lets Experiment.Open below read the result and runs back from disk
                // instead of from the objects above.
                experiment.Save();

                var reopened = Experiment.Open(experiment.Location, project);
                var saved = Assert.Single(reopened.Results);
                Assert.Equal(result.Name, saved.Name);
                Assert.Equal("routine", saved.ProcessingRoutine.TypeId);
                saved.LoadTransitionResults();

                var row = Assert.Single(saved.TransitionResults);
                // Runs[1] is run10. The row's /data/run10.mzML is matched on its file name,
                // whatever directory precedes it.
                Assert.Same(reopened.Runs[1], row.Run);
                Assert.Equal(7, row.GroupID);
                // RT in the file is in seconds: 1260 / 60 = 21 minutes.
                Assert.Equal(21, row.RTMinutes);
                // Semicolon lists become arrays in file order, so "100;200.5" becomes { 100, 200.5
                // }.
                Assert.Equal(new[] { 100, 200.5 }, row.AggrPeakArea);
                Assert.Equal(new[] { "10_y3_1", "13_y6_1" }, row.AggrFragmentAnnotation);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// The .osw reader gives the features under the q-value cutoff, with the peptide's proteins
        /// and the feature's transitions joined in; a feature scored without MS1 data (no
        /// FEATURE_MS1 row) is still read, with no precursor area or apex.
        /// </summary>
        [Fact]
        public void OswReaderGivesTheFeaturesUnderTheCutoff()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".osw");
            try
            {
                using (var connection = new SQLiteConnection("Data Source=" + path))
                {
                    connection.Open();
                    // Only the tables and columns the reader joins are built. Precursor 7 has
                    // three features in run 3, with q-values 0.001, 0.2 and 0.002. Feature 102 has
                    // no FEATURE_MS1 row.
                    foreach (var sql in new[]
                    {
                        "CREATE TABLE PROTEIN (ID INT, PROTEIN_ACCESSION TEXT)",
                        "CREATE TABLE PEPTIDE_PROTEIN_MAPPING (PEPTIDE_ID INT, PROTEIN_ID INT)",
                        "CREATE TABLE PEPTIDE (ID INT, UNMODIFIED_SEQUENCE TEXT, MODIFIED_SEQUENCE TEXT)",
                        "CREATE TABLE PRECURSOR (ID INT, DECOY INT, LIBRARY_RT REAL, CHARGE INT, PRECURSOR_MZ REAL)",
                        "CREATE TABLE PRECURSOR_PEPTIDE_MAPPING (PRECURSOR_ID INT, PEPTIDE_ID INT)",
                        "CREATE TABLE RUN (ID INT, FILENAME TEXT)",
                        "CREATE TABLE FEATURE (ID INT, RUN_ID INT, PRECURSOR_ID INT, EXP_RT REAL, DELTA_RT REAL, NORM_RT REAL, LEFT_WIDTH REAL, RIGHT_WIDTH REAL)",
                        "CREATE TABLE FEATURE_MS1 (FEATURE_ID INT, AREA_INTENSITY REAL, APEX_INTENSITY REAL)",
                        "CREATE TABLE FEATURE_MS2 (FEATURE_ID INT, AREA_INTENSITY REAL, APEX_INTENSITY REAL)",
                        "CREATE TABLE SCORE_MS2 (FEATURE_ID INT, RANK INT, SCORE REAL, QVALUE REAL)",
                        "CREATE TABLE TRANSITION (ID INT, TYPE TEXT, ORDINAL INT, CHARGE INT)",
                        "CREATE TABLE FEATURE_TRANSITION (FEATURE_ID INT, TRANSITION_ID INT, AREA_INTENSITY REAL, APEX_INTENSITY REAL)",
                        "INSERT INTO PROTEIN VALUES (1, 'P1'), (2, 'P2')",
                        "INSERT INTO PEPTIDE_PROTEIN_MAPPING VALUES (5, 1), (5, 2)",
                        "INSERT INTO PEPTIDE VALUES (5, 'PEPTIDEK', 'PEPTIDEK')",
                        "INSERT INTO PRECURSOR VALUES (7, 0, 30, 2, 464.7347)",
                        "INSERT INTO PRECURSOR_PEPTIDE_MAPPING VALUES (7, 5)",
                        "INSERT INTO RUN VALUES (3, 'run1.mzML')",
                        "INSERT INTO FEATURE VALUES (100, 3, 7, 1260, 10, 30.5, 1230, 1290), (101, 3, 7, 1400, 150, 42, 1380, 1420), (102, 3, 7, 1500, 10, 50, 1480, 1520)",
                        "INSERT INTO FEATURE_MS1 VALUES (100, 1e4, 2e3), (101, 1, 1)",
                        "INSERT INTO FEATURE_MS2 VALUES (100, 3e5, 5e4), (101, 1, 1), (102, 4e5, 6e4)",
                        "INSERT INTO SCORE_MS2 VALUES (100, 1, 2.5, 0.001), (101, 2, -1, 0.2), (102, 3, 2, 0.002)",
                        "INSERT INTO TRANSITION VALUES (10, 'y', 3, 1), (13, 'y', 6, 1)",
                        "INSERT INTO FEATURE_TRANSITION VALUES (100, 10, 100, 10), (100, 13, 200.5, 20), (101, 10, 1, 1), (101, 13, 1, 1), (102, 10, 50, 5)"
                    })
                        using (var command = new SQLiteCommand(sql, connection))
                            command.ExecuteNonQuery();
                }

                // The reader type is internal, so it is found by name in Result's assembly and
                // constructed with the database path.
                var readerType = typeof(Result).Assembly.GetType("OpenDIA.Core.Data.OSWReader");
                var reader = Activator.CreateInstance(readerType, path);
                // 0.01 is the q-value cutoff. Features 100 (0.001) and 102 (0.002) pass and 101
                // (0.2) does not, which gives two rows.
                var rows = ((IEnumerable<ScoredTransitionResult>)readerType.GetMethod("GetScoredTransitionResults").Invoke(reader, new object[] { 0.01 })).ToList();

                Assert.Equal(2, rows.Count);
                var row = rows.Single(r => r.ID == 100);
                Assert.Equal("P1;P2", row.ProteinName);
                // AssayRT is EXP_RT minus DELTA_RT: 1260 - 10 = 1250.
                Assert.Equal(1250, row.AssayRT);
                // DeltaiRT is NORM_RT minus LIBRARY_RT: 30.5 - 30 = 0.5. It is compared to six
                // places because the value comes from a floating-point subtraction.
                Assert.Equal(0.5, row.DeltaiRT, 6);
                Assert.Equal(new[] { 100, 200.5 }, row.AggrPeakArea);
                // Each annotation is the transition ID, then type and ordinal, then charge:
                // transition 10, y, 3, charge 1 gives 10_y3_1.
                Assert.Equal(new[] { "10_y3_1", "13_y6_1" }, row.AggrFragmentAnnotation);
                var withoutMs1 = rows.Single(r => r.ID == 102);
                // Intensity is the FEATURE_MS2 area, so it is present even without MS1 data.
                Assert.Equal(4e5, withoutMs1.Intensity);
                // With no FEATURE_MS1 row, the precursor area and apex come back as NaN rather
                // than zero.
                Assert.True(double.IsNaN(withoutMs1.AggrPrecPeakArea) && double.IsNaN(withoutMs1.AggrPrecPeakApex));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
