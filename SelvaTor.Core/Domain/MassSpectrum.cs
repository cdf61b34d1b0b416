using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace SelvaTor.Core.Domain
{
    public interface IMassSpectrum : IXYData
    {
        bool IsCentroid { get; set; }
        double RetentionTime { get; set; }
        double RetentionTimeOffset { get; set; }
        string MSLevel { get; set; }
        double PrecursorMass { get; set; }
        double IonMobility { get; set; }
        FragmentationMethod FragmentationMethod { get; set; }
        int ScanNumber { get; set; }
    }

    /// <summary>
    /// A spectrum: m/z values (x) and intensities (y) with the scan's description.
    /// </summary>
    [DataContract(IsReference = true)]
    public class MassSpectrum : XYData, IMassSpectrum
    {
        public MassSpectrum()
        {
        }

        public MassSpectrum(IEnumerable<double> xValues, IEnumerable<double> yValues) : base(xValues, yValues)
        {
        }

        /// <summary>
        /// New values with the description (RT, level, precursor, ...) of <paramref name="template"/>.
        /// </summary>
        public MassSpectrum(IEnumerable<double> xValues, IEnumerable<double> yValues, IMassSpectrum template) : base(xValues, yValues)
        {
            CopyDescription(template);
        }

        public MassSpectrum(IEnumerable<XYPoint> points) : base(points)
        {
        }

        public MassSpectrum(IEnumerable<XYPoint> points, IMassSpectrum template) : base(points)
        {
            CopyDescription(template);
        }

        private void CopyDescription(IMassSpectrum template)
        {
            if (template == null) return;
            Title = template.Title;
            IsCentroid = template.IsCentroid;
            RetentionTime = template.RetentionTime;
            RetentionTimeOffset = template.RetentionTimeOffset;
            MSLevel = template.MSLevel;
            PrecursorMass = template.PrecursorMass;
            IonMobility = template.IonMobility;
            FragmentationMethod = template.FragmentationMethod;
            ScanNumber = template.ScanNumber;
        }

        [DataMember(Order = 10)]
        public bool IsCentroid { get; set; }

        [DataMember(Order = 11)]
        public double RetentionTime { get; set; }

        [DataMember(Order = 12)]
        public double RetentionTimeOffset { get; set; }

        [DataMember(Order = 13)]
        public string MSLevel { get; set; }

        [DataMember(Order = 14)]
        public double PrecursorMass { get; set; }

        [DataMember(Order = 15)]
        public double IonMobility { get; set; }

        [DataMember(Order = 16)]
        public FragmentationMethod FragmentationMethod { get; set; }

        [DataMember(Order = 17)]
        public int ScanNumber { get; set; }
    }

    public interface IIonChromatogram : IXYData
    {
        double StartMZ { get; set; }
        double EndMZ { get; set; }
        string Level { get; set; }
        double PrecursorMass { get; set; }
        double IonMobility { get; set; }
    }

    /// <summary>
    /// Intensity over retention time for an m/z window.
    /// </summary>
    [DataContract(IsReference = true)]
    public class IonChromatogram : XYData, IIonChromatogram
    {
        public IonChromatogram()
        {
        }

        public IonChromatogram(double startMZ, double endMZ, IEnumerable<XYPoint> points) : base(points)
        {
            StartMZ = startMZ;
            EndMZ = endMZ;
        }

        public IonChromatogram(double startMZ, double endMZ, IEnumerable<double> xValues, IEnumerable<double> yValues) : base(xValues, yValues)
        {
            StartMZ = startMZ;
            EndMZ = endMZ;
        }

        public IonChromatogram(double startMZ, double endMZ, string level, double precursorMass, double ionMobility, IEnumerable<XYPoint> points)
            : this(startMZ, endMZ, points)
        {
            Level = level;
            PrecursorMass = precursorMass;
            IonMobility = ionMobility;
        }

        public IonChromatogram(double startMZ, double endMZ, string level, double precursorMass, double ionMobility, IEnumerable<double> xValues, IEnumerable<double> yValues)
            : this(startMZ, endMZ, xValues, yValues)
        {
            Level = level;
            PrecursorMass = precursorMass;
            IonMobility = ionMobility;
        }

        [DataMember(Order = 10)]
        public double StartMZ { get; set; }

        [DataMember(Order = 11)]
        public double EndMZ { get; set; }

        [DataMember(Order = 12)]
        public string Level { get; set; }

        [DataMember(Order = 13)]
        public double PrecursorMass { get; set; }

        [DataMember(Order = 14)]
        public double IonMobility { get; set; }
    }
}
