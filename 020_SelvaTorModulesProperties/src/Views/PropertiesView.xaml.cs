/*
 * Shows the properties pane: MEF builds the view with its view model as data context, and a
 * project-closed event makes the view model drop its current object.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using SelvaTor.Core.Events;
using Microsoft.Practices.Prism.PubSubEvents;

namespace SelvaTor.Modules.Properties.Views
{
    /// <summary>
    /// Interaction logic for PropertiesView.xaml
    /// </summary>
    [Export]
    public partial class PropertiesView : UserControl
    {
        [ImportingConstructor]
        public PropertiesView(PropertiesViewModel viewModel, IEventAggregator eventAggregator)
        {
            // Set before InitializeComponent so the XAML bindings resolve against the view model
            // from the start.
            DataContext = viewModel;
            InitializeComponent();
            eventAggregator.GetEvent<ProjectClosedEvent>().Subscribe(OnClosed);
        }

        public override string ToString()
        {
            return "Properties";
        }

        private void OnClosed(object value)
        {
            ((PropertiesViewModel) DataContext).Close();
        }
    }
}
