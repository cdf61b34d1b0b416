/*
 * Peak types for spectra and chromatograms as plain data-contract records, with comparers for
 * sorting and matching centroided peaks. Matching looks only at m/z and intensity, exactly, so two
 * peaks that differ only in width, noise or RT count as equal. MSPeakEqualityComparer hashes the
 * same two fields, so hash sets and dictionaries agree with EqualsPeak.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    /// <summary>
    /// A centroided peak of a spectrum.
    /// </summary>
    [DataContract]
    public class MSPeak
    {
        public MSPeak()
        {
        }

        public MSPeak(double mz)
        {
            MZ = mz;
        }

        public MSPeak(double mz, double intensity)
        {
            MZ = mz;
            Intensity = intensity;
        }

        public MSPeak(double mz, double intensity, double width, double signalToNoise, double backgroundIntensity)
        {
            MZ = mz;
            Intensity = intensity;
            Width = width;
            SignalToNoise = signalToNoise;
            BackgroundIntensity = backgroundIntensity;
        }

        /// <summary>
        /// The five-value constructor has no RT, so the copy sets it afterwards; all six data
        /// members then match the source. toCopy must not be null.
        /// </summary>
        public MSPeak(MSPeak toCopy) : this(toCopy.MZ, toCopy.Intensity, toCopy.Width, toCopy.SignalToNoise, toCopy.BackgroundIntensity)
        {
            RT = toCopy.RT;
        }

        [DataMember(Order = 0)]
        public double MZ { get; set; }

        [DataMember(Order = 1)]
        public double Intensity { get; set; }

        [DataMember(Order = 2)]
        public double Width { get; set; }

        [DataMember(Order = 3)]
        public double SignalToNoise { get; set; }

        [DataMember(Order = 4)]
        public double BackgroundIntensity { get; set; }

        [DataMember(Order = 5)]
        public double RT { get; set; }

        /// <summary>
        /// Orders peaks by m/z.
        /// </summary>
        public static readonly IComparer<MSPeak> MZComparer = new MSPeakMZComparer();

        /// <summary>
        /// Same m/z and intensity.
        /// </summary>
        public bool EqualsPeak(MSPeak other)
        {
            // Exact double equality with no tolerance: 500.27 and 500.2700001 differ. Width,
            // SignalToNoise, BackgroundIntensity and RT are ignored.
            return other != null && MZ.Equals(other.MZ) && Intensity.Equals(other.Intensity);
        }

        public override string ToString()
        {
            // m/z to four decimals and intensity to at most two, e.g. 500.27 and 1234.5 give
            // "500.2700 (1234.5)".
            return $"{MZ:0.0000} ({Intensity:0.##})";
        }
    }

    /// <summary>
    /// Orders peaks by m/z.
    /// </summary>
    public class MSPeakMZComparer : IComparer<MSPeak>
    {
        public static readonly MSPeakMZComparer Default = new MSPeakMZComparer();

        public int Compare(MSPeak x, MSPeak y)
        {
            // A null sorts before any peak, and two nulls or the same object compare as 0, so
            // lists holding nulls can still be sorted.
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;
            return x.MZ.CompareTo(y.MZ);
        }
    }

    /// <summary>
    /// Peaks are equal when m/z and intensity are equal.
    /// </summary>
    public class MSPeakEqualityComparer : IEqualityComparer<MSPeak>
    {
        public bool Equals(MSPeak x, MSPeak y)
        {
            if (ReferenceEquals(x, y)) return true;
            // Past the reference check, a null x means y is not null, so the result is false; a
            // null y reaches EqualsPeak and also gives false.
            return x != null && x.EqualsPeak(y);
        }

        public int GetHashCode(MSPeak obj)
        {
            // Multiplication binds before XOR, so this is (MZ hash × 397) XOR intensity hash. It
            // uses only the fields Equals compares, so equal peaks hash alike.
            return obj == null ? 0 : obj.MZ.GetHashCode() * 397 ^ obj.Intensity.GetHashCode();
        }
    }

    /// <summary>
    /// A peak in a chromatogram: apex retention time and intensity, area and its bounds.
    /// </summary>
    [DataContract]
    public class ChromatographicPeak
    {
        public ChromatographicPeak()
        {
        }

        public ChromatographicPeak(double rt, double intensity, double area, double startRT, double endRT)
        {
            RT = rt;
            Intensity = intensity;
            Area = area;
            StartRT = startRT;
            EndRT = endRT;
        }

        [DataMember(Order = 0)]
        public double RT { get; set; }

        [DataMember(Order = 1)]
        public double Intensity { get; set; }

        [DataMember(Order = 2)]
        public double Area { get; set; }

        [DataMember(Order = 3)]
        public double StartRT { get; set; }

        [DataMember(Order = 4)]
        public double EndRT { get; set; }

        /// <summary>
        /// Negative when the bounds are reversed; e.g. StartRT 10.2 and EndRT 10.8 give 0.6.
        /// </summary>
        public double Width => EndRT - StartRT;
    }
}
