using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using System;
using SelvaTor.Core.Processing;
using System.Diagnostics;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Parameters for RT (and m/z, if set) correction [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("Calibration", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class Calibration : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Defaults to false, so ion mobility calibration uses fragment ions unless a saved value
		/// turns this on. Browsable(false) keeps it out of the property editor, so only persistence
		/// or code can change it.
		/// </summary>
		private bool _Ms1ImCalibration;
		/// <summary>
		/// Whether to use MS1 precursor data for the ion mobility calibration (default = false, uses MS2 / fragment ions for calibration)
		/// </summary>
		[OpenMSItemParameterMSSAttribute("ms1_im_calibration", "bool")]
		[PersistentParameter("Ms1ImCalibration")]
		[AdvancedProcessingParameter]
		[Category("Calibration")]
		[DisplayName("Ms1 Im Calibration")]
		[Description("Whether to use MS1 precursor data for the ion mobility calibration (default = false, uses MS2 / fragment ions for calibration)")]
		[Browsable(false)]
		public bool Ms1ImCalibration
		{
			get
			{
				return _Ms1ImCalibration;
			}
			set
			{
				_Ms1ImCalibration = value;
				NotifyPropertyChanged(() => Ms1ImCalibration);
			}
		}
		/// <summary>
		/// Stored as free text with the default "linear"; any string, including null or empty, is
		/// accepted here, so an unknown function name is not caught at this point.
		/// </summary>
		private string _ImCorrectionFunction = "linear";
		/// <summary>
		/// Type of normalization function for IM calibration.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("im_correction_function", "string")]
		[PersistentParameter("ImCorrectionFunction")]
		[Category("Calibration")]
		[DisplayName("Im Correction Function")]
		[Description("Type of normalization function for IM calibration.")]
		public string ImCorrectionFunction
		{
			get
			{
				return _ImCorrectionFunction;
			}
			set
			{
				_ImCorrectionFunction = value;
				NotifyPropertyChanged(() => ImCorrectionFunction);
			}
		}
		/// <summary>
		/// Null by default, the same as leaving the ion mobility debug file unset. The path is
		/// stored as given and never checked for existence or writability here.
		/// </summary>
		private string _DebugImFile;
		/// <summary>
		/// Debug file for Ion Mobility calibration.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("debug_im_file", "string")]
		[PersistentParameter("DebugImFile")]
		[Category("Calibration")]
		[DisplayName("Debug Im File")]
		[Description("Debug file for Ion Mobility calibration.")]
		public string DebugImFile
		{
			get
			{
				return _DebugImFile;
			}
			set
			{
				_DebugImFile = value;
				NotifyPropertyChanged(() => DebugImFile);
			}
		}
		/// <summary>
		/// Like the ion mobility debug path, this starts as null and is kept unvalidated; it is the
		/// m/z counterpart and is set independently of it.
		/// </summary>
		private string _DebugMzFile;
		/// <summary>
		/// Debug file for m/z calibration.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("debug_mz_file", "string")]
		[PersistentParameter("DebugMzFile")]
		[Category("Calibration")]
		[DisplayName("Debug Mz File")]
		[Description("Debug file for m/z calibration.")]
		public string DebugMzFile
		{
			get
			{
				return _DebugMzFile;
			}
			set
			{
				_DebugMzFile = value;
				NotifyPropertyChanged(() => DebugMzFile);
			}
		}
	}



}
