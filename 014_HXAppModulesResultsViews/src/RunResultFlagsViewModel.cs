/*
 * Represents one assessment flag raised on a peptide across several run results, with Count and
 * Impact for display. Each Clicked publishes a PeptideSelectedEvent for the run at Index and then
 * advances Index, so repeated clicks walk through the runs in turn.
 */
using HXApp.Core.Domain;
using HXApp.Core.Events;
using HXApp.Core.Processing;
using SelvaTor.Core;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HXApp.Modules.Results.Views
{
    public class RunResultFlagsViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;

        public RunResultFlagsViewModel(Peptide peptide, AssessmentFlag flag, IList<RunResult> runResults, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            Peptide = peptide;
            Flag = flag;
            RunResults = runResults;

            Clicked = new DelegateCommand(OnClicked);
        }

        public DelegateCommand Clicked { get; }
        public Peptide Peptide { get; }
        public AssessmentFlag Flag { get; }
        public IList<RunResult> RunResults { get; }
        public int Count => RunResults.Count;
        /// <summary>
        /// Scales the flag's impact by the number of runs; for example, impact 2 on 3 runs gives 6.
        /// </summary>
        public int Impact => (int)Flag.Impact * Count;

        public int Index
        {
            get;
            set;
        }

        void OnClicked()
        {
            // An Index out of range, which includes any Index when RunResults is empty, publishes
            // nothing and is not reset.
            if (Index < 0 || Index >= RunResults.Count) return;

            var runResult = RunResults[Index];
            var payload = new PeptidePayload(Peptide)
            {
                Labeling = runResult.Run.Labeling,
                ProteinState = runResult.Run.ProteinState,
                Run = runResult.Run
            };

            _eventAggregator.GetEvent<PeptideSelectedEvent>().Publish(payload);

            IncrementIndex();
        }

        void IncrementIndex()
        {
            // Wraps to 0 after the last run: with 3 results, Index goes 0, 1, 2, 0.
            if (Index >= RunResults.Count - 1)
            {
                Index = 0;
            }
            else
            {
                Index++;
            }
        }
    }
}
