using System;
using System.Collections.Generic;
using SelvaTor.Core;
using SelvaTor.Core.Domain;
using SelvaTor.Core.Processing;

namespace SelvaTor.Processing.Views
{
    /// <summary>
    /// A routine in the processing dialog's tree, under its tag; its children are the routine's
    /// step choices.
    /// </summary>
    public class ProcessingRoutineViewModel : TreeViewItemBase<ProcessingRoutineViewModel, IProcessingStepSelector>
    {
        private bool _isCompatible = true;

        public ProcessingRoutineViewModel(IProcessingRoutine routine)
        {
            ProcessingRoutine = routine;
            foreach (var selector in routine.ProcessingSteps)
                Children.Add(selector);
        }

        public IProcessingRoutine ProcessingRoutine { get; }

        public override string Name
        {
            get { return ProcessingRoutine.Name; }
            set { throw new NotSupportedException(); }
        }

        public string Description => ProcessingRoutine.Description;

        public IList<Tag> Tags => ProcessingRoutine.Tags;

        /// <summary>
        /// Whether the routine suits the selected experiment (set by its tag).
        /// </summary>
        public bool IsCompatible
        {
            get { return _isCompatible; }
            set
            {
                _isCompatible = value;
                NotifyPropertyChanged(() => IsCompatible);
            }
        }
    }
}
