using OpenMS.Parameters.SelvaTor.Attributes;
using OpenMS.Parameters;
using System;
using SelvaTor.Core.Processing;
using System.ComponentModel;

namespace OpenMS.TOPP.OpenSwathWorkflow
{
	// Whether to use a LOWESS to smooth the chromatogram [Used in: ALGO:]
	[OpenMSNodeParameterMSSAttribute("lowess", null)]
	[System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
	[System.ComponentModel.Composition.Export]
	
	public class Lowess : SelvaTor.Core.ViewModelBase, OpenMS.Parameters.IOpenMSParameters
	{

		
		/// <summary>
		/// Lowess span, default 0.05. It is a double with no bounds enforced, so values outside the
		/// usual fraction range are passed on as given.
		/// </summary>
		private double _Span = 0.05;
		/// <summary>
		/// Span parameter for lowess
		/// </summary>
		[OpenMSItemParameterMSSAttribute("span", "double")]
		[PersistentParameter("Span")]
		[Category("Lowess")]
		[DisplayName("Span")]
		[Description("Span parameter for lowess")]
		public double Span
		{
			get
			{
				return _Span;
			}
			set
			{
				_Span = value;
				NotifyPropertyChanged(() => Span);
			}
		}
	}



}
