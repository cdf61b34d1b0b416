/*
 * Wraps a result for display and exposes its name and the name of its processing routine. Both are
 * read from the model each time they are accessed.
 */
using Proteomics.Core.Domain;
using SelvaTor.Core;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    public class ResultViewModel : ViewModelBase
    {
        public ResultViewModel(Result result)
        {
            Model = result;
        }

        public Result Model { get; }

        public string Name => Model.Name;

        public string ProcessingRoutine => Model.ProcessingRoutine.Name;
    }
}
