/*
 * Shows one protein result as a list of sequence fragments and turns fragment clicks into events
 * published on the shared event aggregator. Update builds the list once in the constructor and
 * again after each peptide-deleted event, so the fragments follow the current identifications.
 * When the result has any peptide identifications, each becomes an identification fragment. Only
 * when there are none are the peptide spectrum matches used instead. Both nested fragment classes
 * read the sequence and amino acid bounds from their wrapped peptide on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using Proteomics.Core.Domain;
using Proteomics.Core.Events;
using ObriRia.UI.Controls;

namespace Proteomics.Modules.Results.ViewModels
{
    public class ProteinDetailViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;

        /// <summary>
        /// Update runs before the subscription, so Fragments is filled before any deletion event
        /// can arrive.
        /// </summary>
        public ProteinDetailViewModel(ProteinResult proteinResult, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            ProteinResult = proteinResult;
            Update();

            _eventAggregator.GetEvent<PeptideDeletedEvent>().Subscribe(OnPeptideDeleted);
        }

        public ProteinResult ProteinResult { get; }

        public string ProteinName => ProteinResult.Protein.Name;

        public string ProteinSequence => ProteinResult.Protein.Sequence;

        public IList<ISequenceFragment> Fragments { get; set; }

        public void PeptideClicked(PeptideSpectrumMatch psm)
        {
            _eventAggregator.GetEvent<PeptideSpectrumMatchSelectedEvent>().Publish(psm);
        }

        public void PeptideClicked(PeptideIdentification identification)
        {
            _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(identification);
        }

        /// <summary>
        /// This handler receives every published deletion, including identifications that belong to
        /// other proteins. Errors from Remove are discarded, and Update sits in the finally block,
        /// so the fragments are rebuilt in every case.
        /// </summary>
        private void OnPeptideDeleted(PeptideIdentification obj)
        {
            try
            {
                ProteinResult.PeptideIdentifications.Remove(obj);
            }
            catch (Exception)
            {
            }
            finally
            {
                Update();
            }
        }

        private void Update()
        {
            var peptideIdentifications = ProteinResult.PeptideIdentifications;

            // Identifications take priority: a result with three identifications and five PSMs
            // yields three identification fragments and no PSM fragments.
            if (peptideIdentifications.Any())
            {
				Fragments = peptideIdentifications.
					Select(identification => new IdentificationSequenceFragment(identification)).
					Cast<ISequenceFragment>().ToList();
            }
            else
            {
				Fragments = ProteinResult.PeptideSpectrumMatches.
					Select(psm => new PSMSequenceFragment(psm)).
					Cast<ISequenceFragment>().ToList();
            }

            // Fragments is replaced with a new list rather than edited, so this notification is
            // how bound views see the change.
            NotifyPropertyChanged(() => Fragments);
        }

        /// <summary>
        /// The view's click handler matches this type to recover the PSM for the PSM overload of
        /// PeptideClicked.
        /// </summary>
        internal class PSMSequenceFragment : ISequenceFragment
        {
            public PSMSequenceFragment(PeptideSpectrumMatch psm)
            {
                PSM = psm;
            }

            public PeptideSpectrumMatch PSM { get; }

            public string Sequence => PSM.Peptide.Sequence;

            public int StartAminoAcid => PSM.Peptide.AminoAcidStart;

            public int StopAminoAcid => PSM.Peptide.AminoAcidStop;
			
            public IList<double> Values { get; set; }

            public int Depth { get; set; }

            public bool IsSelected { get; set; }
        }

        internal class IdentificationSequenceFragment : ISequenceFragment
        {
            public IdentificationSequenceFragment(PeptideIdentification identification)
            {
                Identification = identification;
            }

            public PeptideIdentification Identification { get; }

            public string Sequence => Identification.Peptide.Sequence;

            public int StartAminoAcid => Identification.Peptide.AminoAcidStart;

            public int StopAminoAcid => Identification.Peptide.AminoAcidStop;
			
            public IList<double> Values { get; set; }

            public int Depth { get; set; }
        }
    }
}
