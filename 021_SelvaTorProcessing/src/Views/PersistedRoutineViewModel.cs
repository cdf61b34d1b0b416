/*
 * Wraps a stored processing routine for display. The name is read and written through to the
 * routine and raises a change notification, while the date is read-only. Only routines not marked
 * permanent report that they can be deleted.
 */
using SelvaTor.Core;
using SelvaTor.Core.Processing;
using System;

namespace SelvaTor.Processing.Views
{
    public class PersistedRoutineViewModel : ViewModelBase
    {
        public PersistedRoutineViewModel(PersistedProcessingRoutine routine)
        {
            Routine = routine;
        }

        public PersistedProcessingRoutine Routine { get; }
        public string Name
        {
            get { return Routine.Name; }
            set
            {
                Routine.Name = value;
                NotifyPropertyChanged(() => Name);
            }
        }
        public DateTime Date { get { return Routine.Date; } }
        public bool CanBeDeleted { get { return !Routine.IsPermanent; } }
    }
}
