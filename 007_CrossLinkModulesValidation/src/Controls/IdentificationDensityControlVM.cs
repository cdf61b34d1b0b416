/*
 * Holds the Result passed at construction so a control can read it, and adds no logic of its own.
 */
using CrossLink.Core.Domain;

namespace CrossLink.Modules.Validation.Controls
{
  public class IdentificationDensityControlVM
  {
    #region Constructor
    public IdentificationDensityControlVM(Result result)
    {
      Result = result;
    }
    #endregion
    #region Properties
    public Result Result { get; }
    #endregion
  }
}
