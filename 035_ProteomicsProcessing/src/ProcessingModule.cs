/*
 * Declares an empty public class whose only member is a parameterless constructor.
 */
namespace Proteomics.Processing
{
	public class ProcessingModule
	{
		public ProcessingModule()
		{
		}
	}
}
