using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriRia.UI.Controls.SequenceViewerControls
{
    /// <summary>
    /// The bar drawn under a sequence row for one fragment. A fragment that runs over several rows
    /// gets one bar per row; those bars are open on the sides where the fragment goes on, and they
    /// all know each other through LinkedFragmentBars.
    /// </summary>
    class SequenceFragmentBar : Border
    {
        public SequenceFragmentBar(ISequenceFragment fragment)
        {
            Fragment = fragment;
        }

        /// <summary>
        /// Raised when the left mouse button is released over the bar.
        /// </summary>
        public event EventHandler Clicked;

        public ISequenceFragment Fragment { get; }

        /// <summary>
        /// The fragment goes on from the previous row.
        /// </summary>
        public bool IsOpenLeft { get; set; }

        /// <summary>
        /// The fragment goes on in the next row.
        /// </summary>
        public bool IsOpenRight { get; set; }

        /// <summary>
        /// All bars of the same fragment, this one included.
        /// </summary>
        public IList<SequenceFragmentBar> LinkedFragmentBars { get; set; }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Clicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
