/*
 * Tracks the object the properties pane displays: selection events replace it, refresh events
 * re-announce it, and Close clears it, each change raising property-changed notifications for the
 * bound view.
 */
using System.ComponentModel.Composition;
using SelvaTor.Core;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Modules.Properties.Views
{
    [Export]
    public class PropertiesViewModel : BindableBase
    {
        private object _objectInstance;

        [ImportingConstructor]
        public PropertiesViewModel(IEventAggregator eventAggregator)
        {
            eventAggregator.GetEvent<ObjectSelectionEvent>().Subscribe(OnSelectionChanged);
            eventAggregator.GetEvent<ObjectRefreshedEvent>().Subscribe(OnSelectionRefreshed);
        }

        public object ObjectInstance
        {
            get { return _objectInstance; }
            // SetProperty raises PropertyChanged only when the new value differs, so reassigning
            // the same instance notifies nothing.
            set { SetProperty(ref _objectInstance, value); }
        }

        public void OnSelectionChanged(object value)
        {
            ObjectInstance = value;
        }

        public void OnSelectionRefreshed(object value)
        {
            // The event's value only gates the refresh; the current selection, not that value, is
            // re-announced.
            if (value != null)
            {
                //forcefully refresh by flicking
                var current = ObjectInstance;
                ObjectInstance = null;
                ObjectInstance = current;
            }            
        }

        public void Close()
        {
            ObjectInstance = null;
        }
    }
}
