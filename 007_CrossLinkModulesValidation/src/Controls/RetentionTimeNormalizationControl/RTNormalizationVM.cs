/*
 * Prepares display state for a retention-time normalization view from a Result: an empty legend
 * collection, fixed hue choices with "Run" preselected, and a text label for the linear RT model.
 * The label is built once in the constructor, so later changes to the Result's model are not
 * reflected.
 */
using CrossLink.Core.Domain;
using MassSpecGraph;
using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace CrossLink.Modules.Validation.Controls.RetentionTimeNormalizationControl
{
    public class RTNormalizationVM
    {
        public RTNormalizationVM(Result result)
        {
            LegendItems = new ObservableCollection<StackPanel>();
            Result = result;
            HueSelectors = new ObservableCollection<string>(new[] { "State", "Run", "Charge", "Type", "FDR Class" });

            (double slope, double intercept, double R2) rtModel = result.RTModel;
            // An all-zero tuple counts as no model, so RTModel stays null.
            if (rtModel.slope != 0 || rtModel.intercept != 0 || rtModel.R2 != 0)
            {
                double slope = rtModel.slope;
                double intercept = rtModel.intercept;
                double R2 = rtModel.R2;
                string displaySlope = $"{Math.Round(slope, 3)}";
                string displayrSquare = $"{Math.Round(R2, 3)}";
                // An intercept that rounds to zero is omitted; for example slope 1.23456,
                // intercept 0.0004 and R2 0.98 give "R²=0.98\ny=1.235x".
                string displayIntercept = Math.Round(intercept, 3) == 0 ? string.Empty : $"{Math.Round(intercept, 3)}";

                RTModel = String.IsNullOrEmpty(displayIntercept) ? $"R²={displayrSquare}\ny={displaySlope}x" : $"R²={displayrSquare}\ny={displaySlope}x+{displayIntercept}";
            }

            // This preselected value must match an entry in HueSelectors.
            ChosenHueSelector = "Run";
        }

        public ObservableCollection<StackPanel> LegendItems { get; set; }

        public ObservableCollection<string> HueSelectors { get; set; }

        public string ChosenHueSelector { get; set; }

        public Result Result { get; }

        public string RTModel { get; }
    }
}
