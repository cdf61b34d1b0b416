/*
 * Names the six deuteration measures a result can be shown in: measured, rescued and final values,
 * each raw or normalized as percent corrected. Each member carries its own display name.
 */
using System;
using System.ComponentModel;
using SelvaTor.Core.Utility;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// Enum representing different types of HX measures
    /// </summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum ResultDeuterationMeasurementType
    {
        /// <summary>
        /// The comparison result maps each raw member and its percent-corrected partner to the same
        /// statistics; only the delta values differ between them.
        /// </summary>
        [EnumDisplayName("Measured MS1 Deuteration")]
        MeasuredDeuteration,

        [EnumDisplayName("Normalized MS1 Deuteration (% Corrected)")]
        PercentCorrectedDeuteration,

        [EnumDisplayName("Rescued MS2 Deuteration")]
        RescuedDeuteration,

        [EnumDisplayName("Normalized MS2 Rescued Deuteration (% Corrected)")]
        PercentCorrectedRescuedDeuteration,

        [EnumDisplayName("Final Deuteration")]
        FinalDeuteration,
        
        [EnumDisplayName("Normalized Final Deuteration (% Corrected)")]
        PercentCorrectedFinalDeuteration, 
    }
}
