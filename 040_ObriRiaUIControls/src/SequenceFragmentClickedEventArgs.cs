namespace ObriRia.UI.Controls
{
    /// <summary>
    /// A sequence fragment clicked args
    /// </summary>
    public class SequenceFragmentClickedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="fragment">The fragment that was clicked upon</param>
        public SequenceFragmentClickedEventArgs(ISequenceFragment fragment)
        {
            // The fragment is stored exactly as passed, so a null fragment reaches handlers
            // unchanged.
            Fragment = fragment;
        }

        /// <summary>
        /// This property is read-only, so handlers always see the fragment the args were built
        /// with.
        /// </summary>
        public ISequenceFragment Fragment { get; }
    }
}
