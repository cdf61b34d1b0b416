/*
 * Holds the DIA scoring settings as one exported parameter group that its attribute maps to the
 * OpenMS node "DIAScoring". Each of the eight properties keeps its value in a private backing
 * field that is initialised with its default. Each setter stores the new value first and then
 * passes a lambda naming that property to NotifyPropertyChanged, so anything reading the property
 * during the notification sees the new value. OpenMSItemParameterMSSAttribute gives each
 * property's OpenMS key and type text, and PersistentParameter gives the name it is saved under.
 * Because the export is NonShared, each import gets its own instance.
 */
using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// DIA/SWATH scoring [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("DIAScoring", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class DIAScoring : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Defaults to 0.05 and, going by the descriptions, is read together with
		/// DiaExtractionUnit: with the default unit "Th" this is a 0.05 Th window, and the same
		/// number would mean 0.05 ppm if the unit were changed.
		/// </summary>
		private double _DiaExtractionWindow = 0.05;
		/// <summary>
		/// DIA extraction window in Th or ppm.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_extraction_window", "double")]
		[PersistentParameter("DiaExtractionWindow")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Extraction Window")]
		[Description("DIA extraction window in Th or ppm.")]
		public double DiaExtractionWindow
		{
			get
			{
				return _DiaExtractionWindow;
			}
			set
			{
				// The value is stored as given, including zero or negative numbers, and only then
				// is the change announced.
				_DiaExtractionWindow = value;
				NotifyPropertyChanged(() => DiaExtractionWindow);
			}
		}
		/// <summary>
		/// Defaults to "Th". The setter stores any string as given, null included, so the unit text
		/// passes to OpenMS exactly as set.
		/// </summary>
		private string _DiaExtractionUnit = "Th";
		/// <summary>
		/// DIA extraction window unit
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_extraction_unit", "string")]
		[PersistentParameter("DiaExtractionUnit")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Extraction Unit")]
		[Description("DIA extraction window unit")]
		public string DiaExtractionUnit
		{
			get
			{
				return _DiaExtractionUnit;
			}
			set
			{
				_DiaExtractionUnit = value;
				NotifyPropertyChanged(() => DiaExtractionUnit);
			}
		}
		/// <summary>
		/// A bool field starts false, so centroided data is off unless set. It is exposed to OpenMS
		/// with the type text "bool".
		/// </summary>
		private bool _DiaCentroided;
		/// <summary>
		/// Use centroided DIA data.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_centroided", "bool")]
		[PersistentParameter("DiaCentroided")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Centroided")]
		[Description("Use centroided DIA data.")]
		public bool DiaCentroided
		{
			get
			{
				return _DiaCentroided;
			}
			set
			{
				_DiaCentroided = value;
				NotifyPropertyChanged(() => DiaCentroided);
			}
		}
		/// <summary>
		/// Defaults to 300. Because it is a double, fractional intensity thresholds can be stored.
		/// </summary>
		private double _DiaByseriesIntensityMin = 300;
		/// <summary>
		/// DIA b/y series minimum intensity to consider.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_byseries_intensity_min", "double")]
		[PersistentParameter("DiaByseriesIntensityMin")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Byseries Intensity Min")]
		[Description("DIA b/y series minimum intensity to consider.")]
		public double DiaByseriesIntensityMin
		{
			get
			{
				return _DiaByseriesIntensityMin;
			}
			set
			{
				_DiaByseriesIntensityMin = value;
				NotifyPropertyChanged(() => DiaByseriesIntensityMin);
			}
		}
		/// <summary>
		/// Defaults to 10 ppm. It is a separate tolerance from PeakBeforeMonoMaxPpmDiff below,
		/// which defaults to 20 ppm.
		/// </summary>
		private double _DiaByseriesPpmDiff = 10;
		/// <summary>
		/// DIA b/y series minimal difference in ppm to consider.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_byseries_ppm_diff", "double")]
		[PersistentParameter("DiaByseriesPpmDiff")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Byseries Ppm Diff")]
		[Description("DIA b/y series minimal difference in ppm to consider.")]
		public double DiaByseriesPpmDiff
		{
			get
			{
				return _DiaByseriesPpmDiff;
			}
			set
			{
				_DiaByseriesPpmDiff = value;
				NotifyPropertyChanged(() => DiaByseriesPpmDiff);
			}
		}
		/// <summary>
		/// An int defaulting to 4, exported with the type text "int", as DiaNrCharges is.
		/// </summary>
		private int _DiaNrIsotopes = 4;
		/// <summary>
		/// DIA number of isotopes to consider.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_nr_isotopes", "int")]
		[PersistentParameter("DiaNrIsotopes")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Nr Isotopes")]
		[Description("DIA number of isotopes to consider.")]
		public int DiaNrIsotopes
		{
			get
			{
				return _DiaNrIsotopes;
			}
			set
			{
				_DiaNrIsotopes = value;
				NotifyPropertyChanged(() => DiaNrIsotopes);
			}
		}
		private int _DiaNrCharges = 4;
		/// <summary>
		/// DIA number of charges to consider.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("dia_nr_charges", "int")]
		[PersistentParameter("DiaNrCharges")]
		[Category("DIA Scoring")]
		[DisplayName("Dia Nr Charges")]
		[Description("DIA number of charges to consider.")]
		public int DiaNrCharges
		{
			get
			{
				return _DiaNrCharges;
			}
			set
			{
				_DiaNrCharges = value;
				NotifyPropertyChanged(() => DiaNrCharges);
			}
		}
		/// <summary>
		/// Defaults to 20 ppm, twice the b/y series tolerance above. Like the other doubles, it is
		/// stored without bounds.
		/// </summary>
		private double _PeakBeforeMonoMaxPpmDiff = 20;
		/// <summary>
		/// DIA maximal difference in ppm to count a peak at lower m/z when searching for evidence that a peak might not be monoisotopic.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("peak_before_mono_max_ppm_diff", "double")]
		[PersistentParameter("PeakBeforeMonoMaxPpmDiff")]
		[Category("DIA Scoring")]
		[DisplayName("Peak Before Mono Max Ppm Diff")]
		[Description("DIA maximal difference in ppm to count a peak at lower m/z when searching for evidence that a peak might not be monoisotopic.")]
		public double PeakBeforeMonoMaxPpmDiff
		{
			get
			{
				return _PeakBeforeMonoMaxPpmDiff;
			}
			set
			{
				_PeakBeforeMonoMaxPpmDiff = value;
				NotifyPropertyChanged(() => PeakBeforeMonoMaxPpmDiff);
			}
		}
	}



}
