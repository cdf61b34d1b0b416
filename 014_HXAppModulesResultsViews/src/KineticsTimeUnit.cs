namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// The unit the kinetics plot shows labeling times in.
    /// </summary>
    public enum KineticsTimeUnit
    {
        Seconds,
        Minutes
    }
}
