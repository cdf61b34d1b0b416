using System;
using System.ComponentModel;
using System.Linq;
using SelvaTor.Core.Utility;

namespace HXApp.Core.Domain
{
    /// <summary>
    /// Type of algorithm to be used for deconvolution
    /// </summary>
    [TypeConverter(typeof(SelvaTorEnumTypeConverter))]
    public enum HXDeconvolutionType
    {
        /// <summary>
        /// Peaks from the MS scan are used as is.
        /// </summary>
        [EnumDisplayName("None")]
        None,  // No deconvolution, i.e., use peaks from the MS scan as is

        /// <summary>
        /// The raw MS1 scan is deconvoluted.
        /// </summary>
        [EnumDisplayName("Kaiser-Bessel")]
        RawKaiser, // Deconvolute RAW MS1 scan

        /// <summary>
        /// The centroided MSS XML MS1 scan is used.
        /// </summary>
        [EnumDisplayName("Centroid")]
        Centroid   // Use centroided MSS XML MS1 scan
    }
}
