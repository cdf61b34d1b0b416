using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Library paramters [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("Library", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class Library : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		/// <summary>
		/// Default "iRT". Hidden from the editor and marked advanced, so it changes only through
		/// saved settings. Other text beyond iRT, minutes or seconds is not rejected here.
		/// </summary>
		private string _RetentionTimeInterpretation = "iRT";
		/// <summary>
		/// How to interpret the provided retention time (the retention time column can either be interpreted to be in iRT, minutes or seconds)
		/// </summary>
		[OpenMSItemParameterMSSAttribute("retentionTimeInterpretation", "string")]
		[PersistentParameter("RetentionTimeInterpretation")]
		[AdvancedProcessingParameter]
		[Category("Library")]
		[DisplayName("Retention Time Interpretation")]
		[Description("How to interpret the provided retention time (the retention time column can either be interpreted to be in iRT, minutes or seconds)")]
		[Browsable(false)]
		public string RetentionTimeInterpretation
		{
			get
			{
				return _RetentionTimeInterpretation;
			}
			set
			{
				_RetentionTimeInterpretation = value;
				NotifyPropertyChanged(() => RetentionTimeInterpretation);
			}
		}
		/// <summary>
		/// False keeps the group label check active. Setting it true lets a PeptideGroupLabel hold
		/// different sequences; it is hidden from the editor, so only saved settings or code can
		/// set it.
		/// </summary>
		private bool _OverrideGroupLabelCheck;
		/// <summary>
		/// Override an internal check that assures that all members of the same PeptideGroupLabel have the same PeptideSequence (this ensures that only different isotopic forms of the same peptide can be grouped together in the same label group). Only turn this off if you know what you are doing.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("override_group_label_check", "bool")]
		[PersistentParameter("OverrideGroupLabelCheck")]
		[AdvancedProcessingParameter]
		[Category("Library")]
		[DisplayName("Override Group Label Check")]
		[Description("Override an internal check that assures that all members of the same PeptideGroupLabel have the same PeptideSequence (this ensures that only different isotopic forms of the same peptide can be grouped together in the same label group). Only turn this off if you know what you are doing.")]
		[Browsable(false)]
		public bool OverrideGroupLabelCheck
		{
			get
			{
				return _OverrideGroupLabelCheck;
			}
			set
			{
				_OverrideGroupLabelCheck = value;
				NotifyPropertyChanged(() => OverrideGroupLabelCheck);
			}
		}
		/// <summary>
		/// False by default, so reading stops on invalid modifications unless this is set; hidden
		/// from the editor like the other library switches.
		/// </summary>
		private bool _ForceInvalidMods;
		/// <summary>
		/// Force reading even if invalid modifications are encountered (OpenMS may not recognize the modification)
		/// </summary>
		[OpenMSItemParameterMSSAttribute("force_invalid_mods", "bool")]
		[PersistentParameter("ForceInvalidMods")]
		[AdvancedProcessingParameter]
		[Category("Library")]
		[DisplayName("Force Invalid Mods")]
		[Description("Force reading even if invalid modifications are encountered (OpenMS may not recognize the modification)")]
		[Browsable(false)]
		public bool ForceInvalidMods
		{
			get
			{
				return _ForceInvalidMods;
			}
			set
			{
				_ForceInvalidMods = value;
				NotifyPropertyChanged(() => ForceInvalidMods);
			}
		}
	}



}
