/*
 * Lists the peptides of the Result currently being viewed, hides peptides that carry any flag
 * whose impact is among the selected impacts, and tracks the selected peptide. A ViewResultEvent
 * stores a new Result and calls RefreshData, which rebuilds the PeptideViewModel list, and changes
 * to the impact filter rebuild it the same way. Setting SelectedPeptide publishes
 * PeptideSelectedEvent so other views follow the selection. RunResultsUpdated refreshes only the
 * listed peptides whose run results changed. The delete command asks for confirmation, raises
 * SelectedPeptidesAboutToBeDeleted, strips the peptides from every collection and map in the
 * Result, and publishes PeptideDeletedEvent for each one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using HXApp.Modules.Results.Events;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using Microsoft.Practices.Prism;

namespace HXApp.Modules.Results.Views
{
    [Export]
    public class PeptidesViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private PeptideViewModel _selectedPeptide;
        private ObservableCollection<PeptideViewModel> _peptides;
        /// <summary>
        /// Holds the impacts whose flags hide a peptide. An empty list disables hiding. It starts
        /// as Critical and Major to match the initial string form.
        /// </summary>
        private IList<AssessmentFlagImpact> _selectedAssessmentFlagTypes;
        /// <summary>
        /// Holds the comma-separated form of the hide filter. Its setter is the one that parses the
        /// text into _selectedAssessmentFlagTypes.
        /// </summary>
        private string _selectedAssessmentFlagTypeValues;

        /// <summary>
        /// Raised before any data is removed, so handlers still see the peptides' results in the
        /// Result.
        /// </summary>
        internal event EventHandler<PeptidesDeletedEventArgs> SelectedPeptidesAboutToBeDeleted;
        
        [ImportingConstructor]
        public PeptidesViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // The filter drops events that carry the same Result instance already shown, so
            // re-viewing it does not rebuild the list or reset state. The comparison casts to
            // object to compare references.
            _eventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, result => (object)result != (object)this.Result);
            _eventAggregator.GetEvent<RunResultsUpdated>().Subscribe(OnResultsUpdated, ThreadOption.UIThread);
            _peptides = new System.Collections.ObjectModel.ObservableCollection<PeptideViewModel>();

            _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact> { AssessmentFlagImpact.Critical, AssessmentFlagImpact.Major };
            _selectedAssessmentFlagTypeValues = "Major,Critical";

            DeletePeptides = new DelegateCommand<object>(OnDeletePeptides);
        }

        public DelegateCommand<object> DeletePeptides { get; set; }

        public Result Result { get; private set; }

        public System.Collections.ObjectModel.ObservableCollection<PeptideViewModel> Peptides
        {
            get { return _peptides; }
            set
            {
                _peptides = value;
                NotifyPropertyChanged(() => Peptides);
            }
        }

        public PeptideViewModel SelectedPeptide
        {
            get { return _selectedPeptide; }
            set
            {
                _selectedPeptide = value;
                NotifyPropertyChanged(() => SelectedPeptide);
                if (_selectedPeptide != null)
                {
                    // A null payload is published when the selection is cleared, so listeners can
                    // empty their views.
                    _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(new PeptidePayload(_selectedPeptide.Peptide));
                }
                else
                {
                    _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(null);
                }
            }
        }

        public Array AssessmentFlagTypes
        {
            get { return Enum.GetValues(typeof(AssessmentFlagImpact)); }
        }

        public IList<AssessmentFlagImpact> SelectedAssessmentFlagTypes
        {
            get
            {
                return _selectedAssessmentFlagTypes;
            }
            // Replacing the list re-filters right away. The comma string is left unchanged.
            set 
            {
                _selectedAssessmentFlagTypes = value;
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);

                RefreshData();
            }
        }

        public string SelectedAssessmentFlagTypeValues
        {
            get
            {
                return _selectedAssessmentFlagTypeValues;
            }
            set
            {
                // For example, "Major,Critical" becomes [Major, Critical], and entries that
                // Enum.TryParse rejects are silently dropped. Null or empty text leaves the list
                // empty, which shows every peptide.
                _selectedAssessmentFlagTypeValues = value;
                _selectedAssessmentFlagTypes = new List<AssessmentFlagImpact>();
                if (!string.IsNullOrEmpty(_selectedAssessmentFlagTypeValues))
                {
                    var values = _selectedAssessmentFlagTypeValues.Split(',');
                    foreach(var v in values)
                    {
                        AssessmentFlagImpact flagImpact;
                        if (Enum.TryParse(v, out flagImpact))
                        {
                            _selectedAssessmentFlagTypes.Add(flagImpact);
                        }
                    }
                }
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypeValues);
                NotifyPropertyChanged(() => SelectedAssessmentFlagTypes);

                RefreshData();
            }
        }

        private void OnViewResult(Result result)
        {
            this.Result = result;
            RefreshData();
        }

        /// <summary>
        /// Does nothing until a Result has been received.
        /// </summary>
        private void RefreshData()
        {
            if (Result == null)
            {
                return;
            }

            HashSet<int> flaggedPeptideIds = new HashSet<int>();
            // Collects the Ids of peptides with at least one run-level or deuteration-level flag
            // of a selected impact. A null AssessmentFlags collection counts as unflagged because
            // of the == true comparison.
            if (_selectedAssessmentFlagTypes.Any())
            {
                foreach (var runResult in Result.RunResults)
                {
                    if (runResult.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true)
                    {
                        flaggedPeptideIds.Add(runResult.Peptide.Id);
                    }
                }
                foreach (var deutResult in Result.DeuterationResults)
                {
                    if (deutResult.AssessmentFlags?.Any(flag => _selectedAssessmentFlagTypes.Contains(flag.Impact)) == true)
                    {
                        flaggedPeptideIds.Add(deutResult.Peptide.Id);
                    }
                }
            }


            // The selected Id is captured before Clear, because rebuilding the list creates new
            // view models and the old selection object will no longer be in it.
            int? selectedPeptideId = this.SelectedPeptide?.Peptide.Id;

            Peptides.Clear();
            // Peptides are taken from the run results, de-duplicated, filtered, and ordered by Id.
            // A PeptideViewModel is built for each one, and each constructor computes its flags
            // and decision.
            Peptides.AddRange(Result.RunResults.Select(item => item.Peptide)
                      .Distinct()
                      .Where(item => !flaggedPeptideIds.Contains(item.Id))
                      .OrderBy(item => item.Id)
                      .Select(peptide => new PeptideViewModel(peptide, Result, _eventAggregator)));
            if (selectedPeptideId != null)
            {
                // If the previously selected peptide is now hidden or gone, this selects null
                // rather than falling back to the first row.
                SelectedPeptide = Peptides.FirstOrDefault(p => p.Peptide.Id == selectedPeptideId);
            }
            else
            {
                SelectedPeptide = Peptides.FirstOrDefault();
            }
        }

        private void OnDeletePeptides(object selectedItems)
        {
            // Each item in the selection list is cast to PeptideViewModel. An empty selection
            // returns without prompting.
            var selectedPeptides = (from PeptideViewModel svm in (selectedItems as IList) select svm).ToList();
            if (selectedPeptides.Count == 0)
            {
                return;
            }

            // A multi-peptide selection gets a generic prompt. A single peptide is named by
            // sequence, charge and MonoIsotopicMass rounded to five decimals.
            var res = selectedPeptides.Count > 1
                ? MessageBox.Show("Do you want to delete the selected peptides and all of their replicate results?", "Delete Peptides", MessageBoxButton.YesNo, MessageBoxImage.Question)
                : MessageBox.Show(
                    "Do you want to delete this peptide and all of its replicate results?" + $"\nPeptide: {selectedPeptides[0].Peptide.Sequence}, z={selectedPeptides[0].Peptide.Charge}, m/z={System.Math.Round(selectedPeptides[0].MonoIsotopicMass, 5)}.",
                    "Delete Peptide", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (res == MessageBoxResult.Yes)
            {
                SelectedPeptidesAboutToBeDeleted?.Invoke(this, new PeptidesDeletedEventArgs(selectedPeptides));
                foreach (var peptide in selectedPeptides)
                {
                    // Either map may lack the Id, so both lookups tolerate absence and each
                    // removal is guarded.
                    Result.PeptideRunResultMap.TryGetValue(peptide.Peptide.Id, out var runResults);
                    Result.FragmentRunResultMap.TryGetValue(peptide.Peptide.Id, out var fragmentRunResults);

                    if (runResults != null)
                    {
                        foreach (var runResult in runResults)
                        {
                            Result.RunResults.Remove(runResult);
                        }
                        Result.PeptideRunResultMap.Remove(peptide.Peptide.Id);
                    }
                    if (fragmentRunResults != null)
                    {
                        foreach (var runResult in fragmentRunResults)
                        {
                            Result.FragmentRunResults.Remove(runResult);
                        }
                        Result.FragmentRunResultMap.Remove(peptide.Peptide.Id);
                    }

                    // Deuteration and comparison results are removed by matching peptide Id across
                    // the whole list, and then the map entries are removed.
                    Result.DeuterationResults.RemoveAll(deutResult => deutResult.Peptide.Id == peptide.Peptide.Id);
                    Result.DeuterationResultsMap.Remove(peptide.Peptide.Id);

                    Result.ComparisonResults.RemoveAll(compResult => compResult.Peptide.Id == peptide.Peptide.Id);
                    Result.ComparisonResultsMap.Remove(peptide.Peptide.Id);

                    // Only the listed view model is removed. The list is not rebuilt, so the other
                    // rows and the current selection object stay as they are.
                    Peptides.Remove(peptide);
                    _eventAggregator.GetEvent<PeptideDeletedEvent>().Publish(new HXApp.Core.Events.PeptidePayload(peptide.Peptide));
                }
            }
        }

        /// <summary>
        /// Calls Update on each listed peptide whose Id appears among the updated run results.
        /// Hidden peptides are not touched, and the list is not re-filtered, so a peptide that
        /// newly gains a hidden-impact flag stays listed until the next RefreshData.
        /// </summary>
        private void OnResultsUpdated(IList<RunResult> runResults)
        {
            foreach (var peptide in Peptides)
            {
                if (runResults.Any(item => item.Peptide.Id == peptide.Id))
                {
                    peptide.Update();
                }
            }
        }
    }
}
