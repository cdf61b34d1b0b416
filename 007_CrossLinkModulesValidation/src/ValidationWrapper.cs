/*
 * Presents one cross-link run result as a view model for grids and detail views, exposing its
 * values (often rounded to two places) and turning edits into changes of the underlying RunResult.
 * Edits to decision status, notes, retention time, fragment RT and fragment removal are published
 * as undoable commands through the event aggregator instead of being applied here, while
 * ElutionWidth and ShowTheoreticalValues are written directly. Assigning RelevantResults derives
 * ComplementaryResults and FilteredResults, and toggling a type selector rebuilds them from a
 * copy. Changes go outward through UpdateEvent, ReprocessingEvent and CrossLinkSiteSelectedEvent.
 * The theoretical-values switch is static and shared by all instances.
 */
namespace CrossLink.Modules.Validation
{
    using CrossLink.Core.Domain;
    using CrossLink.Core.Helpers;
    using SelvaTor.Core;
    using SelvaTor.Core.Domain;
    using SelvaTor.Core.Events;
    using Microsoft.Practices.Prism.PubSubEvents;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Media;

    [DefaultValue("Name")]
    public class ValidationWrapper : ViewModelBase
    {
        /// <summary>
        /// Set through ComparisonPartner, except that fragment RT changes clear it directly through
        /// this field.
        /// </summary>
        private ValidationWrapper _comparisonPartner;
        private CrossLinkSiteWrapper _selectedCrossLinkSite;
        /// <summary>
        /// Lazily built by CrossLinkSites on first read and kept afterwards.
        /// </summary>
        private List<CrossLinkSiteWrapper> _crossLinkSites;
        private readonly IEventAggregator _eventAggregator;
        private ObservableCollection<ValidationWrapper> _relevantCollection;
        private ObservableCollection<ValidationWrapper> _filteredCollection;
        private ObservableCollection<ValidationWrapper> _complementaryCollection;
        /// <summary>
        /// Built once in the constructor and never replaced.
        /// </summary>
        private SolidColorBrush _colour;
        /// <summary>
        /// Starts as the same list instance RunResult holds, so additions made here also appear in
        /// RunResult.FragmentRetentionTimes.
        /// </summary>
        private List<double> _fragmentRTs;
        /// <summary>
        /// Static, so one value is shared by every wrapper.
        /// </summary>
        private static bool showTheoreticalValues = true;

        public ValidationWrapper(RunResult runResult, Result result, Color colour, IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            // The incoming alpha channel is dropped: the brush is always opaque (alpha 255,
            // opacity 1).
            _colour = new SolidColorBrush(Color.FromArgb(255, colour.R, colour.G, colour.B)) { Opacity = 1.0f };
            _fragmentRTs = runResult.FragmentRetentionTimes ?? new List<double>();
            _relevantCollection = new ObservableCollection<ValidationWrapper>();
            _complementaryCollection = new ObservableCollection<ValidationWrapper>();
            _filteredCollection = new ObservableCollection<ValidationWrapper>();
            // A non-empty list is kept as it is; an empty or null one ends up holding just
            // BestFragmentRT, so later readers see at least one entry.
            if (_fragmentRTs.Count < 1)
            {
                _fragmentRTs.Add(runResult.BestFragmentRT);
            }
            RunResult = runResult;
            Result = result;

            // One selector per CrossLinkType value, each constructed with true and wired to
            // OnFilterSelectionChanged, so toggling any of them rebuilds FilteredResults.
            FilterSelectors = new Dictionary<CrossLinkType, CrossLinkTypeSelectorViewModel>();
            foreach (CrossLinkType t in Enum.GetValues(typeof(CrossLinkType)))
            {
                FilterSelectors.Add(t, new CrossLinkTypeSelectorViewModel(t, true) { SelectionChanged = OnFilterSelectionChanged });
            }
        }

        [Browsable(false)]
        public EventHandler UpdateEvent { get; set; }

        [Browsable(false)]
        public EventHandler ReprocessingEvent { get; set; }

        [Browsable(false)]
        public EventHandler CrossLinkSiteSelectedEvent { get; set; }

        [ReadOnly(true)]
        public string Name => "Cross-Link";

        [Browsable(false)]
        public Result Result { get; private set; }

        [Browsable(false)]
        public RunResult RunResult { get; }

        [Browsable(false)]
        public double IndexedRT => Math.Round(RunResult.IndexedRT, 2);

        [Browsable(false)]
        public ObservableCollection<ValidationWrapper> RelevantResults
        {
            get
            {
                return _relevantCollection;
            }

            // Rebuilds all three collections in place, keeping their instances so bound views keep
            // observing them. Clearing comes first, so passing _relevantCollection itself would
            // enumerate an already emptied collection; OnFilterSelectionChanged passes a copy for
            // that reason.
            internal set
            {
                _relevantCollection.Clear();
                foreach (ValidationWrapper item in value)
                    RelevantResults.Add(item);
                NotifyPropertyChanged(() => RelevantResults);

                _complementaryCollection.Clear();
                // Complementary results share this result's modified peptide pair key (called with
                // true), exclude this wrapper, and are ordered by BestFragmentRT ascending.
                foreach (ValidationWrapper comparisonResult in RelevantResults.Where(rr => rr != this && rr.RunResult.LinkedPeptide.ModifiedPeptidePairKey(true) == this.RunResult.LinkedPeptide.ModifiedPeptidePairKey(true)).OrderBy(x => x.RunResult.BestFragmentRT))
                    _complementaryCollection.Add(comparisonResult);
                NotifyPropertyChanged(() => ComplementaryResults);

                var comparisonResults = new List<ValidationWrapper>();
                if (RelevantResults != null && RelevantResults.Any())
                {
                    // Candidates must have a different pair key, a mass within 7 of this one, and
                    // the same fragment scan number or an exactly equal BestFragmentRT. The two
                    // asymmetric bounds together give an open window of plus or minus 7: with this
                    // mass 1000, an item at 1006 passes through the second clause (997 < 1006 <
                    // 1007), while 1008 fails both.
                    var parentResults = RelevantResults.Where(item => (this != item) && (RunResult.LinkedPeptide.ModifiedPeptidePairKey(true) != item.RunResult.LinkedPeptide.ModifiedPeptidePairKey(true)) && (RunResult.LinkedPeptide.MonoIsotopicMass > item.RunResult.LinkedPeptide.MonoIsotopicMass - 3 && RunResult.LinkedPeptide.MonoIsotopicMass < item.RunResult.LinkedPeptide.MonoIsotopicMass + 7 || item.RunResult.LinkedPeptide.MonoIsotopicMass > RunResult.LinkedPeptide.MonoIsotopicMass - 3 && item.RunResult.LinkedPeptide.MonoIsotopicMass < RunResult.LinkedPeptide.MonoIsotopicMass + 7) && (item.RunResult.SelectedFragmentScanNumber == RunResult.SelectedFragmentScanNumber || item.RunResult.BestFragmentRT == RunResult.BestFragmentRT)).ToList();
                    // Keeps only candidates whose type has a selected filter; with every selector
                    // off, this adds nothing.
                    comparisonResults.AddRange(parentResults.Where(item => FilterSelectors.Keys.Where(type => FilterSelectors[type].IsSelected).Contains(item.RunResult.LinkedPeptide.Type)));
                }

                // Candidates come first by descending Score, then the complementary results, also
                // by descending Score and not filtered by type. The two groups cannot overlap,
                // because candidates must differ in pair key and complementary ones must match it.
                comparisonResults = comparisonResults.OrderByDescending(item => item.Score).ToList();
                if (ComplementaryResults != null)
                    comparisonResults.AddRange(ComplementaryResults.OrderByDescending(item => item.Score));

                _filteredCollection.Clear();
                foreach (ValidationWrapper item in comparisonResults)
                    _filteredCollection.Add(item);
                NotifyPropertyChanged(() => FilteredResults);
            }
        }

        [Browsable(false)]
        public ObservableCollection<ValidationWrapper> ComplementaryResults
        {
            get
            {
                return _complementaryCollection;
            }

            // Replaces the contents only; FilteredResults is not recomputed here.
            internal set
            {
                _complementaryCollection.Clear();
                foreach (ValidationWrapper item in value)
                    _complementaryCollection.Add(item);
                NotifyPropertyChanged(() => ComplementaryResults);
            }
        }

        [Browsable(false)]
        public IDictionary<CrossLinkType, CrossLinkTypeSelectorViewModel> FilterSelectors { get; }

        [Browsable(false)]
        public IEnumerable<CrossLinkTypeSelectorViewModel> Filters => FilterSelectors.Values;

        [Browsable(false)]
        public ObservableCollection<ValidationWrapper> FilteredResults
        {
            get
            {
                return _filteredCollection;
            }

            // Replaces the contents only, without applying the type filter or ordering.
            internal set
            {
                _filteredCollection.Clear();
                foreach (ValidationWrapper item in value)
                    _filteredCollection.Add(item);
                NotifyPropertyChanged(() => FilteredResults);
            }
        }

        [Browsable(false)]
        public SolidColorBrush Colour => _colour;

        [Browsable(false)]
        public ValidationWrapper ComparisonPartner
        {
            get
            {
                return _comparisonPartner;
            }

            // A non-null partner that is not yet reprocessed is asked to reprocess before this
            // wrapper raises its own update event.
            set
            {
                _comparisonPartner = value;
                NotifyPropertyChanged(() => ComparisonPartner);
                if (_comparisonPartner != null && !_comparisonPartner.RunResult.IsReprocessed)
                    _comparisonPartner.RaiseReprocessingEvent();
                RaiseUpdateEvent();
            }
        }

        [Category("Score")]
        [DisplayName("Identification Score")]
        public double IdentificationScore => Math.Round(RunResult.BestSiteScore, 2);

        [Category("Common")]
        [DisplayName("Accept")]
        public RunResultDecisionStatus DecisionStatus
        {
            get
            {
                return RunResult.DecisionStatus;
            }

            // The manual-decision flag is set before the comparison and outside the command, so
            // even assigning the current status marks it as manually set, and undo does not clear
            // the flag.
            set
            {
                RunResultDecisionStatus oldValue = RunResult.DecisionStatus;
                RunResultDecisionStatus newValue = value;
                RunResult.IsDecisionStatusManuallySet = true;

                if (oldValue != newValue)
                {
                    // Only the command is published; RunResult changes when the do or undo action
                    // runs, and both actions notify DecisionStatus and raise UpdateEvent.
                    _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(() => { RunResult.DecisionStatus = newValue; NotifyPropertyChanged(() => DecisionStatus); RaiseUpdateEvent(); }, () => { RunResult.DecisionStatus = oldValue; NotifyPropertyChanged(() => DecisionStatus); RaiseUpdateEvent(); }));
                }
            }
        }

        [Category("Common")]
        [DisplayName("Type")]
        [ReadOnly(true)]
        public CrossLinkType Type => RunResult.LinkedPeptide.Type;

        [Browsable(false)]
        public bool HasNotes => !string.IsNullOrEmpty(Notes);

        [Category("Common")]
        [DisplayName("Notes")]
        public string Notes
        {
            get
            {
                return RunResult.Notes;
            }

            set
            {
                string oldValue = RunResult.Notes;
                string newValue = value;

                if (oldValue != newValue)
                {
                    // Both actions also notify HasNotes, since it is derived from Notes.
                    _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(() => { RunResult.Notes = newValue; NotifyPropertyChanged(() => Notes); NotifyPropertyChanged(() => HasNotes); }, () => { RunResult.Notes = oldValue; NotifyPropertyChanged(() => Notes); NotifyPropertyChanged(() => HasNotes); }));
                }
            }
        }

        /// <summary>
        /// Returns 0 when there is no alpha peptide.
        /// </summary>
        [Browsable(false)]
        public int AlphaStart => RunResult.LinkedPeptide.AlphaPeptide?.AminoAcidStart ?? 0;

        [Browsable(false)]
        public string AlphaStartStop
        {
            get
            {
                // Formats as start-stop, for example 12-20, or an empty string without an alpha
                // peptide.
                return RunResult.LinkedPeptide.AlphaPeptide != null ? RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStart + "-" + RunResult.LinkedPeptide.AlphaPeptide.AminoAcidStop : string.Empty;
            }
        }

        /// <summary>
        /// Returns 0 when there is no beta peptide, as for a result with a single peptide.
        /// </summary>
        [Browsable(false)]
        public int BetaStart => RunResult.LinkedPeptide.BetaPeptide?.AminoAcidStart ?? 0;

        [Browsable(false)]
        public string BetaStartStop
        {
            get
            {
                return RunResult.LinkedPeptide.BetaPeptide != null ? RunResult.LinkedPeptide.BetaPeptide.AminoAcidStart + "-" + RunResult.LinkedPeptide.BetaPeptide.AminoAcidStop : string.Empty;
            }
        }

        [Category("MS")]
        [DisplayName("RT")]
        public double RetentionTime
        {
            get
            {
                return Math.Round(RunResult.RT, 2);
            }

            set
            {
                // The comparison uses the unrounded RT, and undo restores it.
                double oldValue = RunResult.RT;
                double newValue = value;
                if (oldValue != newValue)
                {
                    // Both do and undo raise reprocessing, which also notifies every property and
                    // raises UpdateEvent.
                    _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(() => { RunResult.RT = newValue; NotifyPropertyChanged(() => RetentionTime); RaiseReprocessingEvent(); }, () => { RunResult.RT = oldValue; NotifyPropertyChanged(() => RetentionTime); RaiseReprocessingEvent(); }));
                }
            }
        }

        [Category("MS")]
        [DisplayName("Monoisotopic m/z")]
        [ReadOnly(true)]
        public double MonoIsotopicMass => Math.Round(RunResult.LinkedPeptide.MonoIsotopicMass, 5);

        [Category("MS")]
        [DisplayName("z")]
        [ReadOnly(true)]
        public double Charge => RunResult.LinkedPeptide.Charge;

        [Category("MS")]
        [DisplayName("Elution Width")]
        public double ElutionWidth
        {
            get
            {
                // A stored width of 0 falls back to the elution range: StartRT 10.2 and EndRT 10.9
                // display as 0.7. Setting the width back to 0 therefore shows the range again.
                return RunResult.ElutionWidth == 0 ? Math.Round(RunResult.EndRT - RunResult.StartRT, 2) : Math.Round(RunResult.ElutionWidth, 2);
            }

            // Not undoable: the value is written straight to RunResult and reprocessing follows at
            // once.
            set
            {
                RunResult.ElutionWidth = value;
                NotifyPropertyChanged(() => ElutionWidth);
                RaiseReprocessingEvent();
            }
        }

        [Category("MS/MS")]
        [DisplayName("Fragment RT")]
        public double BestFragmentRetentionTime
        {
            get
            {
                return Math.Round(RunResult.BestFragmentRT, 2);
            }

            set
            {
                double oldValue = RunResult.BestFragmentRT;
                double newValue = value;
                if (oldValue != newValue)
                {
                    // Both actions clear the partner through the field, so the ComparisonPartner
                    // setter's partner reprocessing is skipped; the reprocessing raised afterwards
                    // still notifies all properties and raises UpdateEvent.
                    _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(() =>
                    {
                        RunResult.BestFragmentRT = newValue;
                        NotifyPropertyChanged(() => BestFragmentRetentionTime);
                        NotifyPropertyChanged(() => FilteredResults);
                        NotifyPropertyChanged(() => CrossLinkSites);
                        NotifyPropertyChanged(() => BestCrossLinkSite);
                        _comparisonPartner = null;
                        RaiseReprocessingEvent();
                    }, () =>
                    {
                        RunResult.BestFragmentRT = oldValue;
                        NotifyPropertyChanged(() => BestFragmentRetentionTime);
                        NotifyPropertyChanged(() => FilteredResults);
                        NotifyPropertyChanged(() => CrossLinkSites);
                        NotifyPropertyChanged(() => BestCrossLinkSite);
                        _comparisonPartner = null;
                        RaiseReprocessingEvent();
                    }));
                }
            }
        }

        [Category("MS/MS")]
        [DisplayName("Fragment Scan #")]
        public int SelectedFragmentScanNumber => RunResult.SelectedFragmentScanNumber;

        [Browsable(false)]
        public List<double> FragmentRetentionTimes
        {
            get
            {
                return _fragmentRTs;
            }

            // Replaces the list without the constructor's guarantee of at least one entry.
            internal set
            {
                _fragmentRTs = value;
                NotifyPropertyChanged(() => FragmentRetentionTimes);
            }
        }

        [Category("Common")]
        [DisplayName("Show Theoretical Values")]
        public bool ShowTheoreticalValues
        {
            get
            {
                return showTheoreticalValues;
            }

            // The static field changes for every wrapper, but only this instance raises the
            // notification and the update event.
            set
            {
                showTheoreticalValues = value;
                NotifyPropertyChanged(() => ShowTheoreticalValues);
                RaiseUpdateEvent();
            }
        }

        [Browsable(false)]
        public CrossLinkSiteWrapper BestCrossLinkSite
        {
            get
            {
                return _selectedCrossLinkSite;
            }

            // A null site still notifies and raises UpdateEvent but skips
            // CrossLinkSiteSelectedEvent. A non-null one passes its Site as the sender, with null
            // event arguments.
            set
            {
                _selectedCrossLinkSite = value;
                NotifyPropertyChanged(() => BestCrossLinkSite);
                RaiseUpdateEvent();
                if (_selectedCrossLinkSite != null)
                {
                    this.CrossLinkSiteSelectedEvent?.Invoke(_selectedCrossLinkSite.Site, null);
                }
            }
        }

        [Browsable(false)]
        public ObriRia.Core.Domain.Peptide AlphaPeptide => RunResult.LinkedPeptide.AlphaPeptide;

        [Browsable(false)]
        public ObriRia.Core.Domain.Peptide BetaPeptide => RunResult.LinkedPeptide.BetaPeptide;

        [Browsable(false)]
        public string AlphaPeptideSequence => RunResult.LinkedPeptide.AlphaPeptide?.Sequence;

        [Browsable(false)]
        public string BetaPeptideSequence => RunResult.LinkedPeptide.BetaPeptide?.Sequence;

        [Browsable(false)]
        public string AlphaPeptideSequenceAttributed => SequenceModificationsHelper.HighlightAminoAcidModifications(RunResult.LinkedPeptide.AlphaPeptide);

        [Browsable(false)]
        public string BetaPeptideSequenceAttributed => SequenceModificationsHelper.HighlightAminoAcidModifications(RunResult.LinkedPeptide.BetaPeptide);

        /// <summary>
        /// Item1 is a one-based residue position, hence the minus one when indexing the sequence:
        /// position 4 in PEPKTIDE gives K4 followed by the modification title. A missing peptide or
        /// site list yields an empty list.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<string> AlphaPeptideModificationSites => RunResult.LinkedPeptide.AlphaPeptide?.ElementalModificationSites?.Select(item => $"{RunResult.LinkedPeptide.AlphaPeptide.Sequence[item.Item1 - 1]}{item.Item1} : {item.Item2.Title}") ?? new List<string>();

        [Browsable(false)]
        public IEnumerable<string> BetaPeptideModificationSites => RunResult.LinkedPeptide.BetaPeptide?.ElementalModificationSites?.Select(item => $"{RunResult.LinkedPeptide.BetaPeptide.Sequence[item.Item1 - 1]}{item.Item1} : {item.Item2.Title}") ?? new List<string>();

        [Browsable(false)]
        public IEnumerable<CrossLinkSiteWrapper> CrossLinkSites
        {
            get
            {
                if (_crossLinkSites == null)
                    _crossLinkSites = RunResult.CrossLinkSites.Select(site => new CrossLinkSiteWrapper(site)).OrderByDescending(site => site.SiteScore).ToList();
                return _crossLinkSites;
            }
        }

        /// <summary>
        /// Ordered by ascending Impact; a null flag list yields an empty sequence.
        /// </summary>
        [Browsable(false)]
        public IEnumerable<AssessmentFlag> AssessmentFlags => RunResult.AssessmentFlags == null ? (IEnumerable<AssessmentFlag>)new List<AssessmentFlag>() : RunResult.AssessmentFlags.OrderBy(item => item.Impact);

        /// <summary>
        /// Fragments per residue over both peptides: 12 fragments with alpha length 10 and beta
        /// length 14 give 0.5. Without a beta peptide only the alpha length counts.
        /// </summary>
        [Browsable(false)]
        public double NormalizedFragmentCount => (double)RunResult.SelectedCrossLinkFragments.Count / (RunResult.LinkedPeptide.AlphaPeptide.Sequence.Length + (RunResult.LinkedPeptide.BetaPeptide?.Sequence.Length ?? 0));

        [Browsable(false)]
        public double PercentIntensity => RunResult.PercentIntensity;

        [Browsable(false)]
        public double Score => RunResult.Score;

        /// <summary>
        /// The weaker of the alpha and beta scores.
        /// </summary>
        [Browsable(false)]
        public double WorstEScore => Math.Min(RunResult.AlphaScore, RunResult.BetaScore);

        [Browsable(false)]
        public double AlphaScore => RunResult.AlphaScore;

        [Browsable(false)]
        public double BetaScore => RunResult.BetaScore;

        [Browsable(false)]
        public double RelativeShareScore => RunResult.RelativeShareScore;

        [Browsable(false)]
        public double QValue => RunResult.Q;

        [Browsable(false)]
        public double SpectrumSimilarity => RunResult.SpectrumSimilarity;

        /// <summary>
        /// Smaller score over larger: alpha 30 and beta 60 give 0.5, equal scores give 1.
        /// </summary>
        [Browsable(false)]
        public double ScoreAlphaBetaRatio => Math.Min(AlphaScore, BetaScore) / Math.Max(AlphaScore, BetaScore);

        [Browsable(false)]
        public double ProbablisticScore => RunResult.ProbabilisticScore;

        [Browsable(false)]
        public double ProbablisticScoreAlpha => RunResult.ProbabilisticScoreAlpha;

        [Browsable(false)]
        public double ProbablisticScoreBeta => RunResult.ProbabilisticScoreBeta;

        /// <summary>
        /// Same min-over-max ratio as ScoreAlphaBetaRatio, applied to the probabilistic alpha and
        /// beta scores.
        /// </summary>
        [Browsable(false)]
        public double ProbablistincScoreAlphaBetaRatio => Math.Min(ProbablisticScoreAlpha, ProbablisticScoreBeta) / Math.Max(ProbablisticScoreAlpha, ProbablisticScoreBeta);

        /// <summary>
        /// True only for the plain cross-linked type and the cross-linked plus dead-end type.
        /// </summary>
        [Browsable(false)]
        public bool IsCrossLinked => Type == CrossLinkType.CrossLinked || Type == CrossLinkType.CrossLinkedPlusDeadEnd;

        [Browsable(false)]
        [ReadOnly(true)]
        public string MassModificationName => RunResult.LinkedPeptide.MassModificationsStringRepresentation;

        [Browsable(false)]
        [ReadOnly(true)]
        public string AlphaProteinName => RunResult.LinkedPeptide.AlphaPeptide.Protein != null ? RunResult.LinkedPeptide.AlphaPeptide.Protein.Name : string.Empty;

        [Browsable(false)]
        [ReadOnly(true)]
        public string BetaProteinName => RunResult.LinkedPeptide.BetaPeptide?.Protein != null ? RunResult.LinkedPeptide.BetaPeptide.Protein.Name : string.Empty;

        [Browsable(false)]
        public Nullable<bool> InterProteinStatus => RunResult.InterProteinStatus;

        /// <summary>
        /// A null fragment does nothing. The cached peak is read before the command is published,
        /// so undo can put both the fragment and its peak back.
        /// </summary>
        public void RemoveFragment(CrossLinkFragment fragment)
        {
            if (fragment != null)
            {
                MSPeak peaks = RunResult.CachedFragmentMonoisotopicPeaks[fragment];
                _eventAggregator.GetEvent<ExecuteUndoableCommandEvent>().Publish(new UndoableCommand(() =>
                {
                    // The fragment and its cached peak are removed together, keeping the list and
                    // the cache in step; undo adds both back in the same way.
                    RunResult.SelectedCrossLinkFragments.Remove(fragment);
                    RunResult.CachedFragmentMonoisotopicPeaks.Remove(fragment);
                    NotifyPropertyChanged(() => CrossLinkSites);
                    NotifyPropertyChanged(() => BestCrossLinkSite);
                    RaiseReprocessingEvent();
                }, () =>
                {
                    RunResult.SelectedCrossLinkFragments.Add(fragment);
                    RunResult.CachedFragmentMonoisotopicPeaks.Add(fragment, peaks);
                    NotifyPropertyChanged(() => CrossLinkSites);
                    NotifyPropertyChanged(() => BestCrossLinkSite);
                    RaiseReprocessingEvent();
                }));
            }
        }

        /// <summary>
        /// Order matters: listeners reprocess first, then an empty property name is passed, which
        /// by the PropertyChanged convention marks every property as changed, and UpdateEvent is
        /// raised last.
        /// </summary>
        protected void RaiseReprocessingEvent()
        {
            ReprocessingEvent?.Invoke(this, null);
            NotifyPropertyChanged(string.Empty);
            RaiseUpdateEvent();
        }

        protected void RaiseUpdateEvent()
        {
            UpdateEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Called by every type selector when its selection changes.
        /// </summary>
        private void OnFilterSelectionChanged(object sender, EventArgs e)
        {
            // Reassigning a copy of RelevantResults recomputes the filtered collection and
            // raises its change notification.
            RelevantResults = new ObservableCollection<ValidationWrapper>(RelevantResults);
        }
    }
}
