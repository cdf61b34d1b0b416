/*
 * Builds the protein list rows from a result published through the event aggregator. Each newly
 * received result, handled on the UI thread, clears and refills the collection. Peptides that have
 * run results, and no Major or Critical assessment flags, are grouped by their protein. Each
 * protein then gets a wrapper holding its peptides and an intensity taken from its most intense
 * peptides. Because the collection is observable, a bound list sees each row as it is added.
 */
namespace HXApp.Modules.Results.Views
{
    using HXApp.Core.Domain;
    using HXApp.Core.Events;
    using HXApp.Core.Processing;
    using SelvaTor.Core;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.Collections.ObjectModel;
    using System.Collections;
    using ObriRia.Core.Domain;
    using System.Linq;

    [Export]
    public class ProteinRunResultsViewModel : ViewModelBase
    {
        [ImportingConstructor]
        public ProteinRunResultsViewModel(IEventAggregator eventAggregator)
        {
            this.ProteinResults = new ObservableCollection<ProteinResultWrapper>();
            // The filter drops events carrying the result already shown, so republishing it does
            // not rebuild the list; false means the aggregator holds only a weak reference to this
            // handler.
            eventAggregator.GetEvent<ViewResultEvent>().Subscribe(OnViewResult, ThreadOption.UIThread, false, (result) => result != this.Result);
        }

        public ObservableCollection<ProteinResultWrapper> ProteinResults { get; private set; }
        public Result Result { get; private set; }

        private void FilterRunResults()
        {
            // The list is cleared first, so a null result leaves it empty.
            ProteinResults.Clear();
            if (this.Result == null) return;

            Dictionary<Protein, HashSet<Peptide>> proteinPeptideMap = new Dictionary<Protein, HashSet<Peptide>>();

            foreach (Peptide peptide in this.Result.Experiment.Peptides.PeptideCollection)
            {
                if (this.Result.PeptideRunResultMap.ContainsKey(peptide.Id))
                {
                    IList<RunResult> runResults = this.Result.PeptideRunResultMap[peptide.Id];
                    // A peptide found in the run map is read from the deuteration map by indexer
                    // as well, so both maps must hold its id.
                    IList<DeuterationResult> deuterationResults = this.Result.DeuterationResultsMap[peptide.Id];

                    // A peptide passes only if no flag on any of its run or deuteration results is
                    // Major or Critical; lower impacts pass, and so do empty lists.
                    bool noRunFlags = !runResults.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Major || flag.Impact == AssessmentFlagImpact.Critical);
                    bool noDeutFlags = !deuterationResults.SelectMany(rr => rr.AssessmentFlags).Any(flag => flag.Impact == AssessmentFlagImpact.Major || flag.Impact == AssessmentFlagImpact.Critical);

                    // Only create a result if it makes it to the uptake table; a peptide of no
                    // protein has no protein row to join.
                    if (noRunFlags && noDeutFlags && peptide.Protein != null)
                    {
                        HashSet<Peptide> peptides;
                        // Groups passing peptides by protein; the set keeps a peptide from being
                        // counted twice for one protein.
                        if (!proteinPeptideMap.TryGetValue(peptide.Protein, out peptides))
                        {
                            peptides = new HashSet<Peptide>();
                            proteinPeptideMap.Add(peptide.Protein, peptides);
                        }

                        peptides.Add(peptide);
                    }
                }
            }

            // Now let's create protein results for each protein
            foreach (KeyValuePair<Protein, HashSet<Peptide>> pair in proteinPeptideMap)
            {
                Protein protein = pair.Key;
                HashSet<Peptide> peptides = pair.Value;

                Dictionary<int, double>
                    peptideIntensityMapping = new Dictionary<int, double>();
                foreach (Peptide peptide in peptides)
                {
                    // A run's intensity is the sum over its observed isotopic profile; runs
                    // without a profile are skipped and the others averaged, so sums of 100 and
                    // 300 give 200.
                    double rawPeptideIntensity = this.Result.PeptideRunResultMap[peptide.Id].Where(rr => rr.ObservedIsotopicProfile != null).Average(rr => rr.ObservedIsotopicProfile.Sum(p => p.Intensity));
                    peptideIntensityMapping.Add(peptide.Id, rawPeptideIntensity);
                }

                // Average the three most intense peptides
                var normalizedPeptideIntensityMapping = peptideIntensityMapping.Values.OrderByDescending(val => val).Take(3).Average();

                ProteinResultWrapper proteinResultWrapper = new ProteinResultWrapper(protein, peptides, normalizedPeptideIntensityMapping);
                this.ProteinResults.Add(proteinResultWrapper);
            }
        }

        private void OnViewResult(Result obj)
        {
            // Result is stored before filtering because FilterRunResults reads it and the
            // subscription filter compares against it.
            this.Result = obj;
            this.FilterRunResults();
        }
    }
}
