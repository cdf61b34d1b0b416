/*
 * Backs a dialog that gathers settings for a new residue simulation: a protein, a protein state, a
 * run count and a step count. The constructor reads the first experiment of the current project.
 * It offers each of that experiment's proteins plus one placeholder entry that is filled from a
 * FASTA file. Running BrowseFASTA loads the first protein of the picked file into the selected
 * entry, and CanStart turns true once the chosen entry holds a protein.
 */
using HXApp.Core.Domain;
using SelvaTor.Core;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.ServiceLocation;
using Ookii.Dialogs.Wpf;
using ObriRia.Core.Domain;
using ObriRia.Core.Utility;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HXApp.Modules.Results.Views
{
    public class NewResidueSimulationDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Writes the loaded protein into whichever entry is currently selected.
        /// </summary>
        public DelegateCommand BrowseFASTA { get; set; }
        public Experiment Experiment { get; }
        /// <summary>
        /// Derived through ProteinSelection, so any change to the selection or to the selected
        /// entry's protein must raise this property again; the ProteinSelection setter and
        /// OnBrowseFASTA both do that.
        /// </summary>
        public bool CanStart { get { return Protein != null; } }
        public bool ShouldSelectFASTA => ProteinSelection.IsFASTA;

        IList<ProteinSelectionViewModel> _proteinSelections;
        public IEnumerable<ProteinSelectionViewModel> ProteinSelections { get => _proteinSelections; }

        public IEnumerable<ProteinState> ProteinStates => Experiment.ProteinStates;
        public Protein Protein => ProteinSelection?.Protein;

        ProteinSelectionViewModel _proteinSelection;
        public ProteinSelectionViewModel ProteinSelection
        {
            get => _proteinSelection;
            set
            {
                _proteinSelection = value;
                NotifyPropertyChanged(() => ProteinSelection);
                NotifyPropertyChanged(() => CanStart);
                NotifyPropertyChanged(() => ShouldSelectFASTA);
            }
        }

        ProteinState _state;
        public ProteinState State
        {
            get => _state;
            set
            {
                _state = value;
                NotifyPropertyChanged(() => State);
            }
        }

        int _numRuns;
        public int NumRuns
        {
            get => _numRuns;
            set
            {
                _numRuns = value;
                NotifyPropertyChanged(() => NumRuns);
            }
        }

        int _numSteps;
        public int NumSteps
        {
            get => _numSteps;
            set
            {
                _numSteps = value;
                NotifyPropertyChanged(() => NumSteps);
            }
        }

        public NewResidueSimulationDialogViewModel(IServiceLocator serviceLocator)
        {
            // Takes the first experiment of the active project; a missing document manager, an
            // empty experiment list or an item of another type all leave Experiment null and end
            // in the exception below.
            Experiment = serviceLocator.GetInstance<IDocumentManager>()?.Project.Experiments.FirstOrDefault() as Experiment;
            if (Experiment == null)
            {
                throw new Exception("Unable to fetch current active experiment.");
            }

            // The placeholder built with no protein is appended after the experiment's proteins,
            // so it comes last in the list.
            _proteinSelections = Experiment.Proteins
                .Select((item) => new ProteinSelectionViewModel(item))
                .Union(new ProteinSelectionViewModel[] { new ProteinSelectionViewModel() })
                .ToList();

            // With proteins present the default is the first one; with none, it is the FASTA
            // placeholder.
            _proteinSelection = _proteinSelections.FirstOrDefault();
            // Null when the experiment has no protein states.
            _state = ProteinStates.FirstOrDefault();

            _numRuns = 5;
            _numSteps = 5000;
            BrowseFASTA = new DelegateCommand(OnBrowseFASTA);
        }

        void OnBrowseFASTA()
        {
            var vistaDialog = new VistaOpenFileDialog();
            vistaDialog.Filter = "FASTA files (*.fasta, *.fas, *.faa, *.txt)|*.fasta;*.fas;*.faa;*.txt|All files (*.*)|*.*";
            // Reopens the file dialog at the file chosen last time, which is kept in the
            // application settings.
            if (!String.IsNullOrEmpty(Properties.Settings.Default.LastBrowseFASTAPath))
            {
                vistaDialog.FileName = Properties.Settings.Default.LastBrowseFASTAPath;
            }

            if (vistaDialog.ShowDialog() is true)
            {
                var fileName = vistaDialog.FileName;
                Properties.Settings.Default.LastBrowseFASTAPath = fileName;
                Properties.Settings.Default.Save();

                // The whole file is read into memory and parsed, and only the first protein is
                // used; a file with no protein leaves Protein null, so CanStart stays false.
                var proteins = ProteinUtility.GetProteinsFromFASTA(System.IO.File.ReadAllText(fileName));
                ProteinSelection.Protein = proteins.FirstOrDefault();

                // The protein changed inside the selected entry rather than through the
                // ProteinSelection setter, so these notifications have to be raised here.
                NotifyPropertyChanged(() => ShouldSelectFASTA);
                NotifyPropertyChanged(() => CanStart);
            }
        }
    }
}
