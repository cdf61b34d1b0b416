/*
 * Produces the TSV input as lazily enumerated text chunks: first a header block, then one line per
 * peptide-spectrum match, each ending in a newline. The columns are Id, Label, ScanNr, ExpMass,
 * CalcMass, one per feature description, Peptide, then proteins. Nothing runs until enumeration.
 * FeatureDescriptions, PeptideSpectrumMatches and each match's Features and ProteinIds must be
 * non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Percolator.Processing
{
    public class PercolatorTSVInput
    {
        public List<PeptideSpectrumMatchTSVInput> PeptideSpectrumMatches { get; set; }
        public List<FeatureDescriptionTSVInput> FeatureDescriptions { get; set; }

        public IEnumerable<string> ToTSV()
        {
            // The DefaultDirection row is written only if some description has a finite, nonzero
            // direction. For example, directions "0" and "-1" give dashes under the four fixed
            // columns after the row label, then 0 and -1.
            var defaultDirectionAvailable = FeatureDescriptions.Any(item =>
                item.DefaultDirection != "0" && item.DefaultDirection != "-");

            var inputBuilder = new StringBuilder();
            inputBuilder.Append("Id\tLabel\tScanNr\tExpMass\tCalcMass");
            foreach (var featureDescription in FeatureDescriptions)
            {
                inputBuilder.Append("\t" + featureDescription.Description);
            }
            inputBuilder.Append("\tPeptide\tProteins");
            inputBuilder.Append(System.Environment.NewLine);
            if (defaultDirectionAvailable)
            {
                inputBuilder.Append("DefaultDirection\t-\t-\t-\t-");
                foreach (var featureDescription in FeatureDescriptions)
                {
                    inputBuilder.Append("\t" + featureDescription.DefaultDirection);
                }
                inputBuilder.Append(System.Environment.NewLine);
            }

            // The header and the optional direction row are returned as one chunk holding two
            // lines.
            yield return inputBuilder.ToString();

            foreach (var peptideSpectrumMatch in PeptideSpectrumMatches)
            {
                var line = new StringBuilder();
                line.Append(FormattableString.Invariant(
                    $"{peptideSpectrumMatch.SpecId}\t{peptideSpectrumMatch.Label}\t{peptideSpectrumMatch.ScanNumber}\t{peptideSpectrumMatch.ExpMass}\t{peptideSpectrumMatch.CalcMass}"));

                foreach (var feature in peptideSpectrumMatch.Features) {
                    // FeatureInput.ToString formats with the invariant culture.
                    line.Append($"\t{feature}");
                }
                
                line.Append("\t" + peptideSpectrumMatch.PeptideSequence);
                // Each protein id becomes its own column, so rows with several proteins are wider
                // than the header.
                foreach (var protein in peptideSpectrumMatch.ProteinIds) {
                    line.Append("\t" + protein);
                }
                line.Append(System.Environment.NewLine);
                yield return line.ToString();
            }


        }
    }
}
