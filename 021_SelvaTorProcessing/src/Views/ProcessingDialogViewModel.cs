using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Serialization;
using Microsoft.Practices.ServiceLocation;
using Ookii.Dialogs.Wpf;

namespace SelvaTor.Processing.Views
{
    /// <summary>
    /// The processing dialog: the routines found through MEF, grouped by tag and marked by whether
    /// they suit the selected experiment, the recently used routines and the saved templates.
    /// </summary>
    public class ProcessingDialogViewModel : ViewModelBase
    {
        private const string RoutineFileFilter = "Processing parameters (*.routine)|*.routine|All files (*.*)|*.*";

        protected readonly IServiceLocator _serviceLocator;
        protected readonly ObservableCollection<TagViewModel> _tags = new ObservableCollection<TagViewModel>();
        protected IList<PersistedProcessingRoutine> _recentRoutinesUsed = new List<PersistedProcessingRoutine>();
        protected IList<PersistedProcessingRoutine> _savedRoutineTemplates = new List<PersistedProcessingRoutine>();

        private readonly ProjectBase _project;
        private ExperimentBase _selectedExperiment;
        private ITreeViewItem _selectedTreeItem;
        private ProcessingRoutineViewModel _selectedProcessingRoutineViewModel;
        private PersistedRoutineViewModel _selectedPersistedRoutine;

        public ProcessingDialogViewModel(ProjectBase project, IServiceLocator serviceLocator)
        {
            _project = project;
            _serviceLocator = serviceLocator;
            _selectedExperiment = project.Experiments.FirstOrDefault();
            ResetProcessingProperties();
        }

        public IList<ExperimentBase> Experiments => _project.Experiments;

        public ExperimentBase SelectedExperiment
        {
            get { return _selectedExperiment; }
            set
            {
                _selectedExperiment = value;
                NotifyPropertyChanged(() => SelectedExperiment);
                UpdateCompatibility();
            }
        }

        public bool DisplayIncompatibleRoutines => Properties.Settings.Default.DisplayIncompatibleRoutines;

        /// <summary>
        /// The tags with their routines; tags without a routine that suits the experiment are left
        /// out unless the settings ask for incompatible routines.
        /// </summary>
        public IEnumerable<TagViewModel> Tags => DisplayIncompatibleRoutines ? _tags.ToList() : _tags.Where(tag => tag.IsCompatible).ToList();

        public IEnumerable<PersistedRoutineViewModel> RecentRoutinesUsed => _recentRoutinesUsed.Select(item => new PersistedRoutineViewModel(item)).ToList();

        public IEnumerable<PersistedRoutineViewModel> SavedRoutineTemplates => _savedRoutineTemplates.Select(item => new PersistedRoutineViewModel(item)).ToList();

        /// <summary>
        /// Choosing a recent routine or a template selects its routine and restores its parameters.
        /// </summary>
        public PersistedRoutineViewModel SelectedPersistedRoutine
        {
            get { return _selectedPersistedRoutine; }
            set
            {
                _selectedPersistedRoutine = value;
                NotifyPropertyChanged(() => SelectedPersistedRoutine);
                if (value != null)
                    ApplyPersistedRoutine(value.Routine);
            }
        }

        public ITreeViewItem SelectedTreeItem
        {
            get { return _selectedTreeItem; }
            set
            {
                _selectedTreeItem = value;
                NotifyPropertyChanged(() => SelectedTreeItem);
                if (value is ProcessingRoutineViewModel routine)
                    SelectedProcessingRoutineViewModel = routine;
            }
        }

        public ProcessingRoutineViewModel SelectedProcessingRoutineViewModel
        {
            get { return _selectedProcessingRoutineViewModel; }
            set
            {
                _selectedProcessingRoutineViewModel = value;
                NotifyPropertyChanged(() => SelectedProcessingRoutineViewModel);
                UpdateCanProcess();
            }
        }

        /// <summary>
        /// An experiment and a routine that suits it are selected, and every step choice that may
        /// not stay empty holds a step.
        /// </summary>
        public virtual bool CanProcess =>
            SelectedExperiment != null &&
            SelectedProcessingRoutineViewModel != null &&
            SelectedProcessingRoutineViewModel.IsCompatible &&
            SelectedProcessingRoutineViewModel.ProcessingRoutine.ProcessingSteps.All(step => step.IsOptional || step.SelectedProcessingStep != null);

        public void UpdateCanProcess()
        {
            NotifyPropertyChanged(() => CanProcess);
        }

        /// <summary>
        /// Builds the routines anew (with their default parameters) and clears the selection.
        /// </summary>
        public void ResetProcessingProperties()
        {
            _selectedTreeItem = null;
            _selectedProcessingRoutineViewModel = null;
            LoadProcessingRoutines();
            UpdateCompatibility();
            NotifyPropertyChanged(() => SelectedTreeItem);
            NotifyPropertyChanged(() => RecentRoutinesUsed);
            NotifyPropertyChanged(() => SavedRoutineTemplates);
        }

        protected virtual void LoadProcessingRoutines()
        {
            var routines = _serviceLocator.GetAllInstances<IProcessingRoutine>()
                .Where(item => item.IsActive)
                .ToList();
            // The general tag is always offered first; untagged routines are listed under it.
            var choices = routines.Where(item => item.Tags != null).SelectMany(item => item.Tags).Distinct().ToList();
            if (!choices.Contains(Constants.GeneralTag))
                choices.Insert(0, Constants.GeneralTag);
            _tags.Clear();
            foreach (var tag in choices)
            {
                var actualRoutines = routines.Where(item =>
                    item.Tags != null && item.Tags.Any(t => t.Name == tag.Name));
                if (tag.Equals(Constants.GeneralTag))
                {
                    actualRoutines = actualRoutines.Union(routines.Where(item => item.Tags == null || !item.Tags.Any()));
                }
                var viewmodels = actualRoutines.Select(item => new ProcessingRoutineViewModel(item)).ToList();
                if (viewmodels.Any())
                {
                    var tagVM = new TagViewModel(tag, viewmodels);
                    _tags.Add(tagVM);
                }
            }

            _recentRoutinesUsed = SavedRoutines.Read(PersistedProcessingRoutineType.RecentlyUsed);
            _savedRoutineTemplates = SavedRoutines.Read(PersistedProcessingRoutineType.SavedTemplate);

            NotifyPropertyChanged(() => SelectedProcessingRoutineViewModel);
        }

        public void SaveParametersToFile()
        {
            if (SelectedProcessingRoutineViewModel == null) return;
            var dialog = new VistaSaveFileDialog { Filter = RoutineFileFilter, AddExtension = true, DefaultExt = ".routine" };
            if (dialog.ShowDialog().GetValueOrDefault())
                SaveParametersToFile(dialog.FileName);
        }

        /// <summary>
        /// Writes the selected routine with the parameters of its selected steps.
        /// </summary>
        public void SaveParametersToFile(string path)
        {
            var routine = new PersistedProcessingRoutine(SelectedProcessingRoutineViewModel.ProcessingRoutine);
            using (var stream = new FileStream(path, FileMode.Create))
                new XmlSerializer().Serialize(stream, routine);
        }

        public void LoadParametersFromFile()
        {
            var dialog = new VistaOpenFileDialog { Filter = RoutineFileFilter };
            if (dialog.ShowDialog().GetValueOrDefault())
                LoadParametersFromFile(dialog.FileName);
        }

        /// <summary>
        /// Selects the routine written in the file and restores its parameters.
        /// </summary>
        public void LoadParametersFromFile(string path)
        {
            PersistedProcessingRoutine routine;
            using (var stream = File.OpenRead(path))
                routine = new XmlSerializer().Deserialize<PersistedProcessingRoutine>(stream);
            ApplyPersistedRoutine(routine);
        }

        /// <summary>
        /// Saves the selected routine with its parameters among the templates.
        /// </summary>
        public void SaveParametersToTemplate()
        {
            if (SelectedProcessingRoutineViewModel == null) return;
            SavedRoutines.Write(new PersistedProcessingRoutine(SelectedProcessingRoutineViewModel.ProcessingRoutine), PersistedProcessingRoutineType.SavedTemplate);
            _savedRoutineTemplates = SavedRoutines.Read(PersistedProcessingRoutineType.SavedTemplate);
            NotifyPropertyChanged(() => SavedRoutineTemplates);
        }

        /// <summary>
        /// Selects the routine with the saved routine's type id (nothing when none is listed) and
        /// restores the saved parameters.
        /// </summary>
        protected void ApplyPersistedRoutine(PersistedProcessingRoutine persisted)
        {
            var routine = _tags.SelectMany(tag => tag.Children)
                .FirstOrDefault(item => item.ProcessingRoutine.TypeId == persisted.TypeId);
            if (routine == null) return;
            routine.ProcessingRoutine.SetParameters(persisted);
            SelectedTreeItem = routine;
        }

        private void UpdateCompatibility()
        {
            foreach (var tag in _tags)
                tag.SetExperiment(SelectedExperiment?.ExperimentType);
            NotifyPropertyChanged(() => Tags);
            UpdateCanProcess();
        }
    }
}
