/*
 * Prepares a Result for the summary view. It splits the result's PSMs into decoy and target lists
 * using each run's IsDecoy flag, and records whether any peptide identification has transitions.
 * Only in that case does it format the RT model as text. It also offers a command that opens a
 * parameters window for the result. Open windows are tracked by result name, so a second window
 * for the same name is not opened until the first one closes.
 */
using System.Collections.Generic;
using System.Linq;
using SelvaTor.Core;
using Microsoft.Practices.Prism.Commands;
using Proteomics.Core.Domain;
using SelvaTor.UI.Controls;
using System.Runtime.CompilerServices;
using System;
using System.Windows;

namespace Proteomics.Modules.Results.Views
{
  public class ResultSummaryViewModel : ViewModelBase
  {
    public ResultSummaryViewModel(Result result)
    {
    Result = result;
    this.DecoyPSMs = result.RunResults.Where(runResult => runResult.IsDecoy).SelectMany(runResult => runResult.PeptideSpectrumMatches).ToList();
    this.RealPSMs = result.RunResults.Where(runResult => !runResult.IsDecoy).SelectMany(runResult => runResult.PeptideSpectrumMatches).ToList();

      this.HasTransitions = result.PeptideIdentifications.Any(p => p.Transitions != null && p.Transitions.Count > 0);
      if (this.HasTransitions)
      {
        result.PeptideIdentifications.ForEach(p => p.IsIndexedRTSet = false);

        // RTModel is read as a tuple of slope, intercept and R squared, in that order.
        var model = result.RTModel;
        double slope = model.Item1;
        double intercept = model.Item2;
        double rSquared = model.Item3;

        // Each value is rounded to three places and then has its trailing zeros trimmed as text. A
        // slope of 1.2 stays "1.2", while an intercept of 0 becomes "0" and then the empty string.
        string slopeStr = (string.Format("{0}", Math.Round(slope, 3))).TrimEnd('0');
        string r2Str = (string.Format("{0}", Math.Round(rSquared, 3))).TrimEnd('0');
        string yIntStr = (string.Format("{0}", Math.Round(intercept, 3))).TrimEnd('0');
      
        // An empty intercept string drops the "+b" term, giving for example "R²=0.99" on one line
        // and "y=1.2x" on the next.
        this.RTModel = !string.IsNullOrEmpty(yIntStr)
                                   ? $"R²={r2Str}\ny={slopeStr}x+{yIntStr}"
                                   : $"R²={r2Str}\ny={slopeStr}x";
      }
        
      this._openResultParameters = new HashSet<string>();
      this.ParametersUsed = new DelegateCommand(this.OnParametersUsed);
    }

    public string RTModel { get; set; }

    public DelegateCommand ParametersUsed { get; set; }

    public Result Result { get; }

    public IList<PeptideSpectrumMatch> RealPSMs { get; private set; }

    public IList<PeptideSpectrumMatch> DecoyPSMs { get; private set; }

    public bool HasTransitions { get; private set; }

    private void OnParametersUsed()
    {
      // Returns early when there is no result or when a window for this result name is already
      // open.
      if (this.Result == null || this._openResultParameters.Contains(this.Result.Name))
      {
        return;
      }

      var window = new ParametersUsedWindow(new ParametersUsedWindowViewModel(this.Result.Name, this.Result.StudioVersionAndTimeStamp, this.Result.ProcessingRoutine));
      // The handler is attached before the name is recorded and the window is shown, so closing
      // the window removes the name again.
      window.Closed += this.OnParametersUsedWindowClosed;
      this._openResultParameters.Add(this.Result.Name);
      window.Show();
    }

    private void OnParametersUsedWindowClosed(object sender, EventArgs e)
    {
      // The cast expects the window's DataContext to be the ParametersUsedWindowViewModel created
      // above; any other type would throw here.
      var vm = (ParametersUsedWindowViewModel)((Window)sender).DataContext;
      this._openResultParameters.Remove(vm.Name);
    }

    private readonly ISet<string> _openResultParameters;
  }
}
