/*
 * Builds the per-peptide deuteration results for an experiment and publishes start and end
 * progress messages through the event aggregator. Execute replaces the result's list with one
 * DeuterationResult for every peptide, protein state and labeling combination, each gathering the
 * run results of matching runs. It then rebuilds the result's fast query structures.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core.Processing;
using SelvaTor.Core.Events;
using ObriRia.Core.Domain;
using System.ComponentModel.Composition;
using System.ComponentModel;
using HXApp.Core.Domain;

namespace HXApp.Processing.Steps
{
    /// <summary>
    /// Shared creation means one instance serves every importer, so the two settings and the output
    /// event are common to all of them.
    /// </summary>
    [Export, PartCreationPolicy(CreationPolicy.Shared)]
    public class DeuterationResultGenerator : ProcessingStepBase
    {
        private double _maxStandardDeviationInReplicates = 3.0;
        private readonly OutputEvent _output;
        private bool _isTerminalAmideExchangable;

        [ImportingConstructor]
        public DeuterationResultGenerator(IEventAggregator eventAggregator)
        {
            // The output event is fetched once here and reused for the messages of every Execute
            // call.
            _output = eventAggregator.GetEvent<OutputEvent>();
            Name = "Deuteration Results Generator";
        }

        [Category("Number of Exchangers (default: n-p-2)"), DisplayName("n-p-1 override"), AdvancedProcessingParameter, Browsable(true)]
        public bool IsTerminalAmideExchangable
        {
            get { return _isTerminalAmideExchangable; }
            set
            {
                _isTerminalAmideExchangable = value;
                NotifyPropertyChanged(() => IsTerminalAmideExchangable);
            }
        }

        [Category("Flagging"), DisplayName("Max standard deviation across replicates (%)")]
        public double MaxStandardDeviationInReplicates
        {
            get { return _maxStandardDeviationInReplicates; }
            set
            {
                _maxStandardDeviationInReplicates = value;
                NotifyPropertyChanged(() => MaxStandardDeviationInReplicates);
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            PersistedProcessingStep ppc = base.BuildSerializableParameterList();
            ppc.AddParameter("IsTerminalAmideExchangable", IsTerminalAmideExchangable);
            ppc.AddParameter("MaxStandardDeviationInReplicates", MaxStandardDeviationInReplicates);

            return ppc;
        }

        public void Execute(HXApp.Core.Domain.Experiment experiment, HXApp.Core.Domain.Result result)
        {
            _output.Publish("- Calculating Deuteration Results");

            // A new list is assigned, so any earlier deuteration results on this Result are
            // discarded rather than appended to.
            result.DeuterationResults = new List<DeuterationResult>();

            // The nesting fixes the list order: peptide outermost, then protein state, then
            // labeling. For 10 peptides, 2 states and 3 labelings this adds 60 results, including
            // combinations that found no run results.
            foreach (Peptide peptide in experiment.Peptides.PeptideCollection)
            {
                foreach (ProteinState proteinState in experiment.ProteinStates)
                {
                    foreach (HXApp.Core.Domain.Labeling labeling in experiment.Labeling)
                    {
                        result.DeuterationResults.Add(GenerateDeuterationResult(peptide, proteinState, labeling, experiment, result));                      
                    }
                }
            }

            // Runs only after the list is complete, so the structures it builds see every added
            // result.
            result.BuildFastQueryDataStructures();

            _output.Publish("- Deuteration Results Calculation Complete");
        }

        /// <summary>
        /// Collects the run results for one combination: runs of the protein state whose Labeling
        /// equals the given one, skipping runs that have no result for this peptide. The list
        /// passed to DeuterationResult can therefore be empty.
        /// </summary>
        private static DeuterationResult GenerateDeuterationResult(Peptide peptide, ProteinState proteinState, Labeling labeling, HXApp.Core.Domain.Experiment experiment, HXApp.Core.Domain.Result result)
        {
            List<HXApp.Core.Domain.RunResult> resultsFromRuns = new List<HXApp.Core.Domain.RunResult>();

            foreach (Run run in experiment.GetRunsByProteinState(proteinState).Where(run => run.Labeling == labeling))
            {
                HXApp.Core.Domain.RunResult runResult = experiment.GetPeptideRunResult(result, run, peptide);

                if (runResult != null)
                {
                    resultsFromRuns.Add(runResult);
                }
            }

            DeuterationResult deuterationResult = new DeuterationResult(peptide, proteinState, labeling, resultsFromRuns);

            return deuterationResult;
        }
    }
}
