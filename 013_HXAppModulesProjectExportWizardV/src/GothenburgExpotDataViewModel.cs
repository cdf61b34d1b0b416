/*
 * Writes, for each protein of the experiment, an Excel summary sheet and a CSV of per-peptide
 * uptake values into a "gothenburg_guidelines" folder under the export location. DoExport runs
 * both writers once per protein. If the experiment has no proteins, it runs them once with a null
 * protein, which turns off protein filtering. Both writers read the shared Container: the selected
 * result, the excluded peptide ids, the target state and optional control state, and the
 * thresholds. ExportSummary builds one label-to-text dictionary per state through GetSummaryRows,
 * which relies on GetBackExchange, and lays those dictionaries out as rows keyed by _rowHeaders.
 */
using HXApp.Core.Domain;
using HXApp.Core.Utility;
using SelvaTor.Core.Utility;
using NPOI.HSSF.Util;
using NPOI.SS.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace HXApp.Modules.Project.ExportWizardViews.ExportData
{
    /// <summary>
    /// Export option with nothing to configure; Container and ConfigurationStatus come from the
    /// base class.
    /// </summary>
    internal class GothenburgExpotDataViewModel : ExportDataViewModel
    {
        /// <summary>
        /// Row labels of the summary sheet, in output order. Each string is also a key that
        /// GetSummaryRows must fill and that IsMergedSummaryCell compares against, so renaming one
        /// here without the others makes the dictionary lookup in ExportSummary throw
        /// KeyNotFoundException. The first entry becomes the black header row and the last one gets
        /// the closing bottom border.
        /// </summary>
        private readonly string[] _rowHeaders = new string[]
        {
            "Data Set",
            "HDX reaction details",
            "HDX time course (min)",
            "HDX control samples",
            "Back-exchange (mean)",
            "# of Peptides",
            "Sequence coverage",
            "Average peptide length / Redundancy",
            "Replicates (biological or technical)",
            "Repeatability",
            "Significant differences in HDX (delta HDX > X D)"
        };


        public GothenburgExpotDataViewModel(ExportContainer container)
            : base(container)
        {
            // There is nothing to set up, so the export is marked ready as soon as it is built.
            ConfigurationStatus = ExportConfigurationStatus.Ready;
        }

        public override string Name => "Gothenburg formats (.csv, .xlsx)";

        public override bool IsConfigurable => false;

        protected override void OnConfigure()
        {
        }

        public override void DoExport()
        {
            // With no proteins, a single pass with a null protein exports every non-excluded
            // result, and both files are named with "no_protein".
            if (Container.Experiment.Proteins.Any())
            {
                foreach (Protein protein in Container.Experiment.Proteins)
                {
                    // The summary and the peptide file for one protein are written back to back,
                    // and each call does its own filtering from Container.
                    ExportSummary(protein);
                    ExportPeptides(protein);
                }
            }
            else
            {
                ExportSummary(null);
                ExportPeptides(null);
            }
        }

        private void ExportSummary(Protein protein)
        {
            // Keeps non-excluded results of the target state and, when a protein is given, only
            // those whose peptide belongs to it; both tests compare names.
            List<DeuterationResult> targetPeptideResults = Container.SelectedResult.Result.DeuterationResults.Where(item => !Container.ExcludedPeptideIds.Contains(item.Peptide.Id)).Where(item => item.ProteinState.Name == Container.TargetState.Name && (protein == null || item.Peptide.Protein.Name == protein.Name)).ToList();
            List<DeuterationResult> controlPeptideResults = null;
            // The target summary is computed while this still holds only target results, so its
            // back-exchange uses target data alone; the control summary further down gets target
            // plus control results.
            List<DeuterationResult> allStateResults = targetPeptideResults;
            IDictionary<string, string> targetSummary = this.GetSummaryRows(Container.TargetState.Name, targetPeptideResults, allStateResults, protein);
            IDictionary<string, string> controlSummary = null;
            if (Container.ControlState != null)
            {
                controlPeptideResults = Container.SelectedResult.Result.DeuterationResults.Where(item => !Container.ExcludedPeptideIds.Contains(item.Peptide.Id)).Where(item => item.ProteinState.Name == Container.ControlState.Name && (protein == null || item.Peptide.Protein.Name == protein.Name)).ToList();
                // Concat builds a new list, so targetPeptideResults itself stays unchanged.
                allStateResults = allStateResults.Concat(controlPeptideResults).ToList();
                controlSummary = GetSummaryRows(Container.ControlState.Name, controlPeptideResults, allStateResults, protein);
            }

            XSSFWorkbook xlsWorkbook = new XSSFWorkbook();
            ISheet xlsWorksheet = xlsWorkbook.CreateSheet("Summary");
            
            // Header-row look: bold white 11 pt Calibri on a solid black fill, one style object
            // shared by every cell of the first row.
            IFont font = xlsWorkbook.CreateFont();
            font.FontHeightInPoints = 11;
            font.FontName = "Calibri";
            font.IsBold = true;
            font.Color = HSSFColor.White.Index;
            ICellStyle boldStyle = xlsWorkbook.CreateCellStyle();
            boldStyle.FillForegroundColor = HSSFColor.Black.Index;
            boldStyle.FillPattern = FillPattern.SolidForeground;
            boldStyle.SetFont(font);
            // One sheet row per label: column 0 holds the label, column 1 a value, and column 2 a
            // second value only when a control state exists.
            for (int i = 0; i < _rowHeaders.Length; i++)
            {
                IRow row = xlsWorksheet.CreateRow(i);
                string rowHeader = _rowHeaders[i];
                ICell headerCell = row.CreateCell(0);
                headerCell.SetCellValue(rowHeader);
                ICell targetValueCell = row.CreateCell(1);
                targetValueCell.SetCellValue(targetSummary[rowHeader]);
                ICell controlValueCell = null;
                if (Container.ControlState != null)
                {
                    targetValueCell.SetCellValue(controlSummary[rowHeader]);
                    // Column 2 is created only when a control state is set, so controlValueCell
                    // stays null otherwise and every styling step below checks for that.
                    controlValueCell = row.CreateCell(2);
                    controlValueCell.SetCellValue(targetSummary[rowHeader]);
                }

                // fill in Cell styles
                if (i > 0)
                {
                    // The last row gets medium bottom borders so that, together with the medium
                    // side borders, the table is closed off; rows in between use thin bottom
                    // lines.
                    if (i == _rowHeaders.Length - 1)
                    {
                        headerCell.CellStyle = GetRowHeaderBottomStyle(xlsWorkbook);
                        targetValueCell.CellStyle = GetRowValueBottomStyle(xlsWorkbook);
                        if(controlValueCell != null)
                        {
                            controlValueCell.CellStyle = GetRowValueBottomStyle(xlsWorkbook);
                        }
                    }
                    else
                    {
                        headerCell.CellStyle = GetRowHeaderStyle(xlsWorkbook);
                        targetValueCell.CellStyle = GetRowValueStyle(xlsWorkbook);
                        if (controlValueCell != null)
                        {
                            controlValueCell.CellStyle = GetRowValueStyle(xlsWorkbook);
                        }
                    }
                }
                else
                {
                    headerCell.CellStyle = boldStyle;
                    targetValueCell.CellStyle = boldStyle;
                    if (controlValueCell != null)
                    {
                        controlValueCell.CellStyle = boldStyle;
                    }
                }

                // The back-exchange and significance rows are merged across columns 1 and 2 when
                // both states are shown. A merged region displays only its top-left cell, here
                // column 1. The significance value comes from target-versus-control comparisons,
                // so both summaries compute it from the same data.
                if(controlValueCell != null && IsMergedSummaryCell(rowHeader))
                {
                    // Merged rows are never row 0, so their styles were created fresh for each
                    // cell and changing Alignment affects only these two cells.
                    targetValueCell.CellStyle.Alignment = HorizontalAlignment.Center;
                    controlValueCell.CellStyle.Alignment = HorizontalAlignment.Center;
                    CellRangeAddress cellRange = new CellRangeAddress(i, i, 1, 2);
                    xlsWorksheet.AddMergedRegion(cellRange);
                }
            }

            // Auto-sizing runs after all rows are filled because the width is measured from the
            // current cell contents.
            xlsWorksheet.AutoSizeColumn(0);
            xlsWorksheet.AutoSizeColumn(1);
            if(Container.ControlState != null)
            {
                xlsWorksheet.AutoSizeColumn(2);
            }

            string exportDir = PrepareExportDirectory(Container.ExportLocation);
            
            // The protein name is sanitized before it becomes part of the file name; without a
            // protein the fixed "no_protein" is used.
            string proteinName = protein != null ? protein.Name.SanitizeStringAlphanumericWithDashes() : "no_protein";

            // FileMode.Create replaces a file of the same name left by an earlier export.
            using (FileStream stream = new FileStream(Path.Combine(exportDir, $"summary_{proteinName}.xlsx"), FileMode.Create, FileAccess.Write))
            {
                xlsWorkbook.Write(stream);
            }
        }

        /// <summary>
        /// Style for label cells in middle rows: medium side borders, thin bottom line, left
        /// aligned. Each call returns a new style object, so later per-cell changes don't spread to
        /// other cells.
        /// </summary>
        private ICellStyle GetRowHeaderStyle(XSSFWorkbook workbook)
        {
            ICellStyle style = workbook.CreateCellStyle();
            style.BorderLeft = BorderStyle.Medium;
            style.BorderRight = BorderStyle.Medium;
            style.BorderBottom = BorderStyle.Thin;
            style.Alignment = HorizontalAlignment.Left;
            return style;
        }

        /// <summary>
        /// Like the middle-row label style, but with a medium bottom border for the last row.
        /// </summary>
        private ICellStyle GetRowHeaderBottomStyle(XSSFWorkbook workbook)
        {
            ICellStyle style = workbook.CreateCellStyle();
            style.BorderLeft = BorderStyle.Medium;
            style.BorderRight = BorderStyle.Medium;
            style.BorderBottom = BorderStyle.Medium;
            style.Alignment = HorizontalAlignment.Left;
            return style;
        }

        /// <summary>
        /// Value cells of middle rows are right aligned, otherwise bordered like the label cells.
        /// </summary>
        private ICellStyle GetRowValueStyle(XSSFWorkbook workbook)
        {
            ICellStyle style = workbook.CreateCellStyle();
            style.BorderLeft = BorderStyle.Medium;
            style.BorderRight = BorderStyle.Medium;
            style.BorderBottom = BorderStyle.Thin;
            style.Alignment = HorizontalAlignment.Right;
            return style;
        }

        /// <summary>
        /// Value cell of the last row, with a medium bottom border that closes the table.
        /// </summary>
        private ICellStyle GetRowValueBottomStyle(XSSFWorkbook workbook)
        {
            ICellStyle style = workbook.CreateCellStyle();
            style.BorderLeft = BorderStyle.Medium;
            style.BorderRight = BorderStyle.Medium;
            style.BorderBottom = BorderStyle.Medium;
            style.Alignment = HorizontalAlignment.Right;
            return style;
        }

        /// <summary>
        /// Writes one CSV line per non-excluded result of the target or control state, restricted
        /// to the protein when one is given. MS2 experiments get an extra block of columns.
        /// </summary>
        private void ExportPeptides(Protein protein)
        {
            ResultPlaceholder result = Container.SelectedResult;
            StringBuilder builder = new StringBuilder();
            List<string> headers = new List<string>
            {
                "Protein state",
                "Start",
                "End",
                "Sequence",
                "Charge",
                "Peptide mass (Da)",
                "Retention time (min)",
                "HDX time (min)",
                "Uptake (D)",
                "Uptake SD (D)",
                "Uptake (%D)",
                "Uptake SD (%D)",
            };
            // MS2 experiments get eight more columns, and the values written below must follow
            // this header order.
            if (result.Experiment.IsMS2)
            {
                headers.AddRange(new[]
                    {
                        "MS1 Uptake (D)",
                        "MS1 Uptake SD (D)",
                        "MS1 Uptake (%D)",
                        "MS1 Uptake SD (%D)",
                        "MS2 Uptake (D)",
                        "MS2 Uptake SD (D)",
                        "MS2 Uptake (%D)",
                        "MS2 Uptake SD (%D)"
                    });
            }

            builder.AppendLine(string.Join(",", headers));
            // The null-conditional lets this run without a control state. Rows are sorted by
            // start, stop, charge, state name and then labeling name, so the results of one
            // peptide and charge sit together, with both states next to each other.
            foreach (DeuterationResult item in result.Result.DeuterationResults.Where(item => !Container.ExcludedPeptideIds.Contains(item.Peptide.Id)).Where(item => (item.ProteinState.Name == Container.ControlState?.Name || item.ProteinState.Name == Container.TargetState.Name) && (protein == null || item.Peptide.Protein.Name == protein.Name)).OrderBy(item => item.Peptide.AminoAcidStart).ThenBy(item => item.Peptide.AminoAcidStop).ThenBy(item => item.Peptide.Charge).ThenBy(item => item.ProteinState.Name).ThenBy(item => item.Labeling.Name))
            {
                builder.Append(Quote(item.ProteinState.Name) + ",");
                builder.Append(item.Peptide.AminoAcidStart.ToString() + ",");
                builder.Append(item.Peptide.AminoAcidStop.ToString() + ",");
                builder.Append(Quote(item.Peptide.Sequence) + ",");
                builder.Append(item.Peptide.Charge.ToString() + ",");
                // Invariant culture keeps '.' as the decimal separator, so numbers never clash
                // with the comma delimiter. Mass is rounded to 4 decimals and the other values to
                // 6.
                builder.Append(Math.Round(item.Peptide.UnchargedMass, 4).ToString(CultureInfo.InvariantCulture) + ",");
                builder.Append(Math.Round(item.Peptide.RetentionTime, 6).ToString(CultureInfo.InvariantCulture) + ",");
                builder.Append(item.Labeling.LabelingTime.ToString(CultureInfo.InvariantCulture) + ",");
                if (result.Experiment.IsMS2)
                {
                    // In MS2 mode the unprefixed "Uptake" columns take the final fitted values,
                    // the "MS1" columns the fitted values and the "MS2" columns the rescued fitted
                    // values, matching the header positions.
                    builder.Append(Math.Round(item.FinalFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.FinalFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFinalFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFinalFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.FittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.FittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.RescuedFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.RescuedFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentRescuedFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    // The last value ends the line with Environment.NewLine instead of a comma.
                    builder.Append(Math.Round(item.CorrectedPercentRescuedFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
                }
                else
                {
                    // Without MS2, the fitted values fill the four Uptake columns.
                    builder.Append(Math.Round(item.FittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.FittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFittedDeuterationAverage, 6).ToString(CultureInfo.InvariantCulture) + ",");
                    builder.Append(Math.Round(item.CorrectedPercentFittedDeuterationStandardDeviation, 6).ToString(CultureInfo.InvariantCulture) + Environment.NewLine);
                }
            }

            // This is the same folder the summary used; preparing it again does no harm.
            string exportDir = PrepareExportDirectory(Container.ExportLocation);

            string proteinName = protein != null ? protein.Name.SanitizeStringAlphanumericWithDashes() : "no_protein";
            // WriteAllText overwrites any existing file with this name.
            File.WriteAllText(Path.Combine(exportDir, $"peptides_kinetics_{proteinName}.csv"), builder.ToString());
        }

        private string PrepareExportDirectory(string rootLocation)
        {
            // Directory.CreateDirectory also creates missing parent folders and returns without
            // error when the folder already exists.
            string exportDir = Path.Combine(rootLocation, "gothenburg_guidelines");
            Directory.CreateDirectory(exportDir);
            return exportDir;
        }

        /// <summary>
        /// Returns text for every label in _rowHeaders for one state. columnHeader becomes the
        /// "Data Set" value. stateResults drives most rows, allResults is used only for
        /// back-exchange, and protein (null allowed) feeds coverage and redundancy.
        /// </summary>
        private IDictionary<string, string> GetSummaryRows(string columnHeader, IList<DeuterationResult> stateResults, IList<DeuterationResult> allResults, Protein protein)
        {
            ResultPlaceholder result = Container.SelectedResult;
            Dictionary<string, string> summary = new Dictionary<string, string>();
            summary["Data Set"] = columnHeader;
            // Left as an empty string, so the sheet shows a blank cell for this row.
            summary["HDX reaction details"] = string.Empty;
            // Distinct labeling times in ascending order. For example, times 10, 0.5, 10 and 1
            // give "0.5, 1, 10" in the current culture's number format.
            summary["HDX time course (min)"] = String.Join(", ", stateResults.Select(item => item.Labeling.LabelingTime).Distinct().OrderBy(item => item));
            summary["HDX control samples"] = string.Empty;
            // GetBackExchange returns a fraction that is scaled to percent here; for example,
            // 0.3125 becomes "31.25 %". It is NaN when no peptide qualified.
            double backexchange = GetBackExchange(allResults) * 100d;
            summary["Back-exchange (mean)"] = backexchange.ToString("F2") + " %";
            // Distinct over the Peptide objects, so the same peptide instance measured at several
            // labeling times counts once.
            List<Peptide> peptides = stateResults.Select(item => item.Peptide).Distinct().ToList();
            summary["# of Peptides"] = peptides.Count.ToString();
            // Coverage needs the protein's sequence, so without a protein it is NaN.
            double sequenceCoverage = protein != null ? 100 * ProteinUtility.CalculateProteinSequenceCoverage(protein, peptides) : double.NaN;
            summary["Sequence coverage"] = sequenceCoverage.ToString("F2") + "%";
            // Redundancy is the amide hydrogens summed over all peptides divided by the protein's
            // amide hydrogens; 300 over 120 gives "2.5000". It is NaN when there is no protein or
            // no peptides.
            double numAmides = protein != null ? PeptideUtility.GetNumberOfAmideHydrogens(protein.Sequence) : double.NaN;
            double totalAmides = peptides.Any() ? peptides.Sum(item => PeptideUtility.GetNumberOfAmideHydrogens(item.Sequence)) : double.NaN;
            double averagePeptideLength = peptides.Any() ? peptides.Average(item => item.Sequence.Length) : double.NaN;
            double redundancy = totalAmides / numAmides;
            summary["Average peptide length / Redundancy"] = averagePeptideLength.ToString("F2") + " / " + redundancy.ToString("F4");
            // The defaults read the fitted values. For MS2 each delegate is swapped for its
            // "Final" counterpart, so the rest of the method runs unchanged.
            Func<DeuterationResult, bool> technicalReplicatesFilter = dr => dr.NValue > 1;
            Func<DeuterationResult, int> technicalReplicatesSelector = dr => dr.NValue;
            Func<DeuterationResult, double> repeatabilitySelector = dr => dr.FittedDeuterationStandardDeviation;
            // A comparison counts as significant when its OneMinusP is below
            // Container.OneMinusPThreshold.
            Func<TwoStateDeuterationComparisonResult, bool> significantComparisonFilter = cr => cr.OneMinusP < Container.OneMinusPThreshold;
            Func<TwoStateDeuterationComparisonResult, bool> validComparisonFilter = cr => cr.IsValid;
            Func<TwoStateDeuterationComparisonResult, double> deltaExchangeSelector = cr => cr.DeltaDeuteration;
            if (result.Experiment.IsMS2)
            {
                technicalReplicatesFilter = dr => dr.NValueFinal > 1;
                technicalReplicatesSelector = dr => dr.NValueFinal;
                repeatabilitySelector = dr => dr.FinalFittedDeuterationStandardDeviation;
                significantComparisonFilter = cr => cr.OneMinusPFinal < Container.OneMinusPThreshold;
                validComparisonFilter = cr => cr.IsValidFinal;
                deltaExchangeSelector = cr => cr.DeltaFinalDeuteration;
            }
            // The highest replicate count of any result is reported as technical replicates, or 0
            // when there are no results.
            int numTechnicalReplicates = stateResults.Any() ? stateResults.Max(technicalReplicatesSelector) : 0;
            summary["Replicates (biological or technical)"] = numTechnicalReplicates.ToString() + " technical";
            // Averages the standard deviation only over results with more than one replicate; SDs
            // of 0.10 and 0.30 give "0.2000 average standard deviation". It is NaN when no result
            // has replicates.
            double repeatability = stateResults.Any(technicalReplicatesFilter) ? stateResults.Where(technicalReplicatesFilter).Average(repeatabilitySelector) : double.NaN;
            summary["Repeatability"] = repeatability.ToString("F4") + " average standard deviation";
            if (Container.ControlState != null)
            {
                // Uses non-excluded, valid, significant comparisons with the target as state 1 and
                // the control as state 2, and takes their delta deuteration.
                IEnumerable<double> deltaExchanges = Container.SelectedResult.Result.ComparisonResults.Where(item => !Container.ExcludedPeptideIds.Contains(item.Peptide.Id)).Where(validComparisonFilter).Where(item => item.ProteinState1.Name == Container.TargetState.Name && item.ProteinState2.Name == Container.ControlState.Name).Where(significantComparisonFilter).Select(deltaExchangeSelector);
                // The threshold is NumSDThreshold times the standard deviation of those deltas.
                // For example, 3 and 0.05 give "0.15000 D (95% CI)" when OneMinusPThreshold is
                // 0.95.
                double deltaExchangeThreshold = deltaExchanges.Any() ? Container.NumSDThreshold * MathUtility.GetStandardDeviation(deltaExchanges) : double.NaN;
                summary["Significant differences in HDX (delta HDX > X D)"] = deltaExchangeThreshold.ToString("F5") + " D (" + ((Container.OneMinusPThreshold * 100).ToString() + "% CI)");
            }
            else
            {
                // Without a control state there are no comparisons to use, so the row shows NaN.
                summary["Significant differences in HDX (delta HDX > X D)"] = double.NaN.ToString();
            }
            return summary;
        }

        private bool IsNumberCell(string cell)
        {
            if (cell == "# of Peptides")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Labels whose value spans columns 1 and 2 when a control state is shown.
        /// </summary>
        private bool IsMergedSummaryCell(string cell)
        {
            if (cell == "Back-exchange (mean)" || cell == "Significant differences in HDX (delta HDX > X D)")
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Computes the mean back-exchange fraction over peptides. Results with NValue 0 are
        /// ignored, and results are grouped by peptide Id, so the target and control results of one
        /// peptide fall into the same group.
        /// </summary>
        private double GetBackExchange(IList<DeuterationResult> results)
        {
            List<double> acc = new List<double>();
            Dictionary<int, List<DeuterationResult>> resMap = new Dictionary<int, List<DeuterationResult>>();
            foreach (DeuterationResult res in results.Where(item => item.NValue > 0))
            {
                List<DeuterationResult> resList;
                if (!resMap.TryGetValue(res.Peptide.Id, out resList))
                {
                    resList = new List<DeuterationResult>();
                    resMap.Add(res.Peptide.Id, resList);
                }
                resList.Add(res);
            }

            foreach (List<DeuterationResult> resList in resMap.Values)
            {
                // For each peptide it picks the result at the longest labeling time, taking the
                // highest labeling percent among ties.
                double longestTime = resList.Max(item => item.Labeling.LabelingTime);
                DeuterationResult divisor = resList.Where(item => item.Labeling.LabelingTime == longestTime).OrderByDescending(item => item.Labeling.LabelingPercent).FirstOrDefault();
                // The monoisotopic mass and the fitted centroid mass are both converted to
                // uncharged mass using the peptide charge; their difference is the measured
                // deuterium uptake.
                double maxDeut = PeptideUtility.GetUnchargedMass(divisor.Peptide.MonoIsotopicMass, divisor.Peptide.Charge);
                double deut = PeptideUtility.GetUnchargedMass(divisor.FittedCentroidMassAverage, divisor.Peptide.Charge);
                bool includeAmide = divisor.ValidResults.First().IncludeNTerminalAmide;
                // One minus the measured uptake over the theoretical uptake, which is the number
                // of labile backbone hydrogens times the labeling fraction. An uptake of 6 D with
                // 10 hydrogens at 80% gives 1 - 6/8 = 0.25.
                double metric1 = 1 - ((deut - maxDeut) / (DeuteriumCalculationUtility.CalculateNumberOfLabileBackboneHydrogens(divisor.Peptide.Sequence, includeAmide) * (divisor.Labeling.LabelingPercent / 100)));
                // Infinite values, which come from a non-zero uptake over a zero denominator, are
                // left out of the average.
                if (!double.IsInfinity(metric1))
                {
                    acc.Add(metric1);
                }
            }

            // Average on an empty list would throw, so NaN is returned when no peptide qualified.
            if (!acc.Any())
            {
                return double.NaN;
            }

            return acc.Average();
        }
    }
}
