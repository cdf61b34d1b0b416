// Stand-in for the Percolator rescoring program. It reads PSMs with features from standard input
// (tab-separated "Id Label ScanNr ExpMass CalcMass features... Peptide Proteins...", or the
// percolator_in XML with -e), learns a linear score from targets against decoys (default
// directions or the best single feature first, then a few rounds of a diagonal linear
// discriminant), and reports target-decoy q-values, posterior error probabilities and p-values:
// as tab-separated text on standard output, or as percolator_out XML in the -X file. With -A it
// also scores proteins by their best PSM and gives them q-values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace PercolatorStandIn
{
    internal class Psm
    {
        public string Id;
        public bool IsDecoy;
        public double ExpMass;
        public double CalcMass;
        public double[] Features;
        public string Sequence;
        public string FlankN;
        public string FlankC;
        public List<string> Proteins = new List<string>();
        public double Score;
        public double QValue;
        public double Pep;
        public double PValue;

        public Psm Copy() => (Psm)MemberwiseClone();
    }

    internal static class Program
    {
        private static readonly XNamespace In = "http://per-colator.com/percolator_in/13";
        private static readonly XNamespace Out = "http://per-colator.com/percolator_out/15";
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (var i = 0; i < args.Length; i++)
            {
                var flag = args[i];
                // Only -A, -e and - are read as switches here. Any other flag takes the next
                // argument as its value, so a flag that Percolator reads as a switch swallows the
                // argument after it.
                if (flag == "-A" || flag == "-e" || flag == "-")
                    options[flag] = "1";
                else if (flag.StartsWith("-") && i + 1 < args.Length)
                    options[flag] = args[++i];
            }

            double Option(string name, double fallback) =>
                options.TryGetValue(name, out var v) ? double.Parse(v, CultureInfo.InvariantCulture) : fallback;

            var trainFdr = Option("-F", 0.01);
            var testFdr = Option("-t", 0.01);
            var decoyPattern = options.TryGetValue("-P", out var p) ? p : "random";
            var input = Console.In.ReadToEnd();

            List<Psm> psms;
            double[] directions;
            try
            {
                psms = options.ContainsKey("-e") ? ReadXml(input, out directions) : ReadTab(input, out directions);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error reading input: " + e.Message);
                return 1;
            }

            Console.Error.WriteLine($"Read {psms.Count} PSMs ({psms.Count(x => !x.IsDecoy)} targets, {psms.Count(x => x.IsDecoy)} decoys)");
            if (psms.Count(x => x.IsDecoy) == 0 || psms.Count(x => !x.IsDecoy) == 0)
            {
                Console.Error.WriteLine("Error: both target and decoy PSMs are needed.");
                return 1;
            }

            Train(psms, directions, trainFdr);
            Assign(psms);

            var peptides = psms.GroupBy(x => x.Sequence + "|" + x.IsDecoy).Select(g => g.OrderByDescending(x => x.Score).First().Copy()).ToList();
            Assign(peptides);
            var proteins = options.ContainsKey("-A") ? InferProteins(psms, decoyPattern) : null;

            var psmsAtLevel = psms.Count(x => !x.IsDecoy && x.QValue <= testFdr);
            Console.Error.WriteLine($"Found {psmsAtLevel} target PSMs at q-value <= {testFdr.ToString(CultureInfo.InvariantCulture)}");

            // Here the tab-separated results go to standard output only when no -X file is named.
            // Percolator prints them to standard output and also writes the XML file.
            if (options.TryGetValue("-X", out var xmlPath))
                File.WriteAllText(xmlPath, WriteXml(psms, peptides, proteins, testFdr, string.Join(" ", args)));
            else
                Console.Out.Write(WriteTab(psms, proteins));
            return 0;
        }

        private static string F(double value) => value.ToString("G10", CultureInfo.InvariantCulture);

        private static List<Psm> ReadTab(string text, out double[] directions)
        {
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            var header = lines[0].Split('\t');
            var featureCount = header.Length - 7;
            directions = null;
            var psms = new List<Psm>();
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split('\t');
                if (fields[0] == "DefaultDirection")
                {
                    directions = fields.Skip(5).Take(featureCount).Select(Number).ToArray();
                    continue;
                }

                var peptide = fields[5 + featureCount].Split('.');
                psms.Add(new Psm
                {
                    Id = fields[0],
                    IsDecoy = fields[1].Trim() == "-1",
                    ExpMass = Number(fields[3]),
                    CalcMass = Number(fields[4]),
                    Features = fields.Skip(5).Take(featureCount).Select(Number).ToArray(),
                    FlankN = peptide.Length == 3 ? peptide[0] : "-",
                    Sequence = peptide.Length == 3 ? peptide[1] : fields[5 + featureCount],
                    FlankC = peptide.Length == 3 ? peptide[2] : "-",
                    Proteins = fields.Skip(6 + featureCount).Where(x => x.Length > 0).ToList()
                });
            }

            return psms;
        }

        private static List<Psm> ReadXml(string text, out double[] directions)
        {
            directions = null;
            var doc = XDocument.Parse(text.Trim());
            return doc.Descendants(In + "peptideSpectrumMatch").Select(e => new Psm
            {
                Id = (string)e.Attribute("id"),
                IsDecoy = (string)e.Attribute("isDecoy") == "true",
                ExpMass = Number((string)e.Attribute("experimentalMass")),
                CalcMass = Number((string)e.Attribute("calculatedMass")),
                Features = e.Element(In + "features")?.Elements(In + "feature").Select(f => Number(f.Value)).ToArray() ?? new double[0],
                Sequence = e.Element(In + "peptide")?.Element(In + "peptideSequence")?.Value ?? string.Empty,
                FlankN = (string)e.Elements(In + "occurence").FirstOrDefault()?.Attribute("flankN") ?? "-",
                FlankC = (string)e.Elements(In + "occurence").FirstOrDefault()?.Attribute("flankC") ?? "-",
                Proteins = e.Elements(In + "occurence").Select(o => (string)o.Attribute("proteinId")).Distinct().ToList()
            }).ToList();
        }

        private static double Number(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !double.IsNaN(value) && !double.IsInfinity(value) ? value : 0.0;
        }

        /// <summary>
        /// Starts from the default directions (or the single feature, either sign, that gives the
        /// most targets at the training FDR) and refines the weights with a diagonal linear
        /// discriminant of confident targets against decoys while that finds more targets.
        /// </summary>
        private static void Train(List<Psm> psms, double[] directions, double fdr)
        {
            // Percolator trains a linear SVM with three-fold cross-validation. Here a diagonal
            // linear discriminant is fitted on all PSMs at once, with no cross-validation. Every
            // PSM is therefore scored by weights that it helped to fit.
            var n = psms[0].Features.Length;
            var mean = new double[n];
            var sd = new double[n];
            for (var j = 0; j < n; j++)
            {
                mean[j] = psms.Average(x => x.Features[j]);
                var m = mean[j];
                sd[j] = Math.Sqrt(psms.Average(x => (x.Features[j] - m) * (x.Features[j] - m)));
            }

            var z = psms.Select(x => x.Features.Select((v, j) => sd[j] > 0 ? (v - mean[j]) / sd[j] : 0.0).ToArray()).ToList();

            double[] weights;
            if (directions != null && directions.Any(d => d != 0))
            {
                weights = directions.Select((d, j) => sd[j] > 0 ? d : 0.0).ToArray();
            }
            else
            {
                weights = new double[n];
                var best = -1;
                for (var j = 0; j < n; j++)
                {
                    foreach (var sign in new[] { 1.0, -1.0 })
                    {
                        var w = new double[n];
                        w[j] = sign;
                        var found = CountAtFdr(psms, z, w, fdr);
                        if (found > best)
                        {
                            best = found;
                            weights = w;
                        }
                    }
                }
            }

            var current = CountAtFdr(psms, z, weights, fdr);
            // At most five rounds run here, where Percolator's default is ten iterations. A round
            // whose weights find fewer targets than the previous one ends the loop, and its
            // weights are dropped.
            for (var round = 0; round < 5; round++)
            {
                var positives = Enumerable.Range(0, psms.Count).Where(i => !psms[i].IsDecoy && psms[i].QValue <= fdr).ToList();
                if (positives.Count < 2)
                    positives = Enumerable.Range(0, psms.Count).Where(i => !psms[i].IsDecoy).OrderByDescending(i => psms[i].Score).Take(Math.Max(2, psms.Count(x => !x.IsDecoy) / 10)).ToList();
                var negatives = Enumerable.Range(0, psms.Count).Where(i => psms[i].IsDecoy).ToList();

                var candidate = new double[n];
                for (var j = 0; j < n; j++)
                {
                    var mp = positives.Average(i => z[i][j]);
                    var mn = negatives.Average(i => z[i][j]);
                    var variance = (positives.Sum(i => (z[i][j] - mp) * (z[i][j] - mp)) + negatives.Sum(i => (z[i][j] - mn) * (z[i][j] - mn))) / (positives.Count + negatives.Count);
                    candidate[j] = (mp - mn) / (variance + 0.1);
                }

                var found = CountAtFdr(psms, z, candidate, fdr);
                if (found < current)
                    break;
                current = found;
                weights = candidate;
            }

            CountAtFdr(psms, z, weights, fdr);
        }

        /// <summary>
        /// Scores every PSM with the weights, assigns q-values and counts targets at the FDR.
        /// </summary>
        private static int CountAtFdr(List<Psm> psms, List<double[]> z, double[] weights, double fdr)
        {
            for (var i = 0; i < psms.Count; i++)
                psms[i].Score = z[i].Select((v, j) => v * weights[j]).Sum();
            Assign(psms);
            return psms.Count(x => !x.IsDecoy && x.QValue <= fdr);
        }

        /// <summary>
        /// q-value: decoys over targets at or above the score, made monotone; PEP: decoys over
        /// targets in a window around the score, made monotone; p-value: share of decoys scoring at
        /// least as well.
        /// </summary>
        private static void Assign(List<Psm> items)
        {
            var sorted = items.OrderByDescending(x => x.Score).ToList();
            var decoyTotal = sorted.Count(x => x.IsDecoy);
            int targets = 0, decoys = 0;
            foreach (var x in sorted)
            {
                if (x.IsDecoy) decoys++; else targets++;
                x.QValue = Math.Min(1.0, decoys / (double)Math.Max(1, targets));
                x.PValue = (decoys + 1) / (double)(decoyTotal + 1);
            }

            // Percolator fits PEPs by nonparametric logistic regression. Here each PEP is the
            // decoy-to-target ratio among up to 51 neighbouring scores in sorted order. That is 25
            // on each side, so at i = 0 the window covers positions 0 to 50.
            const int window = 25;
            for (var i = 0; i < sorted.Count; i++)
            {
                var slice = sorted.Skip(Math.Max(0, i - window)).Take(2 * window + 1).ToList();
                sorted[i].Pep = Math.Min(1.0, slice.Count(x => x.IsDecoy) / (double)Math.Max(1, slice.Count(x => !x.IsDecoy)));
            }

            for (var i = sorted.Count - 2; i >= 0; i--)
                sorted[i].QValue = Math.Min(sorted[i].QValue, sorted[i + 1].QValue);
            for (var i = 1; i < sorted.Count; i++)
                sorted[i].Pep = Math.Max(sorted[i].Pep, sorted[i - 1].Pep);
        }

        private class Protein
        {
            public string Id;
            public bool IsDecoy;
            public double Score;
            public double QValue;
            public double Pep;
            public List<string> Peptides;
        }

        /// <summary>
        /// Percolator's -A runs Fido, a probabilistic protein inference. Here a protein takes the
        /// score of its best PSM, and its PEP is set to its q-value before that is made monotone.
        /// Proteins are neither grouped nor weighed by shared peptides.
        /// </summary>
        private static List<Protein> InferProteins(List<Psm> psms, string decoyPattern)
        {
            var proteins = psms.SelectMany(x => x.Proteins.Select(id => new { id, x }))
                .GroupBy(a => a.id)
                .Select(g => new Protein
                {
                    Id = g.Key,
                    IsDecoy = g.Key.Contains(decoyPattern) || g.All(a => a.x.IsDecoy),
                    Score = g.Max(a => a.x.Score),
                    Peptides = g.Select(a => a.x.Sequence).Distinct().ToList()
                }).ToList();

            var sorted = proteins.OrderByDescending(x => x.Score).ToList();
            int targets = 0, decoys = 0;
            foreach (var x in sorted)
            {
                if (x.IsDecoy) decoys++; else targets++;
                x.QValue = Math.Min(1.0, decoys / (double)Math.Max(1, targets));
                x.Pep = x.QValue;
            }

            for (var i = sorted.Count - 2; i >= 0; i--)
                sorted[i].QValue = Math.Min(sorted[i].QValue, sorted[i + 1].QValue);
            return sorted;
        }

        private static string WriteTab(List<Psm> psms, List<Protein> proteins)
        {
            var builder = new StringBuilder();
            builder.AppendLine("PSMId\tscore\tq-value\tposterior_error_prob\tpeptide\tproteinIds");
            foreach (var x in psms.Where(x => !x.IsDecoy).OrderByDescending(x => x.Score))
                builder.AppendLine(string.Join("\t", new[] { x.Id, F(x.Score), F(x.QValue), F(x.Pep), x.FlankN + "." + x.Sequence + "." + x.FlankC }.Concat(x.Proteins)));

            if (proteins != null)
            {
                builder.AppendLine("ProteinId\tProteinGroupId\tq-value\tposterior_error_prob\tpeptideIds");
                var group = 0;
                foreach (var x in proteins.Where(x => !x.IsDecoy))
                    builder.AppendLine(string.Join("\t", x.Id, (group++).ToString(CultureInfo.InvariantCulture), F(x.QValue), F(x.Pep), string.Join(" ", x.Peptides)));
            }

            return builder.ToString();
        }

        private static string WriteXml(List<Psm> psms, List<Psm> peptides, List<Protein> proteins, double fdr, string commandLine)
        {
            var processInfo = new XElement(Out + "process_info",
                new XElement(Out + "command_line", "percolator " + commandLine),
                new XElement(Out + "pi_0_psms", F(Pi0(psms))),
                new XElement(Out + "pi_0_peptides", F(Pi0(peptides))));
            if (proteins != null)
            {
                // These alpha, beta and gamma values are fixed, whereas Fido in Percolator
                // estimates them when they are not given. Nothing in this program uses them.
                processInfo.Add(new XElement(Out + "alpha", F(0.1)), new XElement(Out + "beta", F(0.01)), new XElement(Out + "gamma", F(0.5)));
            }

            processInfo.Add(
                new XElement(Out + "psms_qlevel", psms.Count(x => !x.IsDecoy && x.QValue <= fdr)),
                new XElement(Out + "peptides_qlevel", peptides.Count(x => !x.IsDecoy && x.QValue <= fdr)));
            if (proteins != null)
                processInfo.Add(new XElement(Out + "proteins_qlevel", proteins.Count(x => !x.IsDecoy && x.QValue <= fdr)));

            XElement Scores(Psm x) => new XElement("scores",
                new XElement(Out + "svm_score", F(x.Score)), new XElement(Out + "q_value", F(x.QValue)),
                new XElement(Out + "pep", F(x.Pep)), new XElement(Out + "exp_mass", F(x.ExpMass)), new XElement(Out + "calc_mass", F(x.CalcMass)));

            var root = new XElement(Out + "percolator_output",
                new XAttribute("xmlns", Out.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "p", Out.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
                new XAttribute(Xsi + "schemaLocation", Out.NamespaceName + " https://github.com/percolator/percolator/raw/pout-1-5/src/xml/percolator_out.xsd"),
                new XAttribute(Out + "majorVersion", "3"),
                new XAttribute(Out + "minorVersion", "5"),
                new XAttribute(Out + "percolator_version", "Percolator stand-in"),
                processInfo,
                new XElement(Out + "psms", psms.Where(x => !x.IsDecoy).OrderByDescending(x => x.Score).Select(x =>
                    new XElement(Out + "psm", new XAttribute(Out + "psm_id", x.Id), new XAttribute(Out + "decoy", "false"),
                        Scores(x).Elements(),
                        new XElement(Out + "peptide_seq", new XAttribute("n", x.FlankN), new XAttribute("c", x.FlankC), new XAttribute("seq", x.Sequence)),
                        x.Proteins.Select(id => new XElement(Out + "protein_id", id)),
                        new XElement(Out + "p_value", F(x.PValue))))),
                new XElement(Out + "peptides", peptides.Where(x => !x.IsDecoy).OrderByDescending(x => x.Score).Select(x =>
                    new XElement(Out + "peptide", new XAttribute(Out + "peptide_id", x.Sequence), new XAttribute(Out + "decoy", "false"),
                        Scores(x).Elements(),
                        x.Proteins.Select(id => new XElement(Out + "protein_id", id)),
                        new XElement(Out + "p_value", F(x.PValue)),
                        new XElement(Out + "psm_ids", psms.Where(s => s.Sequence == x.Sequence).Select(s => new XElement(Out + "psm_id", s.Id)))))));
            if (proteins != null)
            {
                root.Add(new XElement(Out + "proteins", proteins.Where(x => !x.IsDecoy).Select(x =>
                    new XElement(Out + "protein", new XAttribute(Out + "protein_id", x.Id), new XAttribute(Out + "decoy", "false"),
                        new XElement(Out + "pep", F(x.Pep)), new XElement(Out + "q_value", F(x.QValue)),
                        x.Peptides.Select(s => new XElement(Out + "peptide_seq", new XAttribute("seq", s)))))));
            }

            return new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString();
        }

        /// <summary>
        /// Share of targets that look like decoys: targets scoring below the decoys' median, over
        /// half the decoys.
        /// </summary>
        private static double Pi0(List<Psm> items)
        {
            // Percolator estimates pi0 from the p-values. Here it is twice the share of targets
            // scoring at or below the decoys' median, capped at 1. For example, 30 of 100 targets
            // at or below the median gives 0.6.
            var decoys = items.Where(x => x.IsDecoy).Select(x => x.Score).OrderBy(s => s).ToList();
            var targets = items.Where(x => !x.IsDecoy).ToList();
            if (decoys.Count == 0 || targets.Count == 0)
                return 1.0;
            var median = decoys[decoys.Count / 2];
            return Math.Min(1.0, targets.Count(x => x.Score <= median) / (0.5 * decoys.Count) * decoys.Count / targets.Count);
        }
    }
}
