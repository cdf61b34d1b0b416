/*
 * Exposes a Result to the mass accuracy plot, together with its ParentMZToleranceMode as the unit
 * setting and a label for the kind of score it holds.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core.Domain;
using System;
using System.Linq;

namespace CrossLink.Modules.Validation.Controls
{
  /// <summary>
  /// Represents the View Model for the MassAccuracyPlot.
  /// </summary>
  public class MassAccuracyPlotVM
  {
    #region Constructor
    public MassAccuracyPlotVM(Result result)
    {
      Result = result;
    }
    #endregion
    #region Properties
    public Result Result { get; }
    public MassToleranceOption Units { get { return Result.ParentMZToleranceMode; } }

    public string ScoreUnits
    {
      get
      {
        // Gives -ln(E) when RunResults is null or empty, or when every Score equals the natural
        // log of its ProbabilisticScore. Any mismatch gives logits.
        if (Result.RunResults?.Any(x => x.Score != Math.Log(x.ProbabilisticScore)) != true)
        {
          return "-ln(E)";
        }
        return "logits";
      }
    }
    #endregion
  }
}
