/*
 * Wires the modules' named regions onto the window's panes and turns menu actions into dialogs and
 * view-model calls. The constructor sets the view model as DataContext and runs
 * InitializeComponent before registering regions, so the named panes exist when AddRegions runs.
 * New and Open ask for a path and hand it to the view model through RunProjectCommand, which shows
 * any exception in a message box. Settings opens a modal SettingsView owned by this window.
 */
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.ServiceLocation;
using Ookii.Dialogs.Wpf;
using SelvaTor.Core;
using SelvaTor.Core.Domain;

namespace SelvaTor
{
    /// <summary>
    /// The main window: menus, the docking panes that hold the modules' regions, the output pane
    /// and the status bar.
    /// </summary>
    [Export]
    public partial class Shell : Window
    {
        /// <summary>
        /// Both file dialogs use this filter. The part before the bar is the text shown, and the
        /// part after it is the pattern; both are built from the project file extension.
        /// </summary>
        private static readonly string ProjectFilter = $"SelvaTor Projects (*{ProjectBase.FileExtension})|*{ProjectBase.FileExtension}";

        private readonly ShellViewModel _viewModel;
        private readonly IServiceLocator _serviceLocator;

        [ImportingConstructor]
        public Shell(ShellViewModel viewModel, IRegionManager regionManager, RegionAdapterMappings regionAdapterMappings, IServiceLocator serviceLocator)
        {
            _viewModel = viewModel;
            _serviceLocator = serviceLocator;
            DataContext = viewModel;
            InitializeComponent();

            // Modules name the same pane under several region names, so each pane is made the
            // region of each of its names.
            AddRegions(regionManager, regionAdapterMappings, toolsMenuItem, Regions.Tools);
            AddRegions(regionManager, regionAdapterMappings, documentPane, Regions.Document, Regions.DocumentArea, Regions.ResultsRegion,
                Regions.RESULTS_REGION, Regions.ManualValidationRegion, Regions.ManualValidationTreeRegion);
            AddRegions(regionManager, regionAdapterMappings, bottomPane, Regions.BottomPane, Regions.DossierBottomArea,
                Regions.PeptideViewRegion, Regions.MoleculeViewerConnections);
            AddRegions(regionManager, regionAdapterMappings, bottomRightPane, Regions.BottomRight);
            AddRegions(regionManager, regionAdapterMappings, propertiesPane, Regions.PropertiesPane);
            AddRegions(regionManager, regionAdapterMappings, rightBottomPane, Regions.RightBottom);
        }

        /// <summary>
        /// Looks up the region adapter once for the pane's runtime type and makes one region per
        /// name, all showing content in the same control. Distinct keeps a name passed twice from
        /// being added twice to the region manager.
        /// </summary>
        private static void AddRegions(IRegionManager regionManager, RegionAdapterMappings regionAdapterMappings, object target, params Regions[] regions)
        {
            var adapter = regionAdapterMappings.GetMapping(target.GetType());
            foreach (var name in regions.Select(r => r.ToString()).Distinct())
            {
                regionManager.Regions.Add(adapter.Initialize(target, name));
            }
        }

        private void OnNewProject(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaSaveFileDialog { Filter = ProjectFilter, DefaultExt = ProjectBase.FileExtension };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or null)
            // does nothing.
            if (dialog.ShowDialog() == true)
            {
                RunProjectCommand(_viewModel.NewProject, dialog.FileName, "New Project");
            }
        }

        private void OnOpenProject(object sender, RoutedEventArgs e)
        {
            var dialog = new VistaOpenFileDialog { Filter = ProjectFilter };
            if (dialog.ShowDialog() == true)
            {
                RunProjectCommand(_viewModel.OpenProject, dialog.FileName, "Open Project");
            }
        }

        /// <summary>
        /// Runs a command on the project file the user chose; a file that cannot be made or read is
        /// reported, not fatal.
        /// </summary>
        private void RunProjectCommand(Action<string> command, string path, string title)
        {
            try
            {
                // If the view model's New or Open throws, its OnProjectChanged call after it is
                // skipped, so the project-dependent commands keep their previous state.
                command(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnExit(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnSettings(object sender, RoutedEventArgs e)
        {
            // Setting Owner before ShowDialog ties the modal window to the shell; ShowDialog
            // blocks until the settings window closes.
            var settingsView = _serviceLocator.GetInstance<SettingsView>();
            settingsView.Owner = this;
            settingsView.ShowDialog();
        }

        /// <summary>
        /// Keeps the newest output line in view as text is appended.
        /// </summary>
        private void OnOutputChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
