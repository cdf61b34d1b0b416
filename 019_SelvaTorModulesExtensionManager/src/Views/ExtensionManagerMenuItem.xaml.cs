/*
 * Adds a menu item that opens the extension manager window. MEF supplies the service locator,
 * which is used to resolve a window on each click.
 */
using Microsoft.Practices.ServiceLocation;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using log4net;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    [Export]
    public partial class ExtensionManagerMenuItem : MenuItem
    {
        protected static readonly ILog log = LogManager.GetLogger(typeof(ExtensionManagerMenuItem));
        private readonly IServiceLocator _serviceLocator;

        [ImportingConstructor]
        public ExtensionManagerMenuItem(IServiceLocator serviceLocator)
        {
            this._serviceLocator = serviceLocator;
            InitializeComponent();
        }

        /// <summary>
        /// ExtensionManagerView is marked NonShared, so each click resolves a new window. It is
        /// shown modeless and owned by the main window, which means it stays above the main window
        /// and closes with it.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            log.Debug(string.Format("Log Message 1"));
            ExtensionManagerView view = _serviceLocator.GetInstance<ExtensionManagerView>();
            view.Owner = Application.Current.MainWindow;
            view.Show();
        }        
    }
}
