/*
 * Presents a RunResult's EX1 fitted deuteration and population values as read-only, rounded
 * numbers for a property grid, grouped into two categories by the attributes. Each getter reads
 * the wrapped RunResult on every call, so the values follow that object rather than a snapshot,
 * and a null RunResult makes every value show as 0.
 */
using HXApp.Core.Domain;
using SelvaTor.Core;
using System;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace HXApp.Modules.Validation
{
    public sealed class EX1Info : ViewModelBase
    {
        public EX1Info(RunResult runResult)
        {
            RunResult = runResult;
        }

        /// <summary>
        /// Hidden from the grid so that only the rounded figures below appear; the constructor
        /// accepts null, which every getter handles through the null-conditional read.
        /// </summary>
        [Browsable(false)]
        public RunResult RunResult { get; }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so a midpoint goes to the even digit.
        /// Absolute deuterations keep five decimals and percentages keep two.
        /// </summary>
        [Category("EX1 Deuteration")]
        [PropertyOrder(1)]
        [DisplayName("Slow Actual Deuteration")]
        public double Ex1FittedDeuteration1
            => Math.Round(RunResult?.Ex1FittedDeuteration1 ?? 0, 5);

        [Category("EX1 Deuteration")]
        [PropertyOrder(2)]
        [DisplayName("Slow % Deuteration")]
        public double PercentEx1FittedDeuteration1
            => Math.Round(RunResult?.PercentEx1FittedDeuteration1 ?? 0, 2);

        [Category("EX1 Deuteration")]
        [PropertyOrder(3)]
        [DisplayName("Slow % Corrected Deuteration")]
        public double CorrectedPercentEx1FittedDeuteration1
            => Math.Round(RunResult?.CorrectedPercentEx1FittedDeuteration1 ?? 0, 2);

        [Category("EX1 Deuteration")]
        [PropertyOrder(4)]
        [DisplayName("Fast Actual Deuteration")]
        public double Ex1FittedDeuteration2
            => Math.Round(RunResult?.Ex1FittedDeuteration2 ?? 0, 5);

        [Category("EX1 Deuteration")]
        [PropertyOrder(5)]
        [DisplayName("Fast % Deuteration")]
        public double PercentEx1FittedDeuteration2
            => Math.Round(RunResult?.PercentEx1FittedDeuteration2 ?? 0, 2);

        [Category("EX1 Deuteration")]
        [PropertyOrder(6)]
        [DisplayName("Fast % Corrected Deuteration")]
        public double CorrectedPercentEx1FittedDeuteration2
            => Math.Round(RunResult?.CorrectedPercentEx1FittedDeuteration2 ?? 0, 2);

        /// <summary>
        /// The fraction is scaled to percent before rounding, so 0.123456 becomes 12.3456 and then
        /// 12.35. A null RunResult makes the whole product null, so ?? yields 0. PropertyOrder
        /// restarts at 1 because ordering applies within each category.
        /// </summary>
        [Category("EX1 Populations")]
        [PropertyOrder(1)]
        [DisplayName("Slow Population (%)")]
        public double Ex1Ratio1
            => Math.Round(RunResult?.Ex1Ratio1 * 100 ?? 0, 2);

        [Category("EX1 Populations")]
        [PropertyOrder(2)]
        [DisplayName("Fast Population (%)")]
        public double Ex1Ratio2
            => Math.Round(RunResult?.Ex1Ratio2 * 100 ?? 0, 2);

        public override string ToString() => "Expandable";
    }
}
