// Stands in for the outside library ProteoWizard (pwiz.CLI.msdata): a data file's run with its
// spectrum and chromatogram lists, read from mzML (see ReaderList).
using System;
using System.Collections.Generic;
using System.Linq;
using pwiz.CLI.cv;
using pwiz.CLI.data;
using pwiz.CLI.util;

namespace pwiz.CLI.msdata
{
    /// <summary>
    /// How much of a spectrum to read: FullData adds the binary arrays.
    /// </summary>
    public enum DetailLevel
    {
        /// <summary>
        /// ProteoWizard's DetailLevel also has InstantMetadata and FullMetadata levels; this stub
        /// has only these two, and SpectrumList.spectrum treats every level but FullData as reading
        /// no binary arrays.
        /// </summary>
        FastMetadata,
        FullData
    }

    public class MSData : IDisposable
    {
        public Run run { get; protected set; }

        internal MSData(Run run)
        {
            this.run = run;
        }

        /// <summary>
        /// Dispose does nothing here, nor in Run, Spectrum, BinaryDataArray or Chromatogram; in
        /// ProteoWizard these wrap native objects that Dispose releases.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The data of one file, read when constructed.
    /// </summary>
    public class MSDataFile : MSData
    {
        public MSDataFile(string filename)
            : base(null)
        {
            var list = new MSDataList();
            // Only mzML can be read here, so any other format throws from ReaderList.read;
            // ProteoWizard's full reader list also reads mzXML, MGF and vendor raw formats.
            ReaderList.FullReaderList.read(filename, list);
            run = list[0].run;
        }
    }

    public class MSDataList : List<MSData>
    {
    }

    /// <summary>
    /// This stub's Run holds only its id and the two lists; ProteoWizard's Run also carries the
    /// default instrument configuration, the start time stamp and other run metadata.
    /// </summary>
    public class Run : ParamContainer, IDisposable
    {
        internal Run(string id, SpectrumList spectrumList, ChromatogramList chromatogramList)
        {
            this.id = id;
            this.spectrumList = spectrumList;
            this.chromatogramList = chromatogramList;
        }

        public string id { get; }
        public SpectrumList spectrumList { get; }
        public ChromatogramList chromatogramList { get; }

        public void Dispose()
        {
        }
    }

    public class SpectrumList
    {
        private readonly IList<MzMLElement> _spectra;

        internal SpectrumList(IList<MzMLElement> spectra)
        {
            _spectra = spectra;
        }

        public int size()
        {
            return _spectra.Count;
        }

        /// <summary>
        /// The spectrum at a 0-based index; its binary arrays only when getBinaryData is true.
        /// </summary>
        public Spectrum spectrum(int index, bool getBinaryData)
        {
            return new Spectrum(_spectra[index], index, getBinaryData);
        }

        public Spectrum spectrum(int index, DetailLevel detailLevel)
        {
            return spectrum(index, detailLevel == DetailLevel.FullData);
        }
    }

    public class Spectrum : ParamContainer, IDisposable
    {
        internal Spectrum(MzMLElement element, int position, bool getBinaryData)
        {
            element.FillParams(this);
            id = element.Attribute("id");
            index = element.IndexOr(position);
            scanList = new ScanList();
            var scanListElement = element.Child("scanList");
            if (scanListElement != null)
            {
                scanListElement.FillParams(scanList);
                foreach (var scanElement in scanListElement.Children("scan"))
                    scanList.scans.Add(scanElement.FillParams(new Scan()));
            }
            precursors = element.Child("precursorList")?.Children("precursor").Select(p => new Precursor(p)).ToList() ?? new List<Precursor>();
            binaryDataArrays = getBinaryData ? element.BinaryDataArrays() : new List<BinaryDataArray>();
        }

        public string id { get; }
        public int index { get; }
        public ScanList scanList { get; }
        public IList<Precursor> precursors { get; }
        public IList<BinaryDataArray> binaryDataArrays { get; }

        /// <summary>
        /// The m/z array, or null when the spectrum was read without binary data or has none.
        /// </summary>
        public BinaryDataArray getMZArray()
        {
            return binaryDataArrays.FirstOrDefault(a => a.hasCVParam(CVID.MS_m_z_array));
        }

        public BinaryDataArray getIntensityArray()
        {
            return binaryDataArrays.FirstOrDefault(a => a.hasCVParam(CVID.MS_intensity_array));
        }

        public void Dispose()
        {
        }
    }

    public class ScanList : ParamContainer
    {
        public IList<Scan> scans { get; } = new List<Scan>();
    }

    public class Scan : ParamContainer
    {
    }

    public class Precursor : ParamContainer
    {
        internal Precursor(MzMLElement element)
        {
            element.FillParams(this);
            isolationWindow = element.Child("isolationWindow")?.FillParams(new ParamContainer()) ?? new ParamContainer();
            activation = element.Child("activation")?.FillParams(new ParamContainer()) ?? new ParamContainer();
            selectedIons = element.Child("selectedIonList")?.Children("selectedIon").Select(e => e.FillParams(new ParamContainer())).ToList() ?? new List<ParamContainer>();
        }

        public ParamContainer isolationWindow { get; }
        public ParamContainer activation { get; }
        public IList<ParamContainer> selectedIons { get; }
    }

    public class BinaryDataArray : ParamContainer, IDisposable
    {
        internal BinaryDataArray(double[] values)
        {
            data = new BinaryData(values);
        }

        public BinaryData data { get; }

        public void Dispose()
        {
        }
    }

    public class ChromatogramIdentity
    {
        internal ChromatogramIdentity(string id, int index)
        {
            this.id = id;
            this.index = index;
        }

        public string id { get; }
        public int index { get; }
    }

    public class ChromatogramList
    {
        private readonly IList<MzMLElement> _chromatograms;

        internal ChromatogramList(IList<MzMLElement> chromatograms)
        {
            _chromatograms = chromatograms;
        }

        public int size()
        {
            return _chromatograms.Count;
        }

        public ChromatogramIdentity chromatogramIdentity(int index)
        {
            var element = _chromatograms[index];
            return new ChromatogramIdentity(element.Attribute("id"), element.IndexOr(index));
        }

        public Chromatogram chromatogram(int index, bool getBinaryData)
        {
            return new Chromatogram(_chromatograms[index], index, getBinaryData);
        }
    }

    public class Chromatogram : ParamContainer, IDisposable
    {
        internal Chromatogram(MzMLElement element, int position, bool getBinaryData)
        {
            element.FillParams(this);
            id = element.Attribute("id");
            index = element.IndexOr(position);
            binaryDataArrays = getBinaryData ? element.BinaryDataArrays() : new List<BinaryDataArray>();
        }

        public string id { get; }
        public int index { get; }
        public IList<BinaryDataArray> binaryDataArrays { get; }

        /// <summary>
        /// Replaces the list with the chromatogram's points, times in seconds; empty when it was
        /// read without binary data.
        /// </summary>
        public void getTimeIntensityPairs(ref TimeIntensityPairList pairs)
        {
            pairs = new TimeIntensityPairList();
            var times = binaryDataArrays.FirstOrDefault(a => a.hasCVParam(CVID.MS_time_array));
            var intensities = binaryDataArrays.FirstOrDefault(a => a.hasCVParam(CVID.MS_intensity_array));
            if (times == null || intensities == null)
                return;
            var timeParam = times.cvParam(CVID.MS_time_array);
            for (var i = 0; i < Math.Min(times.data.Count, intensities.data.Count); i++)
                pairs.Add(new TimeIntensityPair(TimeUnits.ToSeconds(times.data[i], timeParam.units), intensities.data[i]));
        }

        public void Dispose()
        {
        }
    }

    public class TimeIntensityPair
    {
        internal TimeIntensityPair(double time, double intensity)
        {
            this.time = time;
            this.intensity = intensity;
        }

        public double time { get; }
        public double intensity { get; }
    }

    public class TimeIntensityPairList : List<TimeIntensityPair>
    {
    }
}
