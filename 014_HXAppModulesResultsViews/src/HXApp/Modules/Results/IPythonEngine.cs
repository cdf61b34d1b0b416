namespace HXApp.Modules.Results
{
    /// <summary>
    /// The in-process Python that the residue simulations run in.
    /// </summary>
    public interface IPythonEngine
    {
        /// <summary>
        /// True once Python has started and can be entered from any thread.
        /// </summary>
        bool IsPythonReady { get; }
    }
}
