/*
 * Holds one cross-link type with a selection flag and reports every change to that flag through a
 * settable handler.
 */
using CrossLink.Core.Domain;
using SelvaTor.Core;
using System;

namespace CrossLink.Modules.Validation
{
    public class CrossLinkTypeSelectorViewModel : ViewModelBase
    {
        private bool isSelected;

        public CrossLinkTypeSelectorViewModel(CrossLinkType type, bool isSelected)
        {
            Type = type;
            this.isSelected = isSelected;
        }

        public CrossLinkType Type { get; }

        public bool IsSelected
        {
            get => isSelected;
            // SelectionChanged is raised on every assignment, even when the value is unchanged,
            // and it passes null event args. No property-change notification is sent.
            set
            {
                isSelected = value;
                SelectionChanged?.Invoke(this, null);
            }
        }

        public EventHandler SelectionChanged { get; set; }
    }
}
