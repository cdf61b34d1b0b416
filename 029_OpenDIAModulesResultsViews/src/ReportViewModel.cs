/*
 * Holds the Result shown by the report view and raises ResultUpdated with it whenever a different
 * one is assigned.
 */
using System.ComponentModel.Composition;
using Microsoft.Practices.Prism.PubSubEvents;
using SelvaTor.Core;
using OpenDIA.Core.Domain;
using System;

namespace OpenDIA.Modules.Results.Views
{
    [Export]
    public class ReportViewModel : ViewModelBase
    {
        private readonly IEventAggregator _eventAggregator;
        private Result _result;

        [ImportingConstructor]
        public ReportViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        public Result Result
        {
            get => _result;
            set
            {
                // Assigning the Result already held raises nothing, so the report is not reloaded.
                if (value != _result)
                {
                    _result = value;
                    // ResultUpdated fires before the property change notice and carries the new
                    // value, which may be null.
                    ResultUpdated?.Invoke(this, new ResultUpdatedEventArgs(Result));
                    NotifyPropertyChanged(() => Result);
                }
            }
        }
        public delegate void ResultUpdatedEventHandler(object sender, ResultUpdatedEventArgs e);
        public event ResultUpdatedEventHandler ResultUpdated;

    }

    /// <summary>
    /// Carries the newly assigned Result to ResultUpdated handlers.
    /// </summary>
    public class ResultUpdatedEventArgs : EventArgs
    {
        public ResultUpdatedEventArgs(Result result)
        {
            Result = result;
        }

        public Result Result { get; }
    }



}
