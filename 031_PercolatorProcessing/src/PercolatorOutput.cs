/*
 * Builds an output object from either tab-separated text or an XML document holding match, peptide
 * and protein results. FromTSV walks the text line by line, letting header lines switch which
 * section the following rows belong to, and parses numbers strictly. FromXML reads namespaces and
 * version attributes from the root, then hands each process_info, psm, peptide and protein element
 * to the public Make helpers, passing the default and p-prefixed namespaces along. Those helpers
 * parse numbers leniently, putting NaN for missing or unreadable doubles and 0 for integers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Percolator.Processing
{
    public class PercolatorOutput
    {
        /// <summary>
        /// MajorVersion through SchemaLocation, and ProcessInfo, are assigned only by FromXML;
        /// FromTSV does not touch them.
        /// </summary>
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public string Version { get; set; }
        public string NameSpace { get; set; }
        public string PNameSpace { get; set; }
        public string Schema { get; set; }
        public string SchemaLocation { get; set; }
        public ProcessInfoOutput ProcessInfo { get; set; }
        public List<PeptideSpectrumMatchOutput> PeptideSpectrumMatches { get; set; }
        public List<PeptideOutput> Peptides { get; set; }
        public List<ProteinOutput> Proteins { get; set; }
        public string Log { get; set; }

        /// <summary>
        /// Parses tab-separated output that may hold a match section, a protein section, or both;
        /// the Peptides list is always left empty. Numbers go through double.Parse with the invariant
        /// culture, and a bad value throws instead of becoming NaN.
        /// </summary>
        public static PercolatorOutput FromTSV(string tsv)
        {
            var po = new PercolatorOutput()
            {
                PeptideSpectrumMatches = new List<PeptideSpectrumMatchOutput>(),
                Peptides = new List<PeptideOutput>(),
                Proteins = new List<ProteinOutput>()
            };
            // Neither flag is set until a header row appears, so rows before the first header fall
            // through both branches and are skipped; each header turns its own flag on and the
            // other off.
            var psmsect = false;
            var prosect = false;
            // Splitting on each character of the newline string turns a CRLF pair into two breaks
            // with an empty piece between them, so the filter drops those pieces along with blank
            // lines; for example "a\r\nb" splits into "a", "", "b" and keeps two lines.
            foreach (var line in tsv.Split(Environment.NewLine.ToCharArray()).Where(line => !string.IsNullOrEmpty(line)))
            {
                // Header rows are recognised only by their leading column name and are consumed by
                // the continue, so they never reach the tab split below.
                if (line.StartsWith("PSMId"))
                {
                    psmsect = true;
                    prosect = false;
                    continue;
                }
                if (line.StartsWith("ProteinId"))
                {
                    psmsect = false;
                    prosect = true;
                    continue;
                }
                var fields = line.Split('\t');
                if (psmsect)
                {
                    // The peptide column is expected as flank, sequence and flank joined by dots:
                    // "K.PEPTIDE.R" gives FlankN "K", Sequence "PEPTIDE" and FlankC "R", while
                    // "-.MAK.L" gives an empty FlankN. A value with fewer than three parts throws
                    // IndexOutOfRangeException below, and any parts after the third are ignored.
                    var peppro = fields[4].Split('.');
                    var protids = new List<string>();
                    // Every column from the sixth on is a protein id, so a row with seven columns
                    // yields two ids and a row with exactly five yields an empty list; a row with
                    // fewer than five columns fails on fields[4] above.
                    for (int i = 5; i < fields.Length; i++)
                    {
                        protids.Add(fields[i]);
                    }
                    //"PSMId","score","q-value","posterior_error_prob","peptide","proteinIds"
                    var psm = new PeptideSpectrumMatchOutput()
                    {
                        Id = fields[0],
                        SVMScore = double.Parse(fields[1], CultureInfo.InvariantCulture),
                        QValue = double.Parse(fields[2], CultureInfo.InvariantCulture),
                        Pep = double.Parse(fields[3], CultureInfo.InvariantCulture),
                        FlankN = peppro[0] == "-" ? string.Empty : peppro[0],
                        Sequence = peppro[1],
                        FlankC = peppro[2] == "-" ? string.Empty : peppro[2],
                        ProteinIds = protids
                    };
                    po.PeptideSpectrumMatches.Add(psm);
                    continue;
                }
                if (prosect)
                {
                    var spl = new List<string>();
                    // Only the fifth column is read; its space-separated sequences are kept with
                    // empty pieces removed, so "AAK  BBR" with a doubled space still gives two
                    // entries, and any later columns are ignored.
                    foreach (var item in fields[4].Split(' ').Where(item => !string.IsNullOrEmpty(item)))
                    {
                        spl.Add(item);
                    }
                    //ID GroupId q-value posterior_error_prob PeptideSequences
                    var pro = new ProteinOutput()
                    {
                        Id = fields[0],
                        GroupId = fields[1],
                        QValue = double.Parse(fields[2], CultureInfo.InvariantCulture),
                        Pep = double.Parse(fields[3], CultureInfo.InvariantCulture),
                        PeptideSequences = spl
                    };
                    po.Proteins.Add(pro);
                    continue;

                }
            }
            return po;
        }

        /// <summary>
        /// Returns null for a null or empty string; any other text must be well-formed XML, since
        /// XDocument.Parse throws on malformed input.
        /// </summary>
        public static PercolatorOutput FromXML(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }
            var po = new PercolatorOutput();
            var doc = XDocument.Parse(xml);
            // All element lookups below use the root's default namespace, while the version and id
            // attributes are looked up in the namespace bound to the p prefix and the schema
            // location in the one bound to xsi.
            var nameSpace = doc.Root?.GetDefaultNamespace();
            var pNameSpace = doc.Root?.GetNamespaceOfPrefix("p");
            var xsiNameSpace = doc.Root?.GetNamespaceOfPrefix("xsi");
            // Element on the document checks only the root, so a root with another name or
            // namespace leaves this null and the null-conditional chains below give null or the
            // fallbacks, though psm, peptide and protein elements are still gathered from the
            // whole document.
            var percolatorOutputElement = doc.Element(nameSpace + "percolator_output");
            po.NameSpace = nameSpace?.NamespaceName;
            po.PNameSpace = pNameSpace?.NamespaceName;
            po.Schema = xsiNameSpace?.NamespaceName;
            // When the root element exists the attribute must too, because .Value is read without
            // a null check; only a missing root element makes the whole chain null.
            po.SchemaLocation = percolatorOutputElement?.Attribute(xsiNameSpace + "schemaLocation").Value;
            // The "0" fallback applies only when the root element is missing; an attribute whose
            // text is not an integer makes int.Parse throw FormatException.
            po.MajorVersion = int.Parse(percolatorOutputElement?.Attribute(pNameSpace + "majorVersion").Value ?? "0");
            po.MinorVersion = int.Parse(percolatorOutputElement?.Attribute(pNameSpace + "minorVersion").Value ?? "0");
            po.Version = percolatorOutputElement?.Attribute(pNameSpace + "percolator_version").Value;
            // Only a direct child of the root counts; MakeProcessInfo accepts null and then
            // returns defaults throughout.
            var processInfoElement = percolatorOutputElement?.Element(nameSpace + "process_info");
            po.ProcessInfo = MakeProcessInfo(processInfoElement, nameSpace);
            po.PeptideSpectrumMatches = new List<PeptideSpectrumMatchOutput>();
            // Descendants searches the whole document in document order, so matching elements are
            // collected at any depth; the exact local name matters, so peptide_seq or protein_id
            // elements are not picked up by the peptide or protein queries.
            foreach (var psm in doc.Descendants(nameSpace + "psm").Select(psm => MakePSM(psm, nameSpace, pNameSpace)))
            {
                po.PeptideSpectrumMatches.Add(psm);
            }
            po.Peptides = new List<PeptideOutput>();
            foreach (var peptide in doc.Descendants(nameSpace + "peptide").Select(peptide => MakePeptide(peptide, nameSpace, pNameSpace)))
            {
                po.Peptides.Add(peptide);
            }
            po.Proteins = new List<ProteinOutput>();
            foreach (var protein in doc.Descendants(nameSpace + "protein").Select(protein => MakeProtein(protein, nameSpace, pNameSpace)))
            {
                po.Proteins.Add(protein);
            }
            return po;
        }

        /// <summary>
        /// Each setting is read from a direct child element; a missing or unreadable integer
        /// becomes 0 and a missing or unreadable double becomes NaN, so a null processInfoElement
        /// yields null command lines, zeros and NaNs. The integer parses use the current culture,
        /// while the doubles use NumberStyles.Float with the invariant culture, which accepts a
        /// sign, a decimal point and an exponent such as "1.5e-3" (0.0015) but rejects thousands
        /// separators like "1,000".
        /// </summary>
        public static ProcessInfoOutput MakeProcessInfo(XElement processInfoElement, XNamespace nameSpace)
        {
            if (!int.TryParse(processInfoElement?.Element(nameSpace + "pi_0_psms")?.Value, out var pi0PSMS))
            {
                pi0PSMS = 0;
            }
            if (!int.TryParse(processInfoElement?.Element(nameSpace + "pi_0_peptides")?.Value, out var pi0Peptides))
            {
                pi0Peptides = 0;
            }
            if (!double.TryParse(processInfoElement?.Element(nameSpace + "alpha")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var alpha))
            {
                alpha = double.NaN;
            }
            if (!double.TryParse(processInfoElement?.Element(nameSpace + "beta")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var beta))
            {
                beta = double.NaN;
            }
            if (!double.TryParse(processInfoElement?.Element(nameSpace + "gamma")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var gamma))
            {
                gamma = double.NaN;
            }
            if (!int.TryParse(processInfoElement?.Element(nameSpace + "psms_qlevel")?.Value, out var psmQLevel))
            {
                psmQLevel = 0;
            }
            if (!int.TryParse(processInfoElement?.Element(nameSpace + "peptides_qlevel")?.Value, out var pepQLevel))
            {
                pepQLevel = 0;
            }
            if (!int.TryParse(processInfoElement?.Element(nameSpace + "proteins_qlevel")?.Value, out var proQLevel))
            {
                proQLevel = 0;
            }
            var pio = new ProcessInfoOutput()
            {
                CommandLine = processInfoElement?.Element(nameSpace + "command_line")?.Value,
                OtherCommandLine = processInfoElement?.Element(nameSpace + "other_command_line")?.Value,
                Pi0PSMS = pi0PSMS,
                Pi0Peptides = pi0Peptides,
                Alpha = alpha,
                Beta = beta,
                Gamma = gamma,
                PSMSQLevel = psmQLevel,
                PeptidesQLevel = pepQLevel,
                ProteinsQLevel = proQLevel
            };
            return pio;
        }

        /// <summary>
        /// Every numeric child is optional: a missing or unreadable value becomes NaN rather than
        /// throwing, unlike FromTSV, and this path also fills PValue and the two masses.
        /// </summary>
        public static PeptideSpectrumMatchOutput MakePSM(XElement psmElement, XNamespace nameSpace, XNamespace pNameSpace)
        {
            if (!double.TryParse(psmElement?.Element(nameSpace + "svm_score")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var svmScore))
            {
                svmScore = double.NaN;
            }
            if (!double.TryParse(psmElement?.Element(nameSpace + "p_value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pValue))
            {
                pValue = double.NaN;
            }
            if (!double.TryParse(psmElement?.Element(nameSpace + "q_value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var qValue))
            {
                qValue = double.NaN;
            }
            if (!double.TryParse(psmElement?.Element(nameSpace + "pep")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pep))
            {
                pep = double.NaN;
            }
            if (!double.TryParse(psmElement?.Element(nameSpace + "exp_mass")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var expMass))
            {
                expMass = double.NaN;
            }
            if (!double.TryParse(psmElement?.Element(nameSpace + "calc_mass")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var calcMass))
            {
                calcMass = double.NaN;
            }
            return new PeptideSpectrumMatchOutput()
            {
                Id = psmElement?.Attribute(pNameSpace + "psm_id").Value,
                ProteinIds = new List<string>()
                {
                    psmElement?.Element(nameSpace + "protein_id")?.Value
                },
                SVMScore = svmScore,
                QValue = qValue,
                PValue = pValue,
                Pep = pep,
                ExperimentalMass = expMass,
                CalculatedMass = calcMass,
                Sequence = psmElement?.Element(nameSpace + "peptide_seq")?.Attribute("seq")?.Value,
                FlankC = psmElement?.Element(nameSpace + "peptide_seq")?.Attribute("c")?.Value,
                FlankN = psmElement?.Element(nameSpace + "peptide_seq")?.Attribute("n")?.Value
            };
        }

        public static PeptideOutput MakePeptide(XElement peptideElement, XNamespace nameSpace, XNamespace pNameSpace)
        {
            if (!double.TryParse(peptideElement?.Element(nameSpace + "svm_score")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var svmScore))
            {
                svmScore = double.NaN;
            }
            if (!double.TryParse(peptideElement?.Element(nameSpace + "p_value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pValue))
            {
                pValue = double.NaN;
            }
            if (!double.TryParse(peptideElement?.Element(nameSpace + "q_value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var qValue))
            {
                qValue = double.NaN;
            }
            if (!double.TryParse(peptideElement?.Element(nameSpace + "pep")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pep))
            {
                pep = double.NaN;
            }
            if (!double.TryParse(peptideElement?.Element(nameSpace + "exp_mass")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var expMass))
            {
                expMass = double.NaN;
            }
            if (!double.TryParse(peptideElement?.Element(nameSpace + "calc_mass")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var calcMass))
            {
                calcMass = double.NaN;
            }
            return new PeptideOutput()
            {
                Id = peptideElement?.Attribute(pNameSpace + "peptide_id")?.Value,
                ProteinId = peptideElement?.Element(nameSpace + "protein_id")?.Value,
                SVMScore = svmScore,
                QValue = qValue,
                PValue = pValue,
                Pep = pep,
                ExperimentalMass = expMass,
                CalculatedMass = calcMass,
                PSMIds = peptideElement?.Descendants(nameSpace + "psm_id").Select(psmId => psmId.Value).ToList(),
            };
        }

        /// <summary>
        /// Only the q-value, PEP, id and sequences are read here, so GroupId is not assigned on the
        /// XML path, while FromTSV fills it from the second column.
        /// </summary>
        public static ProteinOutput MakeProtein(XElement proteinElement, XNamespace nameSpace, XNamespace pNameSpace)
        {
            if (!double.TryParse(proteinElement?.Element(nameSpace + "q_value")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var qValue))
            {
                qValue = double.NaN;
            }
            if (!double.TryParse(proteinElement?.Element(nameSpace + "pep")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var pep))
            {
                pep = double.NaN;
            }
            return new ProteinOutput()
            {
                Id = proteinElement?.Attribute(pNameSpace + "protein_id")?.Value,
                QValue = qValue,
                Pep = pep,
                PeptideSequences = proteinElement?.Descendants(nameSpace + "peptide_seq").Select(peptideSeq => peptideSeq.Attribute("seq").Value).ToList()
            };
        }
    }
}
