/*
 * Holds the pre-FDR flagging setting, a minimum count of contiguous fragments, and applies it to a
 * list of run results. AssessRunResults walks the list in parallel. It reports progress and honors
 * cancellation through the supplied BackgroundWorker. It replaces each result's assessment flags
 * with those computed by CrossLinkProcessingUtility.AssessRunResult from the current minimum.
 */
namespace CrossLink.Processing.Steps
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading.Tasks;

    using CrossLink.Core.Domain;
    using SelvaTor.Core.Processing;

    /// <summary>
    /// Definition of the PreFDR (results assessment) step for CrossLink Mass Spec processing workflow.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared), Export, Export(typeof(IProcessingStep))]
    [Description("Pre-FDR estimation assessment settings. These filtering/flagging routines are applied prior to the spectrum match FDR estimation step.")]
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1309:FieldNamesMustNotBeginWithUnderscore", Justification = "Reviewed. Suppression is OK here.")]
    public class RunResultInspector : ProcessingStepBase
    {
        /// <summary>
        /// Backing value for MinContinuousFragments; it starts at 3 and the setter keeps it at 0 or
        /// above.
        /// </summary>
        private int _minContig = 3;

        [Browsable(false)]
        public override string Name { get; set; } = "Flagging Control";

        [Browsable(false)]
        public string Description { get; } = "Pre-FDR estimation filtering settings. These filters are applied prior to the spectrum match FDR estimation step.";

        public override string TooltipMarkdown => $"\r\n*{this.Description}*" +
                   $"\r\n\r\n---" +
                   $"\r\n\r\n### **[Advanced] Minimum Contiguous Fragments:** ###" +
                   $"\r\nThe number of contiguous or sequential fragments. Any results below this value will be flagged.\r\n";

        [PersistentParameter, Category("Assessment and Flagging"), DisplayName("Minimum Contiguous Fragments"), AdvancedProcessingParameter, Browsable(false)]
        public int MinContinuousFragments
        {
            get { return this._minContig; }
            set
            {
                // Negative input is clamped rather than rejected, so a setting of -2 is stored and
                // read back as 0.
                if (value < 0)
                {
                    this._minContig = 0;
                    return;
                }

                this._minContig = value;
            }
        }

        public override PersistedProcessingStep BuildSerializableParameterList()
        {
            return new PersistedProcessingStep(this, false);
        }

        /// <summary>
        /// Changes the results in place and returns the same list that was passed in;
        /// includeInnerFrags is passed straight through to the per-result assessment.
        /// </summary>
        public IList<RunResult> AssessRunResults(BackgroundWorker bw, IList<RunResult> runResults, bool includeInnerFrags = true)
        {
            var finish = runResults.Count;
            var prog = 0;

            Parallel.ForEach(runResults, new ParallelOptions() { MaxDegreeOfParallelism = SelvaTor.Core.Performance.GlobalPerformanceSettings.Default.NumberOfLogicalCoresUsable }, (rr, state) =>
            {
                // Once cancellation is requested, state.Stop keeps new iterations from starting
                // and this one returns untouched, so results not yet reached keep whatever flags
                // they had.
                if (bw.CancellationPending)
                {
                    state.Stop();
                    return;
                }

                // Progress is the share of iterations started so far; the 250th of 1000 results
                // reports (250 * 100.0) / 1000 = 25 percent.
                bw.ReportProgress(
                    (int)((++prog * 100.0) / finish),
                    $"Flagging Run Results.. ({prog}/{finish})");

                // Flags are cleared before the new ones are added so repeated runs do not pile up
                // flags; the whole list is passed along with the result being assessed.
                rr.AssessmentFlags.Clear();
                var flags = CrossLinkProcessingUtility.AssessRunResult(bw, rr, runResults, this.MinContinuousFragments, includeInnerFrags);
                rr.AssessmentFlags.AddRange(flags);
            });

            return runResults;
        }
    }
}
