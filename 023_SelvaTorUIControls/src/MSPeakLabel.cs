using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Media;
using MassSpecGraph.Series.Label;
using Microsoft.Practices.Prism.Commands;

namespace SelvaTor.UI.Controls
{
    /// <summary>
    /// This class extends the functionality of LabelBase, in that it sits between the actual data and the LabelControl. Traditionally LabelControl expected binding to LabelBase and
    /// you were expected to provide your own derived classes that provided the necessary content using TemplateSelectors. With the MSPeakLabel class, we have a custom view type dependency that binds directly to the label
    /// using a series of properties on MSPeakLabel (e.g. Label text, Charge text etc) We do, however, support template selection but can't use the traditional route - instead we allow a user to provide custom templates when creating
    /// MSPeakLabelControl (which provides positioning and binding to mutate labels).
    /// This is a convenient combined mechanism but not ideal as it uses LabelBase.Text to act merely as something to feed back to the label grid as opposed to what should it should really do, which is more textual presentation
    /// and not the source for grid position/internal content.
    /// </summary>
    public class MSPeakLabel : LabelBase, INotifyPropertyChanged
    {
        private readonly IDictionary<string, EventHandler> _menuItems;
        private string _label;
        private string _chargeLabel;
        private string _mass;
        private bool _showMass;
        private SolidColorBrush _foregroundColor;
        private SolidColorBrush _backgroundColor;
        private SolidColorBrush _selectedColor;
        private object _data;

        /// <summary>
        /// Defaults: no label or charge, mass shown, transparent background, light grey selection,
        /// no data and no menu.
        /// </summary>
        public MSPeakLabel(double x, double y, Color color)
            :this(x, y, string.Empty, string.Empty, true, color, Colors.Transparent, Colors.LightGray, null, null)
        {
        }

        public MSPeakLabel(double x, double y, string label, string chargeLabel, bool includeMassLabel, Color color, object data = null)
            :this(x, y, label, chargeLabel, includeMassLabel, color, Colors.Transparent, Colors.LightGray, data, null)
        { 
        }

        public MSPeakLabel(double x, double y, string label, string chargeLabel, bool includeMassLabel, Color color, object data, IDictionary<string, EventHandler> menuItems)
            : this(x, y, label, chargeLabel, includeMassLabel, color, Colors.Transparent, Colors.LightGray, data, menuItems)
        {
        }

        public MSPeakLabel(double x, double y, string label, string chargeLabel, bool includeMassLabel, Color foregroundColor, Color backgroundColor, Color selectedColor, object data = null, IDictionary<string, EventHandler> menuItems = null)
            : base(x, y)
        { 
            _label = label;
            _chargeLabel = chargeLabel;
            _foregroundColor = new SolidColorBrush(foregroundColor);
            _backgroundColor = new SolidColorBrush(backgroundColor);
            _selectedColor = new SolidColorBrush(selectedColor);
            // Rounded to 4 places and formatted with the invariant culture, so the decimal point
            // is always '.' and trailing zeros drop: x = 1234.56789 gives "1234.5679", x = 500.1
            // gives "500.1". It is computed only here, from x; later changes need the Mass setter.
            _mass = Math.Round(x, 4).ToString(CultureInfo.InvariantCulture);
            _showMass = includeMassLabel;
            _data = data;
            // The dictionary is kept by reference, so later edits by the caller change MenuItems
            // and HasMenuItems.
            _menuItems = menuItems;
            // No canExecute delegate is given, so the command always reports it can execute.
            MenuCommand = new DelegateCommand<object>(OnMenuCommand);
        }

        /// <summary>
        /// Hides the base member of this name. OnPropertyChanged raises only this event, so
        /// handlers attached through a LabelBase reference never see these notifications.
        /// </summary>
        public new event PropertyChangedEventHandler PropertyChanged;

        public DelegateCommand<object> MenuCommand { get; set; }
        
        public override Type CustomViewType
        {
            get 
            {
                return typeof(MSPeakLabelControl);
            }
        }

        public override string TextFieldHeader
        {
            get
            {
                return Text;
            }
        }

        public override string Text
        {
            get
            {
                return _label;
            }
        }

        public override string ShortText
        {
            get
            {
                return Text;
            }
        }

        public override Color GetColor()
        {
            // Follows ForegroundColorBrush, including a brush set after construction.
            return _foregroundColor.Color;
        }

        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
                // Only "Label" is announced. Bindings to Text, ShortText or ShowText are not told
                // of this change.
                OnPropertyChanged("Label");
            }
        }

        public string Charge
        {
            get
            {
                return _chargeLabel;
            }
            set
            {
                _chargeLabel = value;
                OnPropertyChanged("Charge");
            }
        }

        public string Mass
        {
            get
            {
                return _mass;
            }
            set
            {
                _mass = value;
                OnPropertyChanged("Mass");
            }
        }

        public bool ShowMass
        {
            get
            {
                return _showMass;
            }
            set
            {
                _showMass = value;
                OnPropertyChanged("ShowMass");
            }
        }

        public object Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
                OnPropertyChanged("Data");
            }
        }

        public SolidColorBrush ForegroundColorBrush
        {
            get
            {
                return _foregroundColor;
            }
            set
            {
                _foregroundColor = value;
                OnPropertyChanged("ForegroundColorBrush");
            }
        }

        public SolidColorBrush BackgroundColorBrush
        {
            get
            {
                return _backgroundColor;
            }
            set
            {
                _backgroundColor = value;
                OnPropertyChanged("BackgroundColorBrush");
            }
        }

        public SolidColorBrush SelectedColorBrush
        {
            get
            {
                return _selectedColor;
            }
            set
            {
                _selectedColor = value;
                OnPropertyChanged("SelectedColorBrush");
            }
        }

        public bool HasMenuItems
        {
            get
            {
                // A null dictionary and an empty one both count as having no menu.
                return _menuItems != null && _menuItems.Count > 0;
            }
        }

        /// <summary>
        /// Keys to execute
        /// </summary>
        public IEnumerable<string> MenuItems
        {
            get
            {
                if (!HasMenuItems)
                {
                    // An empty list rather than null, so callers can always enumerate.
                    return new List<string>();
                }

                return _menuItems.Keys;    
            }
        }

        public bool ShowText
        {
            get
            {
                // The mass is not considered. An empty label and an empty charge hide the text
                // even when ShowMass is true.
                return !string.IsNullOrEmpty(_label) || !string.IsNullOrEmpty(_chargeLabel);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // A local copy, so a handler that unsubscribes after the null check cannot cause a
            // null call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void OnMenuCommand(object value)
        {
            // Non-string command parameters are ignored.
            var key = value as string;

            if (key == null)
            {
                return;
            }

            // The key must be one of the MenuItems keys; the null check covers only a null handler
            // stored under that key. The handler gets this label as sender and null as the event
            // args.
            _menuItems[key]?.Invoke(this, null);
        }
    }
}
