// Stand-in for PyProphet, the statistical scoring of OpenSWATH results. It works on the .osw
// (SQLite) files OpenSwathWorkflow writes and has the three commands the DIA routine calls:
//   merge  --template=<library.pqp> --out=<merged.osw> <run.osw>...   the library with the runs' features
//   score  --in=<merged.osw> [--out=<scored.osw>] --level=ms2           learns one score from the peak groups'
//          MS2 sub-scores (the best single sub-score first, then a few rounds of a diagonal linear
//          discriminant of confident top-ranked targets against top-ranked decoys), ranks the peak
//          groups of each precursor and run, gives p-values, q-values (pi0 taken as 1) and posterior
//          error probabilities, writes them to SCORE_MS2 and a one-page report <in>_ms2_report.pdf
//   export --in=<scored.osw> --out=<table.tsv> [--format=legacy_merged] [--max_rs_peakgroup_qvalue=0.05]
//          the scored peak groups under the q-value cutoff as one tab-separated table (the legacy columns)
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PyProphetStandIn
{
    internal class PeakGroup
    {
        public long Id;
        public string Group;
        public bool IsDecoy;
        public double[] Features;
        public double Score;
        public int Rank;
        public double PValue;
        public double QValue;
        public double Pep;
    }

    internal static class Program
    {
        private const double InitialFdr = 0.15;
        private const double IterationFdr = 0.05;

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            var files = new List<string>();
            // Parsing starts after the command word. A bare --name takes the next argument when
            // that argument does not start with --. A file placed after a value-less switch
            // therefore becomes that switch's value, where PyProphet's switches take no value.
            for (var i = 1; i < args.Length; i++)
            {
                var arg = args[i];
                if (!arg.StartsWith("--"))
                    files.Add(arg);
                else if (arg.Contains("="))
                    options[arg.Substring(2, arg.IndexOf('=') - 2)] = arg.Substring(arg.IndexOf('=') + 1);
                else
                    options[arg.Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
            }

            try
            {
                switch (args.FirstOrDefault())
                {
                    case "merge":
                        Merge(options["template"], options["out"], files);
                        return 0;
                    case "score":
                        // Only MS2 scoring is done here. PyProphet also scores at the ms1, ms1ms2
                        // and transition levels.
                        if (options.TryGetValue("level", out var level) && level != "ms2")
                            throw new ArgumentException("Only --level=ms2 is available.");
                        var output = options.TryGetValue("out", out var o) ? o : options["in"];
                        if (output != options["in"])
                            File.Copy(options["in"], output, true);
                        Score(output);
                        return 0;
                    case "export":
                        // Only the merged legacy table is written here. PyProphet also offers
                        // legacy_split and other export formats.
                        if (options.TryGetValue("format", out var format) && format != "legacy_merged")
                            throw new ArgumentException("Only --format=legacy_merged is available.");
                        Export(options["in"], options["out"], options.TryGetValue("max_rs_peakgroup_qvalue", out var q) ? Number(q) : 0.05);
                        return 0;
                    default:
                        Console.Error.WriteLine("Usage: pyprophet merge|score|export [options]");
                        return 2;
                }
            }
            catch (Exception e) when (e is KeyNotFoundException || e is ArgumentException || e is IOException || e is SQLiteException || e is InvalidOperationException)
            {
                Console.Error.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static string F(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        private static SQLiteConnection Open(string path)
        {
            if (!File.Exists(path))
                throw new IOException("File not found: " + path);
            var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ToString());
            connection.Open();
            return connection;
        }

        private static void Execute(SQLiteConnection connection, string sql, params (string Name, object Value)[] parameters)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                    command.Parameters.AddWithValue(name, value);
                command.ExecuteNonQuery();
            }
        }

        private static Dictionary<string, string> Tables(SQLiteConnection connection, string schema)
        {
            var tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var command = new SQLiteCommand($"SELECT name, sql FROM {schema}.sqlite_master WHERE type = 'table'", connection))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    tables[reader.GetString(0)] = reader.GetString(1);
            return tables;
        }

        /// <summary>
        /// The template (the library) with the rows of every table of the inputs that the library
        /// does not have (the runs and their features), one input after the other.
        /// </summary>
        private static void Merge(string template, string output, List<string> inputs)
        {
            if (inputs.Count == 0)
                throw new ArgumentException("No input files.");
            File.Copy(template, output, true);
            using (var connection = Open(output))
            {
                var library = Tables(connection, "main").Keys.ToList();
                foreach (var input in inputs)
                {
                    if (!File.Exists(input))
                        throw new IOException("File not found: " + input);
                    Execute(connection, "ATTACH DATABASE @path AS input", ("@path", input));
                    using (var transaction = connection.BeginTransaction())
                    {
                        var present = Tables(connection, "main");
                        foreach (var table in Tables(connection, "input").Where(t => !library.Contains(t.Key, StringComparer.OrdinalIgnoreCase)))
                        {
                            if (!present.ContainsKey(table.Key))
                                Execute(connection, table.Value);
                            Execute(connection, $"INSERT INTO main.[{table.Key}] SELECT * FROM input.[{table.Key}]");
                        }

                        transaction.Commit();
                    }

                    Execute(connection, "DETACH DATABASE input");
                    Console.Error.WriteLine("Merged " + Path.GetFileName(input));
                }
            }
        }

        private static void Score(string path)
        {
            var groups = new List<PeakGroup>();
            var names = new List<string>();
            using (var connection = Open(path))
            {
                using (var command = new SQLiteCommand(
                    "SELECT FEATURE.ID, FEATURE.RUN_ID || '_' || FEATURE.PRECURSOR_ID, PRECURSOR.DECOY, FEATURE_MS2.* FROM FEATURE " +
                    "INNER JOIN PRECURSOR ON PRECURSOR.ID = FEATURE.PRECURSOR_ID INNER JOIN FEATURE_MS2 ON FEATURE_MS2.FEATURE_ID = FEATURE.ID", connection))
                using (var reader = command.ExecuteReader())
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Where(i => reader.GetName(i).StartsWith("VAR_", StringComparison.OrdinalIgnoreCase)).ToList();
                    names.AddRange(columns.Select(reader.GetName));
                    while (reader.Read())
                        groups.Add(new PeakGroup
                        {
                            Id = reader.GetInt64(0),
                            Group = reader.GetString(1),
                            IsDecoy = reader.GetInt32(2) != 0,
                            Features = columns.Select(i => reader.IsDBNull(i) ? double.NaN : Convert.ToDouble(reader.GetValue(i), CultureInfo.InvariantCulture)).ToArray()
                        });
                }

                var top = Train(groups, names, out var weights);
                if (top.Count(g => g.IsDecoy) == 0 || top.Count(g => !g.IsDecoy) == 0)
                    throw new InvalidOperationException("Both target and decoy peak groups are needed.");
                Assign(groups, top);

                Execute(connection, "DROP TABLE IF EXISTS SCORE_MS2");
                Execute(connection, "CREATE TABLE SCORE_MS2 (FEATURE_ID INTEGER, SCORE REAL, RANK INTEGER, PVALUE REAL, QVALUE REAL, PEP REAL)");
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var g in groups)
                        Execute(connection, "INSERT INTO SCORE_MS2 VALUES (@id, @score, @rank, @p, @q, @pep)",
                            ("@id", g.Id), ("@score", g.Score), ("@rank", g.Rank), ("@p", g.PValue), ("@q", g.QValue), ("@pep", g.Pep));
                    transaction.Commit();
                }

                var report = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFileNameWithoutExtension(path) + "_ms2_report.pdf");
                WritePdf(report, Report(path, groups, top, names, weights));
                Console.Error.WriteLine($"Scored {groups.Count} peak groups; {top.Count(g => !g.IsDecoy && g.QValue <= 0.01)} top-ranked targets at q-value <= 0.01");
            }
        }

        /// <summary>
        /// Standardises the sub-scores that every peak group has and that vary, starts from the
        /// single sub-score (either sign) that finds the most top-ranked targets at the initial FDR,
        /// then refines the weights with a diagonal linear discriminant of the confident top-ranked
        /// targets against the top-ranked decoys while that finds more. The final score is
        /// centred and scaled on the top-ranked decoys (the d-score). Returns the top-ranked peak
        /// groups.
        /// </summary>
        private static List<PeakGroup> Train(List<PeakGroup> groups, List<string> names, out double[] weights)
        {
            // PyProphet cross-validates its semi-supervised learning, training on part of the data
            // in each iteration and averaging the weights. Here each round learns from all
            // top-ranked peak groups at once, so every group is scored by weights it helped to
            // fit.
            var used = Enumerable.Range(0, names.Count).Where(j => groups.All(g => !double.IsNaN(g.Features[j]) && !double.IsInfinity(g.Features[j]))).ToList();
            var mean = used.ToDictionary(j => j, j => groups.Average(g => g.Features[j]));
            var sd = used.ToDictionary(j => j, j => Math.Sqrt(groups.Average(g => Math.Pow(g.Features[j] - mean[j], 2))));
            used = used.Where(j => sd[j] > 1e-12).ToList();
            var z = groups.Select(g => names.Select((_, j) => used.Contains(j) ? (g.Features[j] - mean[j]) / sd[j] : 0.0).ToArray()).ToList();

            weights = new double[names.Count];
            var best = -1;
            foreach (var j in used)
            {
                foreach (var sign in new[] { 1.0, -1.0 })
                {
                    var w = new double[names.Count];
                    w[j] = sign;
                    var found = CountAtFdr(groups, z, w, InitialFdr);
                    if (found > best)
                    {
                        best = found;
                        weights = w;
                    }
                }
            }

            var current = CountAtFdr(groups, z, weights, IterationFdr);
            for (var round = 0; round < 10; round++)
            {
                var top = TopRanked(groups);
                var positives = top.Where(g => !g.IsDecoy && g.QValue <= IterationFdr).ToList();
                if (positives.Count < 2)
                    positives = top.Where(g => !g.IsDecoy).OrderByDescending(g => g.Score).Take(Math.Max(2, top.Count(g => !g.IsDecoy) / 10)).ToList();
                var negatives = top.Where(g => g.IsDecoy).ToList();
                if (negatives.Count == 0)
                    break;

                var index = groups.Select((g, i) => (g, i)).ToDictionary(x => x.g, x => x.i);
                var candidate = new double[names.Count];
                foreach (var j in used)
                {
                    var mp = positives.Average(g => z[index[g]][j]);
                    var mn = negatives.Average(g => z[index[g]][j]);
                    var variance = (positives.Sum(g => Math.Pow(z[index[g]][j] - mp, 2)) + negatives.Sum(g => Math.Pow(z[index[g]][j] - mn, 2))) / (positives.Count + negatives.Count);
                    candidate[j] = (mp - mn) / (variance + 0.1);
                }

                var found = CountAtFdr(groups, z, candidate, IterationFdr);
                if (found < current)
                    break;
                current = found;
                weights = candidate;
            }

            CountAtFdr(groups, z, weights, IterationFdr);
            var decoys = TopRanked(groups).Where(g => g.IsDecoy).Select(g => g.Score).ToList();
            var centre = decoys.Count > 0 ? decoys.Average() : 0.0;
            var spread = decoys.Count > 1 ? Math.Sqrt(decoys.Sum(s => Math.Pow(s - centre, 2)) / (decoys.Count - 1)) : 1.0;
            foreach (var g in groups)
                g.Score = (g.Score - centre) / (spread > 1e-12 ? spread : 1.0);
            return TopRanked(groups);
        }

        private static int CountAtFdr(List<PeakGroup> groups, List<double[]> z, double[] weights, double fdr)
        {
            for (var i = 0; i < groups.Count; i++)
                groups[i].Score = z[i].Select((v, j) => v * weights[j]).Sum();
            var top = TopRanked(groups);
            Assign(groups, top);
            return top.Count(g => !g.IsDecoy && g.QValue <= fdr);
        }

        /// <summary>
        /// Ranks the peak groups of each precursor in each run by score (1 = best) and returns the
        /// best of each.
        /// </summary>
        private static List<PeakGroup> TopRanked(List<PeakGroup> groups)
        {
            foreach (var set in groups.GroupBy(g => g.Group))
            {
                var rank = 1;
                foreach (var g in set.OrderByDescending(g => g.Score))
                    g.Rank = rank++;
            }

            return groups.Where(g => g.Rank == 1).ToList();
        }

        /// <summary>
        /// For every peak group, from the top-ranked ones: p-value, the share of top-ranked decoys
        /// scoring at least as well; q-value, that share times the top-ranked targets over the
        /// targets at or above the score (pi0 = 1), made monotone; PEP, the decoys' over the
        /// targets' score density (Gaussian kernels) at the score, made monotone.
        /// </summary>
        private static void Assign(List<PeakGroup> groups, List<PeakGroup> top)
        {
            // PyProphet estimates pi0 from the p-values by default and derives PEPs as local FDRs
            // using that pi0. Here pi0 is fixed at 1, and each PEP is a ratio of kernel densities.
            var targets = top.Where(g => !g.IsDecoy).Select(g => g.Score).ToList();
            var decoys = top.Where(g => g.IsDecoy).Select(g => g.Score).ToList();
            var all = targets.Concat(decoys).ToList();
            var mean = all.Average();
            var sd = Math.Sqrt(all.Average(s => (s - mean) * (s - mean)));
            var bandwidth = Math.Max(1.06 * sd * Math.Pow(all.Count, -0.2), 1e-6);
            double Density(List<double> scores, double x) =>
                scores.Count == 0 ? 0 : scores.Sum(s => Math.Exp(-0.5 * Math.Pow((x - s) / bandwidth, 2))) / scores.Count;

            foreach (var g in groups)
            {
                g.PValue = decoys.Count == 0 ? 0 : decoys.Count(s => s >= g.Score) / (double)decoys.Count;
                g.QValue = Math.Min(1.0, g.PValue * targets.Count / Math.Max(1, targets.Count(s => s >= g.Score)));
                var target = Density(targets, g.Score);
                g.Pep = target <= 0 ? 1.0 : Math.Min(1.0, Density(decoys, g.Score) / target);
            }

            var ascending = groups.OrderBy(g => g.Score).ToList();
            for (var i = 1; i < ascending.Count; i++)
            {
                ascending[i].QValue = Math.Min(ascending[i].QValue, ascending[i - 1].QValue);
                ascending[i].Pep = Math.Min(ascending[i].Pep, ascending[i - 1].Pep);
            }
        }

        private static List<string> Report(string path, List<PeakGroup> groups, List<PeakGroup> top, List<string> names, double[] weights)
        {
            // The report here is plain text on one PDF page, which keeps only the first 55 lines.
            // PyProphet's report draws score distribution plots.
            var lines = new List<string>
            {
                "PyProphet stand-in: MS2-level scoring report",
                "",
                "Input: " + Path.GetFileName(path),
                $"Peak groups: {groups.Count} ({groups.Count(g => !g.IsDecoy)} target, {groups.Count(g => g.IsDecoy)} decoy)",
                $"Top-ranked peak groups: {top.Count(g => !g.IsDecoy)} target, {top.Count(g => g.IsDecoy)} decoy",
                "pi0: 1",
                ""
            };
            foreach (var cutoff in new[] { 0.01, 0.05, 0.1 })
                lines.Add($"Top-ranked targets at q-value <= {cutoff.ToString(CultureInfo.InvariantCulture)}: {top.Count(g => !g.IsDecoy && g.QValue <= cutoff)}");
            lines.Add("");
            lines.Add("Sub-score weights (standardised sub-scores):");
            lines.AddRange(names.Select((n, j) => (n, w: weights[j])).Where(x => x.w != 0).OrderByDescending(x => Math.Abs(x.w)).Take(12)
                .Select(x => $"  {x.n,-34} {x.w.ToString("F3", CultureInfo.InvariantCulture),8}"));
            lines.Add("");
            lines.Add("d-score of top-ranked peak groups:   targets   decoys");
            var low = Math.Floor(top.Min(g => g.Score));
            var high = Math.Ceiling(top.Max(g => g.Score));
            var step = Math.Max(1.0, Math.Ceiling((high - low) / 12));
            for (var from = low; from < high; from += step)
            {
                var inBin = top.Where(g => g.Score >= from && (g.Score < from + step || from + step >= high)).ToList();
                lines.Add($"  {from.ToString("F1", CultureInfo.InvariantCulture),7} to {(from + step).ToString("F1", CultureInfo.InvariantCulture),7}   {new string('#', Math.Min(20, inBin.Count(g => !g.IsDecoy))),-20} {new string('#', Math.Min(20, inBin.Count(g => g.IsDecoy)))}");
            }

            return lines;
        }

        /// <summary>
        /// A one-page PDF of plain text lines (Courier, 10 pt).
        /// </summary>
        private static void WritePdf(string path, List<string> lines)
        {
            var text = new StringBuilder("BT /F1 10 Tf 13 TL 50 750 Td\n");
            foreach (var line in lines.Take(55))
                text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            text.Append("ET");

            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Courier >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }

            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes(pdf.ToString()));
        }

        private static readonly string[] Columns =
        {
            "transition_group_id", "decoy", "run_id", "filename", "RT", "assay_rt", "delta_rt", "iRT", "assay_iRT", "delta_iRT", "id", "Sequence",
            "FullPeptideName", "Charge", "mz", "Intensity", "aggr_prec_Peak_Area", "aggr_prec_Peak_Apex", "leftWidth", "rightWidth",
            "peak_group_rank", "d_score", "m_score", "ProteinName", "aggr_Peak_Area", "aggr_Peak_Apex", "aggr_Fragment_Annotation"
        };

        private static readonly HashSet<string> TextColumns = new HashSet<string> { "filename", "Sequence", "FullPeptideName", "ProteinName", "aggr_Peak_Area", "aggr_Peak_Apex", "aggr_Fragment_Annotation" };

        /// <summary>
        /// Every scored peak group (targets and decoys, all ranks) under the q-value cutoff, with its
        /// proteins and its transitions' areas, apexes and annotations (id_type+ordinal_charge).
        /// </summary>
        private static void Export(string path, string output, double maxQValue)
        {
            using (var connection = Open(path))
            using (var command = new SQLiteCommand(@"
                SELECT PRECURSOR.ID AS transition_group_id, PRECURSOR.DECOY AS decoy, RUN.ID AS run_id, RUN.FILENAME AS filename,
                       FEATURE.EXP_RT AS RT, FEATURE.EXP_RT - FEATURE.DELTA_RT AS assay_rt, FEATURE.DELTA_RT AS delta_rt,
                       FEATURE.NORM_RT AS iRT, PRECURSOR.LIBRARY_RT AS assay_iRT, FEATURE.NORM_RT - PRECURSOR.LIBRARY_RT AS delta_iRT,
                       FEATURE.ID AS id, PEPTIDE.UNMODIFIED_SEQUENCE AS Sequence, PEPTIDE.MODIFIED_SEQUENCE AS FullPeptideName,
                       PRECURSOR.CHARGE AS Charge, PRECURSOR.PRECURSOR_MZ AS mz, FEATURE_MS2.AREA_INTENSITY AS Intensity,
                       FEATURE_MS1.AREA_INTENSITY AS aggr_prec_Peak_Area, FEATURE_MS1.APEX_INTENSITY AS aggr_prec_Peak_Apex,
                       FEATURE.LEFT_WIDTH AS leftWidth, FEATURE.RIGHT_WIDTH AS rightWidth, SCORE_MS2.RANK AS peak_group_rank,
                       SCORE_MS2.SCORE AS d_score, SCORE_MS2.QVALUE AS m_score, PROTEINS.NAMES AS ProteinName,
                       AGGR.AREAS AS aggr_Peak_Area, AGGR.APEXES AS aggr_Peak_Apex, AGGR.ANNOTATIONS AS aggr_Fragment_Annotation
                FROM PRECURSOR
                INNER JOIN PRECURSOR_PEPTIDE_MAPPING ON PRECURSOR.ID = PRECURSOR_PEPTIDE_MAPPING.PRECURSOR_ID
                INNER JOIN PEPTIDE ON PRECURSOR_PEPTIDE_MAPPING.PEPTIDE_ID = PEPTIDE.ID
                INNER JOIN FEATURE ON FEATURE.PRECURSOR_ID = PRECURSOR.ID
                INNER JOIN RUN ON RUN.ID = FEATURE.RUN_ID
                INNER JOIN SCORE_MS2 ON SCORE_MS2.FEATURE_ID = FEATURE.ID
                LEFT JOIN FEATURE_MS1 ON FEATURE_MS1.FEATURE_ID = FEATURE.ID
                LEFT JOIN FEATURE_MS2 ON FEATURE_MS2.FEATURE_ID = FEATURE.ID
                LEFT JOIN (SELECT PEPTIDE_ID, GROUP_CONCAT(PROTEIN.PROTEIN_ACCESSION, ';') AS NAMES FROM PEPTIDE_PROTEIN_MAPPING
                           INNER JOIN PROTEIN ON PROTEIN.ID = PEPTIDE_PROTEIN_MAPPING.PROTEIN_ID GROUP BY PEPTIDE_ID) AS PROTEINS
                       ON PROTEINS.PEPTIDE_ID = PEPTIDE.ID
                LEFT JOIN (SELECT FEATURE_ID, GROUP_CONCAT(AREA_INTENSITY, ';') AS AREAS, GROUP_CONCAT(APEX_INTENSITY, ';') AS APEXES,
                                  GROUP_CONCAT(TRANSITION.ID || '_' || TRANSITION.TYPE || TRANSITION.ORDINAL || '_' || TRANSITION.CHARGE, ';') AS ANNOTATIONS
                           FROM FEATURE_TRANSITION INNER JOIN TRANSITION ON FEATURE_TRANSITION.TRANSITION_ID = TRANSITION.ID
                           GROUP BY FEATURE_ID) AS AGGR
                       ON AGGR.FEATURE_ID = FEATURE.ID
                WHERE SCORE_MS2.QVALUE < @maxQValue
                ORDER BY transition_group_id, peak_group_rank", connection))
            {
                command.Parameters.AddWithValue("@maxQValue", maxQValue);
                var rows = 0;
                using (var reader = command.ExecuteReader())
                using (var writer = new StreamWriter(output, false, new UTF8Encoding(false)))
                {
                    writer.Write(string.Join("\t", Columns) + "\n");
                    while (reader.Read())
                    {
                        writer.Write(string.Join("\t", Columns.Select((name, i) =>
                            reader.IsDBNull(i) ? (TextColumns.Contains(name) ? string.Empty : "NaN") :
                            reader.GetValue(i) is double d ? F(d) :
                            // Columns declared INT come as Int32; the ids are 64-bit.
                            reader.GetValue(i) is int ? Convert.ToString(reader.GetInt64(i), CultureInfo.InvariantCulture) : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))) + "\n");
                        rows++;
                    }
                }

                Console.Error.WriteLine($"Exported {rows} peak groups to {Path.GetFileName(output)}");
            }
        }
    }
}
