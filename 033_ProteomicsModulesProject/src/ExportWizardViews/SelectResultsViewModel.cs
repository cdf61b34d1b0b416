/*
 * A wizard step that lists the experiment's results and lets the user pick one. Moving on writes
 * the chosen result into the shared export container.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using SelvaTor.UI.Controls.Wizard;
using System.Linq.Expressions;
using Proteomics.Core.Domain;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    public class SelectResultsViewModel : WizardStepViewModel
    {
        private readonly ExportContainer _container;
        private ResultViewModel _selectedResult;

        public SelectResultsViewModel(ExportContainer container)
        {
            _container = container;

            Results = new ObservableCollection<ResultViewModel>(_container.Experiment.Results.Select(result => new ResultViewModel(result)));
			// The last result is selected in advance so Next is enabled straight away. An
			// experiment with no results leaves the selection null and Next disabled.
			if (Results.Count > 0)
				SelectedResult = Results.Last();
        }

        public override string Title => "Select Results";

        public override Type ViewType => typeof (SelectResultsView);

        public ResultViewModel SelectedResult
        {
            get => _selectedResult;
            set
            {
                _selectedResult = value;
                NotifyPropertyChanged(() => SelectedResult);
                // CanNext depends on the selection, so its change notice must follow every
                // assignment or the Next button would fall out of step.
                NotifyPropertyChanged(() => CanNext);
            }
        }

        public ObservableCollection<ResultViewModel> Results { get; }

        public override bool CanNext => SelectedResult != null;

        public override bool OnNext()
        {
            // A call while nothing is selected returns false without touching the container.
            if (!CanNext)
                return false;

            _container.Result = SelectedResult.Model;
            return base.OnNext();
        }
    }
}
