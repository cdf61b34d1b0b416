/*
 * Holds one row of a transition-level result table as a flat record whose seventy-one properties
 * each map to one column. Every property carries two name mappings: a DataMember name and order
 * for DataContractSerializer, and a CsvHelper Name attribute that matches the CSV header when rows
 * are read or written. The two names agree for every column except MZ, whose CSV header is "m/z"
 * while its serialized name stays "MZ". Identity and assay fields come first, then nullable
 * per-peak scores, then columns whose single cell text a converter turns into a list.
 */
using CsvHelper.Configuration.Attributes;
using OpenDIA.Core.Converters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace OpenDIA.Core.Domain
{
    /// <summary>
    /// IsReference makes DataContractSerializer track object identity. An instance reached twice in
    /// one object graph is written once, and later occurrences become references to it, so readers
    /// of the XML must be reference-aware. The class is sealed, so no subtype can add members that
    /// these attributes would not cover.
    /// </summary>
    [DataContract(IsReference = true)]
    public sealed class RawTransitionResult
    {
        /// <summary>
        /// The public parameterless constructor leaves every property at its default: null for
        /// strings and lists, 0 for the plain numeric properties, and no value for the nullable
        /// ones. CsvHelper can build records through it before assigning columns.
        /// DataContractSerializer does not run constructors when it deserializes, so any setup
        /// added here would be skipped on that path.
        /// </summary>
        public RawTransitionResult()
        {

        }

        /// <summary>
        /// Order values rise by one in declaration order from 1 to 71. DataContractSerializer
        /// writes and reads elements in this order, so a new column inserted in the middle means
        /// renumbering the ones after it.
        /// </summary>
        [DataMember(Name = "transition_group_id", Order = 1)]
        [Name("transition_group_id")]
        public string GroupID { get; set; }

        [DataMember(Name = "peptide_group_label", Order = 2)]
        [Name("peptide_group_label")]
        public string PeptideGroupLabel { get; set; }

        [DataMember(Name = "run_id", Order = 3)]
        [Name("run_id")]
        public string RunID { get; set; }

        [DataMember(Name = "filename", Order = 4)]
        [Name("filename")]
        public string FileName { get; set; }

        /// <summary>
        /// RT and the other non-nullable numeric properties up to DeltaRT cannot record an absent
        /// value. A record that never had them set reports 0, which cannot be told apart from a
        /// real zero.
        /// </summary>
        [DataMember(Name = "RT", Order = 5)]
        [Name("RT")]
        public double RT { get; set; }

        [DataMember(Name = "id", Order = 6)]
        [Name("id")]
        public string ID { get; set; }

        [DataMember(Name = "Sequence", Order = 7)]
        [Name("Sequence")]
        public string Sequence { get; set; }

        [DataMember(Name = "MC", Order = 8)]
        [Name("MC")]
        public string MC { get; set; }

        [DataMember(Name = "FullPeptideName", Order = 9)]
        [Name("FullPeptideName")]
        public string FullPeptideName { get; set; }

        /// <summary>
        /// Charge is parsed as a whole number, unlike the double columns around it.
        /// </summary>
        [DataMember(Name = "Charge", Order = 10)]
        [Name("Charge")]
        public int Charge { get; set; }

        /// <summary>
        /// The CSV header here is "m/z" while the DataMember name is "MZ", so CSV files and
        /// serialized XML spell this column differently. Changing either name affects only that one
        /// format.
        /// </summary>
        [DataMember(Name = "MZ", Order = 11)]
        [Name("m/z")]
        public double MZ { get; set; }

        [DataMember(Name = "Intensity", Order = 12)]
        [Name("Intensity")]
        public double Intensity { get; set; }

        [DataMember(Name = "ProteinName", Order = 13)]
        [Name("ProteinName")]
        public string ProteinName { get; set; }

        [DataMember(Name = "GeneName", Order = 14)]
        [Name("GeneName")]
        public string GeneName { get; set; }

        /// <summary>
        /// Decoy is held as an int rather than a bool, so the column's numeric values pass through
        /// unchanged and any integer is accepted, not only 0 and 1.
        /// </summary>
        [DataMember(Name = "decoy", Order = 15)]
        [Name("decoy")]
        public int Decoy { get; set; }

        [DataMember(Name = "assay_rt", Order = 16)]
        [Name("assay_rt")]
        public double AssayRT { get; set; }

        [DataMember(Name = "delta_rt", Order = 17)]
        [Name("delta_rt")]
        public double DeltaRT { get; set; }

        /// <summary>
        /// From LeftWidth onward the score columns are nullable, so a record can carry no value for
        /// a column instead of a default 0. Code reading them has to handle the missing case, for
        /// example with HasValue or a null-coalescing default.
        /// </summary>
        [DataMember(Name = "leftWidth", Order = 18)]
        [Name("leftWidth")]
        public double? LeftWidth { get; set; }

        [DataMember(Name = "main_var_xx_swath_prelim_score", Order = 19)]
        [Name("main_var_xx_swath_prelim_score")]
        public double? MainVarXXSWATHPrelimScore { get; set; }

        [DataMember(Name = "norm_RT", Order = 20)]
        [Name("norm_RT")]
        public double? NormRT { get; set; }

        /// <summary>
        /// NrPeaks and the other int? columns (PotentialOutlier, VarBSeriesScore, VarYSeriesScore)
        /// take whole numbers only, unlike the double? columns beside them.
        /// </summary>
        [DataMember(Name = "nr_peaks", Order = 21)]
        [Name("nr_peaks")]
        public int? NrPeaks { get; set; }

        [DataMember(Name = "peak_apices_sum", Order = 22)]
        [Name("peak_apices_sum")]
        public double? PeakApicesSum { get; set; }

        [DataMember(Name = "potentialOutlier", Order = 23)]
        [Name("potentialOutlier")]
        public int? PotentialOutlier { get; set; }

        [DataMember(Name = "initialPeakQuality", Order = 24)]
        [Name("initialPeakQuality")]
        public double? InitialPeakQuality { get; set; }

        [DataMember(Name = "rightWidth", Order = 25)]
        [Name("rightWidth")]
        public double? RightWidth { get; set; }

        [DataMember(Name = "rt_score", Order = 26)]
        [Name("rt_score")]
        public double? RTScore { get; set; }

        [DataMember(Name = "sn_ratio", Order = 27)]
        [Name("sn_ratio")]
        public double? SnRatio { get; set; }

        [DataMember(Name = "total_xic", Order = 28)]
        [Name("total_xic")]
        public double? TotalXIC { get; set; }

        [DataMember(Name = "var_bseries_score", Order = 29)]
        [Name("var_bseries_score")]
        public int? VarBSeriesScore { get; set; }

        [DataMember(Name = "var_dotprod_score", Order = 30)]
        [Name("var_dotprod_score")]
        public double? VarDotProdScore { get; set; }

        [DataMember(Name = "var_intensity_score", Order = 31)]
        [Name("var_intensity_score")]
        public double? VarIntensityScore { get; set; }

        [DataMember(Name = "var_isotope_correlation_score", Order = 32)]
        [Name("var_isotope_correlation_score")]
        public double? VarIsotopeCorrelationScore { get; set; }

        [DataMember(Name = "var_isotope_overlap_score", Order = 33)]
        [Name("var_isotope_overlap_score")]
        public double? VarIsotopeOverlapScore { get; set; }

        [DataMember(Name = "var_library_corr", Order = 34)]
        [Name("var_library_corr")]
        public double? VarLibraryCorr { get; set; }

        [DataMember(Name = "var_library_dotprod", Order = 35)]
        [Name("var_library_dotprod")]
        public double? VarLibraryDotProd { get; set; }

        [DataMember(Name = "var_library_manhattan", Order = 36)]
        [Name("var_library_manhattan")]
        public double? VarLibraryManhattan { get; set; }

        [DataMember(Name = "var_library_rmsd", Order = 37)]
        [Name("var_library_rmsd")]
        public double? VarLibraryRMSD { get; set; }

        [DataMember(Name = "var_library_rootmeansquare", Order = 38)]
        [Name("var_library_rootmeansquare")]
        public double? VarLibraryRootMeanSquare { get; set; }

        [DataMember(Name = "var_library_sangle", Order = 39)]
        [Name("var_library_sangle")]
        public double? VarLibrarySAngle { get; set; }

        [DataMember(Name = "var_log_sn_score", Order = 40)]
        [Name("var_log_sn_score")]
        public double? VarLogSNScore { get; set; }

        [DataMember(Name = "var_manhatt_score", Order = 41)]
        [Name("var_manhatt_score")]
        public double? VarManhattScore { get; set; }

        [DataMember(Name = "var_massdev_score", Order = 42)]
        [Name("var_massdev_score")]
        public double? VarMassDevScore { get; set; }

        [DataMember(Name = "var_massdev_score_weighted", Order = 43)]
        [Name("var_massdev_score_weighted")]
        public double? VarMassDevScoreWeighted { get; set; }

        [DataMember(Name = "var_norm_rt_score", Order = 44)]
        [Name("var_norm_rt_score")]
        public double? VarNormRTScore { get; set; }

        [DataMember(Name = "var_xcorr_coelution", Order = 45)]
        [Name("var_xcorr_coelution")]
        public double? VarXCorrCoelution { get; set; }

        [DataMember(Name = "var_xcorr_coelution_weighted", Order = 46)]
        [Name("var_xcorr_coelution_weighted")]
        public double? VarXCorrCoelutionWeighted { get; set; }

        [DataMember(Name = "var_xcorr_shape", Order = 47)]
        [Name("var_xcorr_shape")]
        public double? VarXCorrShape { get; set; }

        [DataMember(Name = "var_xcorr_shape_weighted", Order = 48)]
        [Name("var_xcorr_shape_weighted")]
        public double? VarXCorrShapeWeighted { get; set; }

        /// <summary>
        /// The var_im_ and im_drift columns follow the same nullable pattern and stay without a
        /// value unless something sets them.
        /// </summary>
        [DataMember(Name = "var_im_xcorr_shape", Order = 49)]
        [Name("var_im_xcorr_shape")]
        public double? VarIMXCorrShape { get; set; }

        [DataMember(Name = "var_im_xcorr_coelution", Order = 50)]
        [Name("var_im_xcorr_coelution")]
        public double? VarIMXCorrCoelution { get; set; }

        [DataMember(Name = "var_im_delta_score", Order = 51)]
        [Name("var_im_delta_score")]
        public double? VarIMDeltaScore { get; set; }

        [DataMember(Name = "var_im_ms1_delta_score", Order = 52)]
        [Name("var_im_ms1_delta_score")]
        public double? VarIMMS1DeltaScore { get; set; }

        [DataMember(Name = "im_drift", Order = 53)]
        [Name("im_drift")]
        public double? IMDrift { get; set; }

        [DataMember(Name = "im_drift_weighted", Order = 54)]
        [Name("im_drift_weighted")]
        public double? IMDriftWeighted { get; set; }

        [DataMember(Name = "var_yseries_score", Order = 55)]
        [Name("var_yseries_score")]
        public int? VarYSeriesScore { get; set; }

        [DataMember(Name = "var_elution_model_fit_score", Order = 56)]
        [Name("var_elution_model_fit_score")]
        public double? VarElutionModelFitScore { get; set; }

        [DataMember(Name = "var_ms1_ppm_diff", Order = 57)]
        [Name("var_ms1_ppm_diff")]
        public double? VarMS1PPMDiff { get; set; }

        [DataMember(Name = "var_ms1_isotope_corr", Order = 58)]
        [Name("var_ms1_isotope_corr")]
        public double? VarMS1IsotopeCorr { get; set; }

        [DataMember(Name = "var_ms1_isotope_overlap", Order = 59)]
        [Name("var_ms1_isotope_overlap")]
        public double? VarMS1IsotopeOverlap { get; set; }

        [DataMember(Name = "var_ms1_xcorr_coelution", Order = 60)]
        [Name("var_ms1_xcorr_coelution")]
        public double? VarMS1XCorrCoelution { get; set; }

        [DataMember(Name = "var_ms1_xcorr_shape", Order = 61)]
        [Name("var_ms1_xcorr_shape")]
        public double? VarMS1XCorrShape { get; set; }

        /// <summary>
        /// XXLDAPrelimScore and XXSWATHPrelimScore are separate from MainVarXXSWATHPrelimScore
        /// earlier. Each maps to its own column, and none is derived from another in this class.
        /// </summary>
        [DataMember(Name = "xx_lda_prelim_score", Order = 62)]
        [Name("xx_lda_prelim_score")]
        public double? XXLDAPrelimScore { get; set; }

        [DataMember(Name = "xx_swath_prelim_score", Order = 63)]
        [Name("xx_swath_prelim_score")]
        public double? XXSWATHPrelimScore { get; set; }

        /// <summary>
        /// The remaining properties are lists filled from a single CSV cell by the named
        /// TypeConverter, which decides how the cell's text is split and parsed. For DataContract
        /// serialization they are written as ordinary collections. A record created without reading
        /// a row leaves them null, not empty.
        /// </summary>
        [DataMember(Name = "aggr_prec_Peak_Area", Order = 64)]
        [Name("aggr_prec_Peak_Area")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPrecPeakArea { get; set; }

        [DataMember(Name = "aggr_prec_Peak_Apex", Order = 65)]
        [Name("aggr_prec_Peak_Apex")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPrecPeakApex { get; set; }

        /// <summary>
        /// Annotation columns use the string-list converter, so their entries stay as text. Nothing
        /// in this class links entries across the annotation, area and apex lists; any pairing by
        /// position is up to the code that reads them.
        /// </summary>
        [DataMember(Name = "aggr_prec_Annotation", Order = 66)]
        [Name("aggr_prec_Annotation")]
        [TypeConverter(typeof(StringToStringListConverter))]
        public List<string> AggrPrecAnnotation { get; set; }

        [DataMember(Name = "aggr_Peak_Area", Order = 67)]
        [Name("aggr_Peak_Area")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPeakArea{ get; set; }

        [DataMember(Name = "aggr_Peak_Apex", Order = 68)]
        [Name("aggr_Peak_Apex")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> AggrPeakApex { get; set; }

        [DataMember(Name = "aggr_Fragment_Annotation", Order = 69)]
        [Name("aggr_Fragment_Annotation")]
        [TypeConverter(typeof(StringToStringListConverter))]
        public List<string> AggrFragmentAnnotation { get; set; }

        /// <summary>
        /// RTFWHM and MassErrorPPM are lists as well, so one record can carry several values for
        /// each of these columns rather than one number.
        /// </summary>
        [DataMember(Name = "rt_fwhm", Order = 70)]
        [Name("rt_fwhm")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> RTFWHM { get; set; }

        /// <summary>
        /// MassErrorPPM is the last column at Order 71. A column added after it would take Order 72
        /// and needs its own CsvHelper Name attribute to appear in CSV.
        /// </summary>
        [DataMember(Name = "masserror_ppm", Order = 71)]
        [Name("masserror_ppm")]
        [TypeConverter(typeof(StringToDoubleListConverter))]
        public List<double> MassErrorPPM { get; set; }
    }
}
