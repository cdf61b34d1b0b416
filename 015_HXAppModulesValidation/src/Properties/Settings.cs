/*
 * Keeps six user-scoped ushort settings in ApplicationSettingsBase's property table, each stored
 * under its own property name through nameof, so renaming a property changes the key its saved
 * value is found under. Callers share the one Default instance.
 */
using System.Configuration;

namespace HXApp.Modules.Validation.Properties
{
    /// <summary>
    /// The manual validation user settings: to which other run results each kind of edit is
    /// carried (an ApplyChangesOption stored as its number; 0 keeps an edit on the selected run).
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// User-scoped values can be written at run time and are kept per user; a change persists
        /// only after Save is called on the instance.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagatePeakSelections
        {
            // The stored value is boxed, so the cast unboxes it and it must be a ushort; the
            // settings system converts the default text "0" to that type.
            get => (ushort)this[nameof(PropagatePeakSelections)];
            set => this[nameof(PropagatePeakSelections)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagateRTRanges
        {
            get => (ushort)this[nameof(PropagateRTRanges)];
            set => this[nameof(PropagateRTRanges)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagateXICMass
        {
            get => (ushort)this[nameof(PropagateXICMass)];
            set => this[nameof(PropagateXICMass)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagateUsedInCalculation
        {
            get => (ushort)this[nameof(PropagateUsedInCalculation)];
            set => this[nameof(PropagateUsedInCalculation)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagateIsEX1
        {
            get => (ushort)this[nameof(PropagateIsEX1)];
            set => this[nameof(PropagateIsEX1)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public ushort PropagateDeconvolutionSettings
        {
            get => (ushort)this[nameof(PropagateDeconvolutionSettings)];
            set => this[nameof(PropagateDeconvolutionSettings)] = value;
        }
    }
}
