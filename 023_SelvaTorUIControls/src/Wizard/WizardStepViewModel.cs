using System;
using SelvaTor.Core;

namespace SelvaTor.UI.Controls.Wizard
{
    /// <summary>
    /// One page of a wizard: its title, the view type that shows it, and whether and how it moves
    /// on to the next page.
    /// </summary>
    public abstract class WizardStepViewModel : ViewModelBase
    {
        public abstract string Title { get; }

        public abstract Type ViewType { get; }

        public virtual bool CanNext => true;

        /// <summary>
        /// Called when the user moves on; false keeps the wizard on this page.
        /// </summary>
        public virtual bool OnNext()
        {
            return CanNext;
        }
    }
}
