/*
 * Presents the MS1 features of one Result as a selectable list of wrappers, broadcasts the
 * selected feature to other views through the event aggregator, and writes the list to a CSV file
 * on request. The constructor copies Result.MS1Features into FeatureResults once and keeps no link
 * to the source, so later changes to the result's feature list do not show up here. Selection
 * leaves this class only through FeatureSelectedEvent. Export reads the wrappers, builds the whole
 * file in memory, then asks the user for a path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.ComponentModel.Composition;
using System.Globalization;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.PubSubEvents;
using Ookii.Dialogs.Wpf;
using Proteomics.Core.Events;
using Proteomics.Core.Domain;
using SelvaTor.Core;

namespace Proteomics.Modules.Results.Views
{
    public class 
        FeatureResultsViewModel : ViewModelBase
    {
        private readonly 
            IEventAggregator _eventAggregator;
        public 
            FeatureResultsViewModel(Result result, 
                                    IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;

            Result = result;

            FeatureResults = new ObservableCollection<
                FeatureResultWrapper>();

            // A null feature list leaves FeatureResults empty rather than null, so bindings still
            // see a collection.
            if (Result.MS1Features == null) { return; }

            foreach (var featureResult in Result.MS1Features)
            { 
                FeatureResults.Add(new FeatureResultWrapper(
                    featureResult)); 
            }

            Export = new DelegateCommand(OnExport);
        }

        public
            DelegateCommand
            Export { get; set;}

        public 
            Proteomics.Core.Domain.
            Result 
            Result { get; }
        public 
            ObservableCollection<FeatureResultWrapper> 
            FeatureResults { get; }

        private FeatureResultWrapper _selectedFeatureResult;
        public FeatureResultWrapper        
            SelectedFeatureResult
        {
            get { return _selectedFeatureResult; }
            set
            {
                // Change notification goes out first. A non-null selection then publishes the
                // underlying FeatureResult, not the wrapper. Clearing the selection publishes
                // nothing.
                _selectedFeatureResult = value;

                NotifyPropertyChanged(() => SelectedFeatureResult);

                if (_selectedFeatureResult != null)
                {
                    _eventAggregator.GetEvent<
                        FeatureSelectedEvent>().Publish(
                        _selectedFeatureResult.FeatureResult);
                }
            }
        }

        private void OnExport()
        {
            var output = new StringBuilder();

            var headers = new List<string>()
            {
                "File",
                "m/z",
                "z",
                "RT",
                "P-value",
                "Chi-Squared",
                "Spectral Density",
                "Spectral Complexity",
                "Total Intensity"
            };

            // The header order must match the row order built below. Some column names differ from
            // the wrapper properties they come from: m/z is MonoIsotopicMass and Spectral Density
            // is PeakDensity.
            output.Append(string.Join(",",headers)+Environment.NewLine);

            foreach (var f in FeatureResults)
            {
                // Invariant culture keeps the decimal point as '.', e.g. 512.25 rather than 512,25
                // under a comma-decimal locale, which would otherwise split one value across two
                // CSV columns.
                var row = new List<string>()
                {
                    f.Run.ToString(CultureInfo.InvariantCulture),
                    f.MonoIsotopicMass.ToString(CultureInfo.InvariantCulture),
                    f.Charge.ToString(CultureInfo.InvariantCulture),
                    f.RT.ToString(CultureInfo.InvariantCulture),
                    f.PValue.ToString(CultureInfo.InvariantCulture),
                    f.ChiSquared.ToString(CultureInfo.InvariantCulture),
                    f.PeakDensity.ToString(CultureInfo.InvariantCulture),
                    f.SpectralComplexity.ToString(CultureInfo.InvariantCulture),
                    f.TotalIntensity.ToString(CultureInfo.InvariantCulture),
                };

                output.Append(string.Join(",",row)+Environment.NewLine);
            }
            
            // The text is assembled before the dialog opens, so cancelling discards it.
            // AddExtension with DefaultExt appends .csv when the typed name has no extension.
            var dialog = new VistaSaveFileDialog()
            {
                Filter="CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                AddExtension = true,
                DefaultExt = ".csv"
            };

            // ShowDialog returns a nullable bool, and only an explicit true writes. WriteAllText
            // replaces any existing file at that path.
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllText(dialog.FileName,output.ToString());
            }

            
        }
    }
}
