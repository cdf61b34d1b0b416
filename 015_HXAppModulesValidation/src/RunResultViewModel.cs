/*
 * Adapts one run result for a property grid. The Category, PropertyOrder, DisplayName and
 * ExpandableObject attributes arrange what the grid shows, and Browsable(false) hides the plumbing
 * members. The retention-time setters write straight into the wrapped run result. The three
 * display switches live only here and ask the views to redraw. Neither kind of edit raises the
 * reprocessing handler; callers do that through RaiseReprocessingEvent, and UpdateBindings then
 * refreshes every binding and tells other listeners through the event aggregator.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using HXApp.Core.Domain;
using HXApp.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace HXApp.Modules.Validation
{
    /// <summary>
    /// One run result as the validation views show and edit it. The views raise
    /// <see cref="ReprocessingEvent"/> after an edit and redraw on <see cref="UpdateDisplayEvent"/>;
    /// the properties pane shows it when it is selected.
    /// </summary>
    public class RunResultViewModel : ViewModelBase
    {
        /// <summary>
        /// May be null; UpdateBindings then only refreshes bindings and publishes nothing.
        /// </summary>
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// The display switches start on and are not stored on the run result, so each new view
        /// model shows all three again.
        /// </summary>
        private bool _showFittedDeuteration = true;
        private bool _showTheoreticalValues = true;
        private bool _showDeuteratedRanges = true;

        public RunResultViewModel(IEventAggregator eventAggregator, RunResult runResult, bool supportsRescuedDeuteration)
        {
            _eventAggregator = eventAggregator;
            RunResult = runResult;
            SupportsRescuedDeuteration = supportsRescuedDeuteration;
            // Starts empty, so a view model not yet linked to its replicates can be iterated
            // without a null check.
            AdjacentReplicates = new List<RunResultViewModel>();
        }

        [Browsable(false)]
        public RunResult RunResult { get; }

        [Browsable(false)]
        public bool SupportsRescuedDeuteration { get; }

        /// <summary>
        /// Handlers set by the owner; they are plain delegates so views can combine and remove
        /// theirs.
        /// </summary>
        [Browsable(false)]
        public EventHandler ReprocessingEvent { get; set; }

        [Browsable(false)]
        public EventHandler UpdateDisplayEvent { get; set; }

        /// <summary>
        /// The other run results of the same peptide and labeling.
        /// </summary>
        [Browsable(false)]
        public IList<RunResultViewModel> AdjacentReplicates { get; set; }

        /// <summary>
        /// The read-only values use null-conditional access, so a missing run or peptide shows as
        /// null or 0 instead of throwing.
        /// </summary>
        [Category("Run")]
        [PropertyOrder(1)]
        public string FileName => RunResult?.Run?.FileName;

        [Category("Peptide")]
        [PropertyOrder(1)]
        public string Sequence => RunResult?.Peptide?.Sequence;

        [Category("Peptide")]
        [PropertyOrder(2)]
        public int Charge => RunResult?.Peptide?.Charge ?? 0;

        [Category("Peptide")]
        [PropertyOrder(3)]
        [DisplayName("Monoisotopic m/z")]
        public double MonoIsotopicMass => RunResult?.Peptide?.MonoIsotopicMass ?? 0;

        [Category("Run")]
        [PropertyOrder(2)]
        [DisplayName("Start RT")]
        public double StartRt
        {
            // Unlike the read-only values, the retention-time accessors dereference RunResult
            // directly and so need a non-null run result.
            get => RunResult.StartRt;
            set
            {
                RunResult.StartRt = value;
                // Only bindings are told here; redrawing and reprocessing are left to whoever made
                // the edit.
                NotifyPropertyChanged(() => StartRt);
            }
        }

        [Category("Run")]
        [PropertyOrder(3)]
        [DisplayName("Stop RT")]
        public double StopRt
        {
            get => RunResult.StopRt;
            set
            {
                RunResult.StopRt = value;
                NotifyPropertyChanged(() => StopRt);
            }
        }

        [Category("Run")]
        [PropertyOrder(4)]
        public double IonMobilityStart => RunResult?.IonMobilityStart ?? 0;

        [Category("Run")]
        [PropertyOrder(5)]
        public double IonMobilityStop => RunResult?.IonMobilityStop ?? 0;

        [Category("Display")]
        [PropertyOrder(1)]
        public bool ShowFittedDeuteration
        {
            get => _showFittedDeuteration;
            set
            {
                _showFittedDeuteration = value;
                NotifyPropertyChanged(() => ShowFittedDeuteration);
                // A display switch changes only what is drawn, so it asks for a redraw and not for
                // reprocessing.
                RaiseUpdateDisplayEvent();
            }
        }

        [Category("Display")]
        [PropertyOrder(2)]
        public bool ShowTheoreticalValues
        {
            get => _showTheoreticalValues;
            set
            {
                _showTheoreticalValues = value;
                NotifyPropertyChanged(() => ShowTheoreticalValues);
                RaiseUpdateDisplayEvent();
            }
        }

        [Category("Display")]
        [PropertyOrder(3)]
        public bool ShowDeuteratedRanges
        {
            get => _showDeuteratedRanges;
            set
            {
                _showDeuteratedRanges = value;
                NotifyPropertyChanged(() => ShowDeuteratedRanges);
                RaiseUpdateDisplayEvent();
            }
        }

        [ExpandableObject]
        [Category("Deuteration")]
        public DeconvolutionInfo Deconvolution => new DeconvolutionInfo(RunResult);

        [ExpandableObject]
        [Category("Deuteration")]
        public EX1Info EX1 => new EX1Info(RunResult);

        public void RaiseReprocessingEvent()
        {
            // With no handler attached this does nothing.
            ReprocessingEvent?.Invoke(this, EventArgs.Empty);
        }

        public void RaiseUpdateDisplayEvent()
        {
            UpdateDisplayEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Tells every binding, and the result views, that the run result's values may have
        /// changed.
        /// </summary>
        public void UpdateBindings()
        {
            // An empty property name tells WPF bindings that every property of this object may
            // have changed.
            NotifyPropertyChanged(string.Empty);
            // The single run result goes out as a one-item list.
            _eventAggregator?.GetEvent<RunResultsUpdated>().Publish(new List<RunResult> { RunResult });
        }

        public override string ToString()
        {
            // Names the item by its run's file name, which is null when the run result or its run
            // is missing.
            return FileName;
        }
    }
}
