using System.Collections.Generic;
using CsvHelper.Configuration.Attributes;
using ObriRia.Core.Domain;
using OpenDIA.Core.Converters;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// One scored peak group of a transition group in a run, as the scored OpenSWATH table gives it
    /// (the column names are those of the scored export; OSWReader selects the same names from an
    /// .osw file). Times are in seconds; the *Minutes members give them in minutes. The Cached*
    /// members hold the data extracted for display.
    /// </summary>
    public class ScoredTransitionResult
    {
        [Name("id_peptide")]
        [Optional]
        public long PeptideId { get; set; }

        [Name("transition_group_id")]
        public long GroupID { get; set; }

        [Name("decoy")]
        public int Decoy { get; set; }

        [Name("run_id")]
        public long RunID { get; set; }

        [Name("filename")]
        public string FileName { get; set; }

        [Name("RT")]
        public double RT { get; set; }

        [Name("assay_rt")]
        public double AssayRT { get; set; }

        [Name("delta_rt")]
        public double DeltaRT { get; set; }

        [Name("iRT")]
        public double iRT { get; set; }

        [Name("assay_iRT")]
        public double AssayiRT { get; set; }

        [Name("delta_iRT")]
        public double DeltaiRT { get; set; }

        [Name("id")]
        public long ID { get; set; }

        [Name("Sequence")]
        public string Sequence { get; set; }

        [Name("FullPeptideName")]
        public string FullPeptideName { get; set; }

        [Name("Charge")]
        public int Charge { get; set; }

        [Name("mz")]
        public double MZ { get; set; }

        [Name("Intensity")]
        public double Intensity { get; set; }

        [Name("aggr_prec_Peak_Area")]
        public double AggrPrecPeakArea { get; set; }

        [Name("aggr_prec_Peak_Apex")]
        public double AggrPrecPeakApex { get; set; }

        [Name("leftWidth")]
        public double LeftWidth { get; set; }

        [Name("rightWidth")]
        public double RightWidth { get; set; }

        [Name("peak_group_rank")]
        public int PeakGroupRank { get; set; }

        [Name("d_score")]
        public double DScore { get; set; }

        [Name("m_score")]
        public double MScore { get; set; }

        [Name("ProteinName")]
        public string ProteinName { get; set; }

        [Name("aggr_Peak_Area")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPeakArea { get; set; }

        [Name("aggr_Peak_Apex")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPeakApex { get; set; }

        [Name("aggr_Fragment_Annotation")]
        [TypeConverter(typeof(StringToStringListConverter))]
        public List<string> AggrFragmentAnnotation { get; set; }

        [Ignore]
        public double RTMinutes => RT / 60.0;

        [Ignore]
        public double LeftWidthMinutes => LeftWidth / 60.0;

        [Ignore]
        public double RightWidthMinutes => RightWidth / 60.0;

        /// <summary>
        /// The run the row was measured in (matched by file name when the result is loaded).
        /// </summary>
        [Ignore]
        public Run Run { get; set; }

        /// <summary>
        /// The SWATH (isolation) window the precursor falls in.
        /// </summary>
        [Ignore]
        public Range SwathWindow { get; set; }

        [Ignore]
        public IList<AssessmentFlag> Flags { get; set; } = new List<AssessmentFlag>();

        [Ignore]
        public IIonChromatogram CachedParentXIC { get; set; }

        [Ignore]
        public IList<ChromatographicPeak> CachedParentXICPeaks { get; set; }

        [Ignore]
        public IDictionary<FragmentIon, IIonChromatogram> CachedTransitionXICs { get; set; }

        [Ignore]
        public IDictionary<FragmentIon, IList<ChromatographicPeak>> CachedTransitionXICPeaks { get; set; }

        [Ignore]
        public IMassSpectrum CachedParentSpectrum { get; set; }

        [Ignore]
        public IList<MSPeak> CachedParentSpectrumPeaks { get; set; }

        [Ignore]
        public IMassSpectrum CachedFragmentSpectrum { get; set; }
    }
}
