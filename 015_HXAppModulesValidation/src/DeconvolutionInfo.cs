/*
 * Wraps a run result as a view model that exposes two rounded deconvolution deuteration
 * percentages under one property grid category.
 */
using System;
using System.ComponentModel;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using SelvaTor.Core;
using HXApp.Core.Domain;

namespace HXApp.Modules.Validation
{
    public sealed class DeconvolutionInfo : SelvaTor.Core.ViewModelBase
    {
        #region Constructor

        public DeconvolutionInfo(RunResult runResult)
        {
            this.RunResult = runResult;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Hidden from the grid; only the derived percentages below are shown.
        /// </summary>
        [Browsable(false)]
        public RunResult RunResult { get; }

        [Category("Decon. Deuteration")]
        [PropertyOrder(1)]
        [DisplayName("% Deuteration")]
        public double DeconvolutionPercentFittedDeuteration
        {
            // A null run result or percentage yields 0, and Math.Round rounds half to even, so
            // 0.125 becomes 0.12.
            get { return Math.Round(RunResult?.PercentDeconvolutionFittedDeuteration ?? 0, 2); }
        }

        [Category("Decon. Deuteration")]
        [PropertyOrder(2)]
        [DisplayName("% Corrected Deuteration")]
        public double DeconvolutionCorrectedPercentFittedDeuteration
        {
            get { return Math.Round(RunResult?.CorrectedDeconvolutionPercentFittedDeuteration ?? 0, 2); }
        }

        #endregion

        #region Overridden Method

        public override string ToString()
        {
            // Returns the same fixed text for every instance, whatever run it wraps.
            return "Expandable";
        }

        #endregion
    }
}
