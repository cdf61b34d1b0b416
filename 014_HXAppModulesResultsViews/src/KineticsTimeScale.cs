namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// How the kinetics plot scales the labeling time on its x axis.
    /// </summary>
    public enum KineticsTimeScale
    {
        Linear,
        Log10,
        Ln
    }
}
