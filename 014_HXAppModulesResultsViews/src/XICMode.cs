namespace HXApp.Modules.Results.Views
{
    /// <summary>
    /// How the kinetics view shows extracted ion chromatograms.
    /// </summary>
    public enum XICMode
    {
        Modelled
    }
}
