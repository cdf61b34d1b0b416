using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Whether to use a b-spline to smooth the chromatogram [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("b_spline", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class BSpline : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Default of 5 nodes applies until a saved value or the editor sets it; the field is
		/// written only through this property or its initializer, so the value passed on is
		/// whatever was last assigned here.
		/// </summary>
		private int _NumNodes = 5;
		/// <summary>
		/// Number of nodes for b spline
		/// </summary>
		[OpenMSItemParameterMSSAttribute("num_nodes", "int")]
		[PersistentParameter("NumNodes")]
		[Category("B Spline")]
		[DisplayName("Num Nodes")]
		[Description("Number of nodes for b spline")]
		public int NumNodes
		{
			get
			{
				return _NumNodes;
			}
			set
			{
				_NumNodes = value;
				// The setter assigns and notifies with no range check, so a zero or negative node
				// count is stored and passed on as given; the notification fires even when the
				// value is unchanged.
				NotifyPropertyChanged(() => NumNodes);
			}
		}
	}



}
