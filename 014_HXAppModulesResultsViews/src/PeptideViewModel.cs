/*
 * Wraps one peptide and its entry in a Result so its identity, mass, retention-time averages,
 * assessment flags and pass/fail decision can be shown and refreshed. The constructor reads the
 * peptide's run results from the Result's maps and then calls Update. Update rebuilds the flag
 * groups, recomputes Decision and the retention-time averages, and then raises one change
 * notification for every property. Notes edits are not written directly: they go out as an
 * undoable command through the event aggregator, and the peptide changes only when that command's
 * execute or undo action runs.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using HXApp.Core.Domain;
using HXApp.Core.Processing;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.PubSubEvents;
using ObriRia.Core.Domain;

namespace HXApp.Modules.Results.Views
{
    public class PeptideViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// The peptide's Id must be a key in both PeptideRunResultMap and DeuterationResultsMap, or
        /// the indexers throw. Its run-result list must also be non-empty, because LINQ Average
        /// throws on an empty sequence.
        /// </summary>
        public PeptideViewModel(Peptide peptide, HXApp.Core.Domain.Result result, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            Peptide = peptide;
            Result = result;
            var runResults = result.PeptideRunResultMap[peptide.Id];
            var deutResults = result.DeuterationResultsMap[peptide.Id];
            // Each run's observed RT is the midpoint of its start and stop RT, minus the peptide's
            // library RT. For example, StartRt 10 and StopRt 12 give a midpoint of 11, and with
            // RetentionTime 10.5 the adjustment is 0.5. These values are then averaged over all
            // runs.
            AvgRTAdjustment = runResults.Average(rr => (rr.StartRt + rr.StopRt) / 2 - peptide.RetentionTime);
            AvgObservedRT = runResults.Average(rr => (rr.StartRt + rr.StopRt) / 2);

            Flags = new ObservableCollection<RunResultFlagsViewModel>();
            Update();
        }

        /// <summary>
        /// Decision is set only by UpdateDecision and raises no notification of its own. Views see
        /// the new value through the all-properties notification at the end of Update.
        /// </summary>
        public bool? Decision { get; set; }
        public Peptide Peptide { get; }
        public HXApp.Core.Domain.Result Result { get; }
        public int Id { get { return Peptide.Id; } }
        public string ProteinName { get { return Peptide.Protein?.Name ?? string.Empty; } }
        public string Sequence { get { return Peptide.Sequence; } }
        public string ElementalModification { get { return Peptide.ElementalModification; } }

        public int Start { get { return Peptide.AminoAcidStart; } }
        public int Stop { get { return Peptide.AminoAcidStop; } }

        public double MonoIsotopicMass { get { return Peptide.MonoIsotopicMass; } }

        public int Charge { get { return Peptide.Charge; } }

        public double RT { get { return Peptide.RetentionTime; } }

        public double AvgRTAdjustment { get; private set; }

        public double AvgObservedRT { get; private set; }

        public double MS1FitPValue { get { return Peptide.MS1FitPValue; } }

        public double MS1Density { get { return Peptide.MS1Density; } }

        public double MS1TotalIntensity { get { return Peptide.MS1TotalIntensity; } }

        public bool HasNotes { get { return !string.IsNullOrEmpty(Notes); } }

        public ObservableCollection<RunResultFlagsViewModel> Flags
        {
            get;
        }

        /// <summary>
        /// Adds up the Impact of every flag group and gives 0 when there are no groups.
        /// </summary>
        public int TotalFlagImpact
        {
            get { return Flags.Count == 0 ? 0 : Flags.Sum(flag => flag.Impact); }
        }

        public string Notes
        {
            get { return Peptide.Notes; }
            // The old and new values are captured in the closures so that undo restores exactly
            // the text that was replaced. Assigning the same text again publishes nothing.
            set
            {
                var oldValue = Peptide.Notes;
                var newValue = value;
                if (oldValue == newValue)
                {
                    return;
                }
                _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new SelvaTor.Core.UndoableCommand(
                    () => // Execute action
                    {
                        Peptide.Notes = newValue;
                        // HasNotes is derived from Notes, so it must be re-announced whenever
                        // Notes changes, in both directions.
                        NotifyPropertyChanged(() => Notes);
                        NotifyPropertyChanged(() => HasNotes);
                    },
                    () => // Undo action
                    {
                        Peptide.Notes = oldValue;
                        NotifyPropertyChanged(() => Notes);
                        NotifyPropertyChanged(() => HasNotes);
                    }));
            }
        }

        /// <summary>
        /// Must run after the Result's run and deuteration data for this peptide change, because
        /// all derived values here are snapshots.
        /// </summary>
        public void Update()
        {
            UpdateFlags();

            UpdateDecision();

            AvgRTAdjustment = Result.PeptideRunResultMap[Peptide.Id].Average(rr => (rr.StartRt + rr.StopRt) / 2 - Peptide.RetentionTime);
            AvgObservedRT = Result.PeptideRunResultMap[Peptide.Id].Average(rr => (rr.StartRt + rr.StopRt) / 2);

            // An empty property name tells bindings that every property changed, which also
            // refreshes Decision and the averages.
            NotifyPropertyChanged(string.Empty);
        }

        private void UpdateFlags()
        {
            // If either map has no entry for this peptide, the method returns before Flags is
            // cleared, so the previous groups stay in place.
            if (!Result.PeptideRunResultMap.TryGetValue(Peptide.Id, out var runResults)) return;
            if (!Result.DeuterationResultsMap.TryGetValue(Peptide.Id, out var deutResults)) return;

            // Groups run results by flag. Run-level flags add the run itself, while
            // deuteration-level flags add every replicate run behind that deuteration result. A
            // run can therefore appear twice under one flag when it carries the flag itself and a
            // deuteration result does too.
            Dictionary<AssessmentFlag, List<RunResult>> flags = new Dictionary<AssessmentFlag, List<RunResult>>();
            foreach (var runResult in runResults)
            {
                foreach (var flag in runResult.AssessmentFlags)
                {
                    if (!flags.TryGetValue(flag, out var rrList))
                    {
                        rrList = new List<RunResult>();
                        flags.Add(flag, rrList);
                    }
                    rrList.Add(runResult);
                }
            }
            foreach (var deutResult in deutResults)
            {
                foreach (var flag in deutResult.AssessmentFlags)
                {
                    if (!flags.TryGetValue(flag, out var rrList))
                    {
                        rrList = new List<RunResult>();
                        flags.Add(flag, rrList);
                    }
                    foreach (var runResult in deutResult.ReplicateResults)
                    {
                        rrList.Add(runResult);
                    }
                }
            }
            var models = new List<RunResultFlagsViewModel>();
            foreach (var flag in flags.Keys)
            {
                // Runs within a group are ordered by labeling name, then protein state name, then
                // file name.
                var rrList = flags[flag].OrderBy(item => item.Run.Labeling.Name).ThenBy(item => item.Run.ProteinState.Name).ThenBy(item => item.Run.FileName).ToList();
                var model = new RunResultFlagsViewModel(Peptide, flag, rrList, _eventAggregator);
                models.Add(model);
            }

            Flags.Clear();
            // Groups are listed with the highest flag impact first.
            Flags.AddRange(models.OrderByDescending(item => item.Flag.Impact));
            NotifyPropertyChanged(() => TotalFlagImpact);
        }

        private void UpdateDecision()
        {
            var rrList = this.Result.PeptideRunResultMap[this.Peptide.Id];
            var deutList = this.Result.DeuterationResultsMap[this.Peptide.Id];

            // A peptide passes only when no run result and no deuteration result has a Major or
            // Critical flag. Minor impacts never fail it.
            var passRunResults = !rrList.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Major || flag.Impact == AssessmentFlagImpact.Critical);
            var passComparisonResults = !deutList.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Major || flag.Impact == AssessmentFlagImpact.Critical);

            Decision = passRunResults && passComparisonResults;
        }
    }
}
