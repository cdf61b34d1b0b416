/*
 * Holds two debugging output file paths as an exported, non-shared parameter group mapped to the
 * OpenMS node "Debugging". Each path starts null, and its setter stores the value before raising
 * the change notification for that property.
 */
using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Advanced parameters users are unlikely to change [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("Debugging", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class Debugging : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Typed "output-file" for OpenMS. Browsable(false) keeps it out of property-grid style
		/// editors, but it is still persisted under "IrtMzml".
		/// </summary>
		private string _IrtMzml;
		/// <summary>
		/// Chromatogram mzML containing the iRT peptides
		/// </summary>
		[OpenMSItemParameterMSSAttribute("irt_mzml", "output-file")]
		[PersistentParameter("IrtMzml")]
		[Category("Debugging")]
		[DisplayName("Irt Mzml file")]
		[Description("Chromatogram mzML containing the iRT peptides")]
		[Browsable(false)]
		public string IrtMzml
		{
			get
			{
				return _IrtMzml;
			}
			set
			{
				_IrtMzml = value;
				NotifyPropertyChanged(() => IrtMzml);
			}
		}
		/// <summary>
		/// Follows the same pattern as IrtMzml: null until set, hidden from browsing, typed
		/// "output-file" and saved under "IrtTrafo".
		/// </summary>
		private string _IrtTrafo;
		/// <summary>
		/// Transformation file for RT transform
		/// </summary>
		[OpenMSItemParameterMSSAttribute("irt_trafo", "output-file")]
		[PersistentParameter("IrtTrafo")]
		[Category("Debugging")]
		[DisplayName("Irt Trafo file")]
		[Description("Transformation file for RT transform")]
		[Browsable(false)]
		public string IrtTrafo
		{
			get
			{
				return _IrtTrafo;
			}
			set
			{
				_IrtTrafo = value;
				NotifyPropertyChanged(() => IrtTrafo);
			}
		}
	}



}
