/*
 * Holds the peptide filter settings edited in a dialog, each exposed as a property that raises
 * change notification so the dialog's bindings stay in sync. The class applies no filtering
 * itself.
 */
using System.ComponentModel.Composition;
using System.Windows;
using Microsoft.Practices.Prism.Commands;
using Proteomics.Core.Domain;
using SelvaTor.Core;

namespace Proteomics.Modules.Results.Views
{
    public class 
        FilterPeptidesDialogViewModel : ViewModelBase
    {
        /// <summary>
        /// Defaults when the dialog opens: minimum score 0, at least one transition, a 20 ppm
        /// maximum, and peptide merging on.
        /// </summary>
        private 
            double _minScore;
        private int _minTransitions = 1;
        private double _maxPPM = 20;
        private bool _mergePeptides = true;

        public 
            FilterPeptidesDialogViewModel()
        {
           
        }
        public bool MergePeptides
        {
            get { return _mergePeptides; }
            set
            {
                _mergePeptides = value;
                NotifyPropertyChanged(() => MergePeptides);
            }
        }
        /// <summary>
        /// Setters store any value without range checks and notify even when the value is
        /// unchanged.
        /// </summary>
        public int MinTransitions
        {
            get { return _minTransitions; }
            set
            {
                _minTransitions = value;
                NotifyPropertyChanged(() => MinTransitions);
            }
        }
        public double MinScore
        {
            get { return _minScore; }
            set
            {
                _minScore = value;
                NotifyPropertyChanged(() => MinScore);
            }
        }
        public double MaxPPM
        {
            get { return _maxPPM; }
            set
            {
                _maxPPM = value;
                NotifyPropertyChanged(() => MaxPPM);
            }
        }
    }
}
