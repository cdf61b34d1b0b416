using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Whether to fit an exponentially modified Gaussian peak model [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("EMGScoring", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class EMGScoring : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Caps the Levenberg-Marquardt iterations at 10 by default. The setter stores any int,
		/// including zero or negative values, unchanged.
		/// </summary>
		private int _MaxIteration = 10;
		/// <summary>
		/// Maximum number of iterations using by Levenberg-Marquardt algorithm.
		/// </summary>
		[OpenMSItemParameterMSSAttribute("max_iteration", "int")]
		[PersistentParameter("MaxIteration")]
		[Category("EMG Scoring")]
		[DisplayName("Max Iteration")]
		[Description("Maximum number of iterations using by Levenberg-Marquardt algorithm.")]
		public int MaxIteration
		{
			get
			{
				return _MaxIteration;
			}
			set
			{
				_MaxIteration = value;
				NotifyPropertyChanged(() => MaxIteration);
			}
		}
	}



}
