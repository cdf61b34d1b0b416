using System.ComponentModel;

namespace SelvaTor.Core.Settings
{
    /// <summary>
    /// A page of the settings window. Parts export it as ISettings; the window shows its browsable
    /// properties under <see cref="ComponentHeader"/> and calls <see cref="OnSaveEvent"/> when the
    /// user saves.
    /// </summary>
    public interface ISettings
    {
        string ComponentHeader { get; }
        string Category { get; }
        void OnSaveEvent();
    }

    public abstract class SettingBase : ISettings, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [Browsable(false)]
        public abstract string ComponentHeader { get; }

        [Browsable(false)]
        public abstract string Category { get; }

        /// <summary>
        /// Stores the values (the default does nothing).
        /// </summary>
        public virtual void OnSaveEvent()
        {
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
