/*
 * Holds six propagation choices as ApplyChangesOption values, loaded from the application settings
 * when the object is constructed and written back only by Save. The settings store each choice as
 * a ushort, so the constructor casts the numbers to the enum and Save casts them back. Edits made
 * through the properties live only in this instance until Save runs, and a new instance rereads
 * whatever was last saved.
 */
using SelvaTor.Core;
using System;
using System.ComponentModel;

namespace HXApp.Modules.Validation.Views
{
    public class SettingsViewModel : ViewModelBase
    {
        public SettingsViewModel()
        {
            // The backing fields are assigned directly, so no change notifications fire while the
            // object is still being built.
            _propagatePeakSelections = (ApplyChangesOption)Properties.Settings.Default.PropagatePeakSelections;
            _propagateRTRanges = (ApplyChangesOption)Properties.Settings.Default.PropagateRTRanges;
            _propagateXICMass = (ApplyChangesOption)Properties.Settings.Default.PropagateXICMass;
            _propagateUsedInCalculation= (ApplyChangesOption)Properties.Settings.Default.PropagateUsedInCalculation;
            _propagateIsEX1 = (ApplyChangesOption)Properties.Settings.Default.PropagateIsEX1;
            _propagateDeconvolutionSettings = (ApplyChangesOption)Properties.Settings.Default.PropagateDeconvolutionSettings;
        }

        /// <summary>
        /// Each setter below stores the value and raises a change notification for its property,
        /// even when the new value equals the old one; nothing is persisted here.
        /// </summary>
        private ApplyChangesOption _propagatePeakSelections;
        public ApplyChangesOption PropagatePeakSelections
        {
            get => _propagatePeakSelections;
            set
            {
                _propagatePeakSelections = value;
                NotifyPropertyChanged(() => PropagatePeakSelections);
            }
        }

        private ApplyChangesOption _propagateRTRanges;
        public ApplyChangesOption PropagateRTRanges
        {
            get => _propagateRTRanges;
            set
            {
                _propagateRTRanges = value;
                NotifyPropertyChanged(() => PropagateRTRanges);
            }
        }

        private ApplyChangesOption _propagateXICMass;
        public ApplyChangesOption PropagateXICMass
        {
            get => _propagateXICMass;
            set
            {
                _propagateXICMass = value;
                NotifyPropertyChanged(() => PropagateXICMass);
            }
        }

        private ApplyChangesOption _propagateUsedInCalculation;
        public ApplyChangesOption PropagateUsedInCalculation
        {
            get => _propagateUsedInCalculation;
            set
            {
                _propagateUsedInCalculation = value;
                NotifyPropertyChanged(() => PropagateUsedInCalculation);
            }
        }

        private ApplyChangesOption _propagateIsEX1;
        public ApplyChangesOption PropagateIsEX1
        {
            get => _propagateIsEX1;
            set
            {
                _propagateIsEX1 = value;
                NotifyPropertyChanged(() => PropagateIsEX1);
            }
        }

        private ApplyChangesOption _propagateDeconvolutionSettings;
        public ApplyChangesOption PropagateDeconvolutionSettings
        {
            get => _propagateDeconvolutionSettings;
            set
            {
                _propagateDeconvolutionSettings = value;
                NotifyPropertyChanged(() => PropagateDeconvolutionSettings);
            }
        }

        /// <summary>
        /// Lists every ApplyChangesOption value for a selection control. Enum.GetValues builds a
        /// new array on each read, and Browsable(false) keeps the list itself out of the property
        /// grid.
        /// </summary>
        [Browsable(false)]
        public Array ApplyChangesOptions => Enum.GetValues(typeof(ApplyChangesOption));

        /// <summary>
        /// Copies all six fields into the settings, then calls Settings.Save so the values survive
        /// a restart; without that last call, the assignments would only change the in-memory
        /// settings.
        /// </summary>
        public void Save()
        {
            Properties.Settings.Default.PropagatePeakSelections = (ushort)_propagatePeakSelections;
            Properties.Settings.Default.PropagateRTRanges = (ushort)_propagateRTRanges;
            Properties.Settings.Default.PropagateXICMass = (ushort)_propagateXICMass;
            Properties.Settings.Default.PropagateUsedInCalculation = (ushort)_propagateUsedInCalculation;
            Properties.Settings.Default.PropagateIsEX1 = (ushort)_propagateIsEX1;
            Properties.Settings.Default.PropagateDeconvolutionSettings = (ushort)_propagateDeconvolutionSettings;
            Properties.Settings.Default.Save();
        }
    }
}
