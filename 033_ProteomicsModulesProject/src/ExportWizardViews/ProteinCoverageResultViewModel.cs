/*
 * Gives the UI one protein's coverage figures and opens a single sequence coverage window bound to
 * this object. Name, Length and Sequence are all read from Protein, so setting Protein raises
 * change notices for them as well. The View command creates the window the first time. After that
 * it brings the existing window forward until the window calls WindowClosed, which clears the
 * reference so that the next View builds a new window.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.Commands;
using SelvaTor.Core;
using ObriRia.Core.Domain;
using ObriRia.UI.Controls;
using Range = SelvaTor.Core.Range;

namespace Proteomics.Modules.Project.ExportWizardViews
{
    public class ProteinCoverageResultViewModel : ViewModelBase
    {
        private Protein _protein;
        private IList<Range> _coverageRanges;
        private double _percentCoverage;
        private double _averagePeptideLength;
        private double _averageRedundancy;

        public ProteinCoverageResultViewModel(Protein protein, double percentCoverage)
        {
            _protein = protein;
            _percentCoverage = percentCoverage;
            PeptideSequences = new ObservableCollection<ISequenceFragment>();
            // The command has no can-execute check, so View is always available.
            View = new DelegateCommand(OnView);
        }

        public DelegateCommand View { get; }
        public ObservableCollection<ISequenceFragment> PeptideSequences { get; }

        public Protein Protein
        {
            get => _protein;
            set
            {
                _protein = value;
                // The derived properties have no setters, so they only refresh in the UI through
                // these extra notices.
                NotifyPropertyChanged(() => Protein);
                NotifyPropertyChanged(() => Name);
                NotifyPropertyChanged(() => Length);
                NotifyPropertyChanged(() => Sequence);
            }
        }

        public double PercentCoverage
        {
            get => _percentCoverage;
            set
            {
                _percentCoverage = value;
                NotifyPropertyChanged(() => PercentCoverage);
            }
        }

        public double AveragePeptideLength
        {
            get => _averagePeptideLength;
            set
            {
                _averagePeptideLength = value;
                NotifyPropertyChanged(() => AveragePeptideLength);
            }
        }

        public double AverageRedundancy
        {
            get => _averageRedundancy;
            set
            {
                _averageRedundancy = value;
                NotifyPropertyChanged(() => AverageRedundancy);
            }
        }

        public IList<Range> CoverageRanges
        {
            get => _coverageRanges;
            set
            {
                _coverageRanges = value;
                NotifyPropertyChanged(() => CoverageRanges);
            }
        }

        /// <summary>
        /// Unlike Length and Sequence, Name needs Protein to be set, because it reads it without a
        /// null check.
        /// </summary>
        public string Name => Protein.Name;

        public int Length => Protein?.Sequence.Length ?? 0;

        public string Sequence => Protein?.Sequence ?? string.Empty;

        public void WindowClosed()
        {
            Window = null;
        }

        public SequenceCoverageWindow Window { get; set; }

        /// <summary>
        /// Only one window exists per view model at a time. Each new one is kept on top and uses
        /// this object as its DataContext, so its bindings see these properties.
        /// </summary>
        private void OnView()
        {
            if (Window == null)
            {
                Window = new SequenceCoverageWindow();
                Window.DataContext = this;
                Window.Topmost = true;
                Window.Show();
            }
            else
            {
                // Activate alone leaves a minimized window minimized, so its state is put back to
                // Normal so the user can see it.
                Window.Activate();

                if (Window.WindowState == System.Windows.WindowState.Minimized)
                    Window.WindowState = System.Windows.WindowState.Normal;
            }
        }
    }
}
