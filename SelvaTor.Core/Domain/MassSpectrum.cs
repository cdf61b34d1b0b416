/*
 * Spectrum and chromatogram records built on XYData: the x/y values go to the base constructors,
 * and these types add the scan description as data members. A spectrum built from a template takes
 * new values but the template's whole description, so data derived from a spectrum can carry its
 * RT, level and precursor. DataExtractionSettings.CheckSpectrum reads Level, StartRT,
 * PrecursorCharge, PrecursorMass and IonMobility of an IMassSpectrum to decide whether it fits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using SelvaTor.Core.DataProvider;

namespace SelvaTor.Core.Domain
{
    public interface IMassSpectrum : IXYData
    {
        string Id { get; set; }
        /// <summary>
        /// StartRT is the time CheckSpectrum tests against its RT ranges and against RetentionTime
        /// when RTTolerance is set.
        /// </summary>
        double StartRT { get; set; }
        double EndRT { get; set; }
        int StartScanNumber { get; set; }
        int EndScanNumber { get; set; }
        /// <summary>The MS level ("1", "2", ...).</summary>
        string Level { get; set; }
        double PrecursorMass { get; set; }
        /// <summary>
        /// CheckSpectrum treats a charge of 0 or below as unknown and lets it pass any charge
        /// filter.
        /// </summary>
        int PrecursorCharge { get; set; }
        bool IsCentroid { get; set; }
        /// <summary>
        /// CheckSpectrum always compares this with its own IonMobility; with the default tolerance
        /// of double.MaxValue any finite value passes.
        /// </summary>
        double IonMobility { get; set; }
        AcquisitionType AcquisitionType { get; set; }
        double CollisionEnergy { get; set; }
        double IsolationWindowLowerOffset { get; set; }
        double IsolationWindowUpperOffset { get; set; }
        IList<FragmentationMethod> FragmentationMethods { get; set; }
        double RetentionTimeOffset { get; set; }
    }

    /// <summary>
    /// A spectrum: m/z values (x) and intensities (y) with the description of its scans.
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
            // The base constructor has already stored the values; a null template leaves every
            // description member at its default.
            CopyDescription(template);
        }

        public MassSpectrum(IEnumerable<XYPoint> points) : base(points)
        {
        }

        public MassSpectrum(IEnumerable<XYPoint> points, IMassSpectrum template) : base(points)
        {
            CopyDescription(template);
        }

        /// <summary>
        /// Copies every description member of IMassSpectrum plus Title from IXYData, and leaves the
        /// x/y values alone.
        /// </summary>
        private void CopyDescription(IMassSpectrum template)
        {
            if (template == null) return;
            Title = template.Title;
            Id = template.Id;
            StartRT = template.StartRT;
            EndRT = template.EndRT;
            StartScanNumber = template.StartScanNumber;
            EndScanNumber = template.EndScanNumber;
            Level = template.Level;
            PrecursorMass = template.PrecursorMass;
            PrecursorCharge = template.PrecursorCharge;
            IsCentroid = template.IsCentroid;
            IonMobility = template.IonMobility;
            AcquisitionType = template.AcquisitionType;
            CollisionEnergy = template.CollisionEnergy;
            IsolationWindowLowerOffset = template.IsolationWindowLowerOffset;
            IsolationWindowUpperOffset = template.IsolationWindowUpperOffset;
            // This assigns the template's list reference, so both spectra share one list and a
            // change made through either shows in both. A null list on the template replaces the
            // empty default with null.
            FragmentationMethods = template.FragmentationMethods;
            RetentionTimeOffset = template.RetentionTimeOffset;
        }

        [DataMember(Order = 10)] public string Id { get; set; }
        [DataMember(Order = 11)] public double StartRT { get; set; }
        [DataMember(Order = 12)] public double EndRT { get; set; }
        [DataMember(Order = 13)] public int StartScanNumber { get; set; }
        [DataMember(Order = 14)] public int EndScanNumber { get; set; }
        [DataMember(Order = 15)] public string Level { get; set; }
        [DataMember(Order = 16)] public double PrecursorMass { get; set; }
        [DataMember(Order = 17)] public int PrecursorCharge { get; set; }
        [DataMember(Order = 18)] public bool IsCentroid { get; set; }
        [DataMember(Order = 19)] public double IonMobility { get; set; }
        [DataMember(Order = 20)] public AcquisitionType AcquisitionType { get; set; }
        [DataMember(Order = 21)] public double CollisionEnergy { get; set; }
        [DataMember(Order = 22)] public double IsolationWindowLowerOffset { get; set; }
        [DataMember(Order = 23)] public double IsolationWindowUpperOffset { get; set; }
        /// <summary>
        /// Starts empty so a new spectrum has a list to add to, but CopyDescription can overwrite
        /// it.
        /// </summary>
        [DataMember(Order = 24)] public IList<FragmentationMethod> FragmentationMethods { get; set; } = new List<FragmentationMethod>();
        [DataMember(Order = 25)] public double RetentionTimeOffset { get; set; }
    }

    public interface IIonChromatogram : IXYData
    {
        double StartMZ { get; set; }
        double EndMZ { get; set; }
        string Level { get; set; }
        double PrecursorMass { get; set; }
        double IonMobility { get; set; }
        double RetentionTimeOffset { get; set; }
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

        /// <summary>
        /// StartMZ and EndMZ mark the m/z window the trace covers; level, precursor and mobility
        /// keep their defaults here.
        /// </summary>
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

        /// <summary>
        /// Chains to the window-only constructor for the points, then adds the level, precursor
        /// mass and ion mobility. RetentionTimeOffset is set by no constructor and stays 0 until
        /// assigned.
        /// </summary>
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

        [DataMember(Order = 15)]
        public double RetentionTimeOffset { get; set; }
    }
}
