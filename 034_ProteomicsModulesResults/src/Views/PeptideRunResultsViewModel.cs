/*
 * Lists the peptide identifications of a result and keeps the selection in step with other views
 * through the event aggregator. Setting SelectedPeptideResult publishes the peptide and feature
 * selection events. Incoming peptide or PSM selection events only update the backing field and
 * raise a change notification, so they never republish. UpdatePeptides rebuilds the list from
 * protein wrappers. The delete command asks for confirmation, then removes each peptide from the
 * result and announces it.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using Proteomics.Modules.Results.Events;
using SelvaTor.Core;
using SelvaTor.Core.Extensions;
using System.Linq;

namespace Proteomics.Modules.Results.Views
{
    public class PeptideRunResultsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private PeptideIdentificationWrapper _selectedPeptideResult;
        /// <summary>
        /// Raised once per confirmed deletion with all the chosen items, before any removal, so
        /// handlers still find them in the result.
        /// </summary>
        internal event EventHandler<PeptideIdentificationsDeletedEventArgs> SelectedPeptidesAboutToBeDeleted;
        private bool _hasTransitions;

        public PeptideRunResultsViewModel(Result result, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            Result = result;
            PeptideResults = new ObservableCollection<PeptideIdentificationWrapper>();
            DeletePeptides = new DelegateCommand<object>(OnDeletePeptides);
            // The view model also hears its own selection broadcasts; OnPeptideSelected then finds
            // the item already selected and returns, so no loop forms.
            eventAggregator.GetEvent<PeptideSelectedEvent>().Subscribe(OnPeptideSelected);
            eventAggregator.GetEvent<PeptideSpectrumMatchSelectedEvent>().Subscribe(OnPSMSelected);

            eventAggregator.GetEvent<UpdatePeptidesTableEvent>().Subscribe(UpdatePeptides);
        }

        public DelegateCommand<object> DeletePeptides { get; set; }
        public Result Result { get; }
        public ObservableCollection<PeptideIdentificationWrapper> PeptideResults { get; }

        public bool HasTransitions
        {
            get => _hasTransitions;
            set
            {
                _hasTransitions = value;
                NotifyPropertyChanged(() => HasTransitions);
            }
        }

        public PeptideIdentificationWrapper SelectedPeptideResult
        {
            get => _selectedPeptideResult;
            set
            {
                // A null selection is ignored, so clearing the grid keeps the previous peptide;
                // the event handlers can still set it to null.
                if (value == null)
                {
                    return;
                }

                _selectedPeptideResult = value;
                NotifyPropertyChanged(() => SelectedPeptideResult);
                _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(_selectedPeptideResult?.Identification);
                _eventAggregator.GetEvent<FeatureSelectedEvent>().Publish(_selectedPeptideResult?.Identification);
            }
        }

        public void UpdatePeptides(List<ProteinResultWrapper> prs)
        {
            // HasTransitions is never reset here, so once true it stays true across later updates.
            PeptideResults.Clear();

            foreach (ProteinResultWrapper pr in prs)
                foreach (PeptideIdentificationWrapper p in pr.PeptideIdentifications.DistinctBy(pid => pid.PrimaryKey))
                {
                    PeptideResults.Add(p);
                    if (!HasTransitions && p.Identification.Transitions != null && p.Identification.Transitions.Count > 0) HasTransitions = true;
                }

            NotifyPropertyChanged(() => PeptideResults);
        }

        private void OnDeletePeptides(object selectedItems)
        {
            var items = (selectedItems as IList).Cast<PeptideIdentificationWrapper>().ToList();
            if (items.Count == 0)
                return;

            MessageBoxResult result;
            if (items.Count > 1)
            {
                result = MessageBox.Show("Do you want to delete the selected peptides?", "Delete Peptides", MessageBoxButton.YesNo, MessageBoxImage.Question);
            }
            else
            {
                // The single-item prompt rounds the mass to five decimals, e.g. 1234.567891 shows
                // as 1234.56789.
                result = MessageBox.Show("Do you want to delete this peptide?\n" + "Peptide: " + items[0].Sequence + ", z=" + items[0].Charge + ", m/z="
                                         + Math.Round(items[0].MonoisotopicMass, 5) + ".", "Delete Peptide", MessageBoxButton.YesNo, MessageBoxImage.Question);
            }

            if (result == MessageBoxResult.Yes)
            {
                SelectedPeptidesAboutToBeDeleted?.Invoke(this, new PeptideIdentificationsDeletedEventArgs(items));

                foreach (PeptideIdentificationWrapper peptide in items)
                {
                    // Removal compares by reference and runs across every protein run result, not
                    // just one.
                    foreach (ProteinResult protein in Result.RunResults)
                    {
                        protein.PeptideIdentifications.RemoveAll(item => item == peptide.Identification);
                    }

                    Result.PeptideIdentifications.Remove(peptide.Identification);
                    PeptideResults.Remove(peptide);
                    // The deletion event is published per peptide, after it has left both the
                    // result and the list.
                    _eventAggregator.GetEvent<PeptideDeletedEvent>().Publish(peptide.Identification);
                }
            }
        }

        private void OnPeptideSelected(PeptideIdentification identification)
        {
            // An identification that is not in the list yields null and clears the selection; an
            // unchanged selection skips the notification.
            var item = PeptideResults.FirstOrDefault(item1 => item1.Identification == identification);
            if (_selectedPeptideResult == item)
                return;

            _selectedPeptideResult = item;
            NotifyPropertyChanged(() => SelectedPeptideResult);
        }

        private void OnPSMSelected(PeptideSpectrumMatch psm)
        {
            // Selects the first wrapper whose identification holds the given match.
            var item = PeptideResults.FirstOrDefault(item1 => item1.Identification.PeptideSpectrumMatches.Contains(psm));
            if (_selectedPeptideResult == item)
                return;

            _selectedPeptideResult = item;
            NotifyPropertyChanged(() => SelectedPeptideResult);
        }
    }
}
