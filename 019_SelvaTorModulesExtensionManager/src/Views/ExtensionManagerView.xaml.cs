/*
 * Shows the component list from the shared view model, grouped by AppName. Rows can be sorted by
 * clicking a column header, and columns can be hidden or shown again from a menu. The first column
 * layout comes from the view model's visibility flags. The uninstall and undo menu items only set
 * or clear flags on the row wrappers. OnApply then sends every row to ComponentManager and
 * relaunches the application. It relaunches with administrator rights when an earlier uninstall
 * needed them, a fact kept in _shouldRestartElevated.
 */
using System;
using System.Linq;
using System.Windows;
using System.Security;
using System.Diagnostics;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using Microsoft.Practices.ServiceLocation;
using SelvaTor.Core;
using SelvaTor.Core.Utility;
using System.Collections.Generic;

namespace SelvaTor.Modules.ExtensionManager.Views
{
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ExtensionManagerView : Window
    {
        ExtensionManagerViewModel _viewModel;
        string _lastPropertyameClicked = string.Empty;
        /// <summary>
        /// Together with _lastDirection, this remembers the last sorted header, so a second click
        /// on it flips the direction and the arrow template can be moved off it later.
        /// </summary>
        private GridViewColumnHeader _lastHeaderClicked;
        private ListSortDirection _lastDirection;
        /// <summary>
        /// Set once the user agrees to an admin-only uninstall. It is never cleared, so OnApply
        /// goes on to restart elevated even if that uninstall is undone.
        /// </summary>
        private bool _shouldRestartElevated;
        /// <summary>
        /// Maps each column to its position in the XAML layout. The positions are taken before any
        /// column is removed, so MenuItem_Click can put a hidden column back in its first place.
        /// </summary>
        private IDictionary<GridViewColumn, int> _columns;
        private GroupStyle _groupStyle;

        [ImportingConstructor]
        public ExtensionManagerView(ExtensionManagerViewModel viewModel)
        {
            this.Owner = Application.Current.MainWindow;
            _viewModel = viewModel;
            // The DataContext is set before InitializeComponent, so the XAML bindings find the
            // view model as soon as they are created.
            DataContext = _viewModel;
            InitializeComponent();
            _columns = new Dictionary<GridViewColumn, int>();
            int i = 0;
            foreach (GridViewColumn column in this.gridView.Columns)
            {
                _columns.Add(column, i);
                i++;
            }
            // Looping over the dictionary keys rather than gridView.Columns lets columns be
            // removed inside the loop without changing the collection being walked.
            foreach (var column in _columns.Keys)
            {
                bool remove = false;
                // Only these five header texts can be hidden at startup; any other column, such as
                // Name or Status, is always shown.
                switch ((string)((GridViewColumnHeader) column.Header).Content)
                {
                    case "Type":
                        if (viewModel.ShowType == false)
                        {
                            remove = true;
                        }
                        break;
                    case "Description":
                        if (viewModel.ShowDescription == false)
                        {
                            remove = true;
                        }
                        break;
                    case "Author":
                        if (viewModel.ShowAuthor == false)
                        {
                            remove = true;
                        }
                        break;
                    case "Version":
                        if (viewModel.ShowVersion == false)
                        {
                            remove = true;
                        }
                        break;
                    case "Error":
                        if (viewModel.ShowError == false)
                        {
                            remove = true;
                        }
                        break;
                }
                if (remove)
                {
                    gridView.Columns.Remove(column);
                }
            }

            // GetDefaultView returns the same view for the same collection, and the view model is
            // Shared. A later window therefore gets a view that is already grouped, and the Count
            // check stops it from adding a second AppName grouping level.
            var view = (CollectionView)CollectionViewSource.GetDefaultView(this._componentListView.ItemsSource);
            var groupDescription = new PropertyGroupDescription("AppName");
            if (view.GroupDescriptions.Count == 0)
            {
                view.GroupDescriptions.Add(groupDescription);
            }
            // First() throws if the list view declares no GroupStyle in XAML.
            this._groupStyle = this._componentListView.GroupStyle.First();
            
        }

        private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            if (headerClicked != null)
            {
                // The padding header fills the space to the right of the last column and has no
                // column, so clicks on it are ignored.
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    // The same header clicked again flips the direction, and a new header always
                    // starts ascending; clicks on Name, Name, Author give ascending, descending,
                    // ascending.
                    var direction = default(ListSortDirection);
                    if (headerClicked != _lastHeaderClicked)
                    {
                        direction = ListSortDirection.Ascending;
                    }
                    else if (_lastDirection == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }

                    var headerString = headerClicked.Content as string;
                    string propertyName = string.Empty;
                    // The header text is mapped to a binding path on the wrapper. Headers that are
                    // not listed here, such as Description or Version, hit the return below, so
                    // the sort state and the arrows stay as they were.
                    switch (headerString)
                    {
                        case "Status": { propertyName = "Status"; break; }
                        case "Enabled": { propertyName = "Component.Enabled"; break; }
                        case "Name": { propertyName = "Component.Name"; break; }
                        case "Type": { propertyName = "Component.Type"; break; }
                        case "Author": { propertyName = "Component.Author"; break; }
                        case "Error": { propertyName = "Component.Error"; break; }
                        default:
                            {
                                break;
                            }
                    }
                    if (string.IsNullOrEmpty(propertyName))
                    {
                        return;
                    }
                    _lastPropertyameClicked = propertyName;
                    Sort(propertyName, direction);

                    if (direction == ListSortDirection.Ascending)
                    {   
                        headerClicked.Column.HeaderTemplate = this._componentListView.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                    }
                    else
                    {
                        headerClicked.Column.HeaderTemplate = this._componentListView.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                    }

                    // The arrow is taken off the previous header only when it is a different one,
                    // because the clicked header has just been given its new arrow.
                    if (_lastHeaderClicked != null && _lastHeaderClicked != headerClicked)
                    {
                        _lastHeaderClicked.Column.HeaderTemplate = null;
                    }

                    _lastHeaderClicked = headerClicked;
                    _lastDirection = direction;
                }
            }
        }

        /// <summary>
        /// Any earlier entry for the same property is removed, and the new one is put at position
        /// 0, so the last header clicked becomes the main sort key and the older keys break ties.
        /// Sorting by Name and then by Author orders rows by Author first, then by Name.
        /// </summary>
        private void Sort(string sortBy, ListSortDirection direction)
        {
            var dataView = CollectionViewSource.GetDefaultView(this._componentListView.ItemsSource);

            for (int i = 0; i < dataView.SortDescriptions.Count; i++)
            {
                SortDescription sortDescription = dataView.SortDescriptions[i];
                if (sortDescription.PropertyName == sortBy)
                {
                    // search for a propery matching the sorted
                    // one so that it can be removed, as the sort 
                    // direction needs to be changed
                    dataView.SortDescriptions.Remove(sortDescription);
                    break;
                }
            }

            dataView.SortDescriptions.Insert(0, new SortDescription(sortBy, direction));

            // Refresh the view so that it actually gets sorted.
            dataView.Refresh();
            // After the rows are reordered, the list scrolls so the selected row can still be
            // seen.
            this._componentListView.ScrollIntoView(this._componentListView.SelectedItem);
        }
        
        /// <summary>
        /// Nothing happens unless the user answers Yes, and the flags stay set for a later Apply.
        /// Each row is either uninstalled or has its changes applied. An exception from one row is
        /// caught, so the remaining rows are still handled and the restart still takes place.
        /// </summary>
        private void OnApply(object sender, RoutedEventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("You need to restart the application in order to apply the new changes. Would you like to apply changes and restart?", "Apply and restart", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                foreach (var item in _viewModel.Components)
                {
                    try
                    {
                        if (item.Uninstall)
                        {
                            ComponentManager.UninstallComponent(item.Component);
                        }
                        else
                        {
                            ComponentManager.ApplyChangesToComponent(item.Component);
                        }
                    }
                    catch (Exception)
                    { }
                }
                //Restart the application
                if (_shouldRestartElevated)
                {
                    RestartElevated();
                }
                else
                {
                    Restart();
                }
            }
        }

        private void OnInstall(object sender, RoutedEventArgs e)
        {
            InstallDialogView installDialog = new InstallDialogView(_viewModel){Owner = this};
            installDialog.ShowDialog();
        }

        private void OnRestartElevated(object sender, RoutedEventArgs e)
        {
            RestartElevated();
        }

        /// <summary>
        /// When the process is already elevated, it relaunches through the runas path so the new
        /// process keeps administrator rights. Otherwise it starts the file at
        /// Application.ResourceAssembly.Location without elevation.
        /// </summary>
        private void Restart()
        {
            if (UACHelper.IsElevated)
            {
                RestartElevated();
                return;
            }
            System.Diagnostics.Process.Start(Application.ResourceAssembly.Location);
            Application.Current.Shutdown();
        }

        private void RestartElevated()
        {
            // The runas verb asks Windows to start the program with administrator rights, which
            // shows a UAC prompt. If the start throws, for example because the prompt is declined,
            // Shutdown is skipped and the current instance keeps running.
            ProcessStartInfo startInfo = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
            startInfo.Verb = "runas";
            try
            {
                Process.Start(startInfo);
                Application.Current.Shutdown();
            }
            catch
            {
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            // The column is matched to the menu item by comparing its header content with the menu
            // item's header, so the two texts must be equal.
            var column = _columns.Keys.Where(item => ((GridViewColumnHeader)item.Header).Content.Equals(menuItem.Header)).FirstOrDefault();
            if (column != null)
            {
                if (menuItem.IsChecked)
                {
                    var index = _columns[column];
                    // The column goes back in front of the visible column with the lowest first
                    // position above its own, or at the end if there is none. With an original
                    // layout of A0 B1 C2 D3 where only A and D are shown, showing B puts it in
                    // front of D, which gives A B D.
                    var higherIndexes = gridView.Columns.Where(item => _columns[item] > index);
                    if (higherIndexes == null || higherIndexes.Count() == 0)
                    {
                        gridView.Columns.Add(column);
                    }
                    else
                    {
                        gridView.Columns.Insert(gridView.Columns.IndexOf(higherIndexes.Where(c => _columns[c] == higherIndexes.Min(i => _columns[i])).FirstOrDefault()), column);
                    }
                }
                else
                {
                    gridView.Columns.Remove(column);
                }
            }
        }

        private void OnUninstall(object sender, RoutedEventArgs e)
        {
            // The Tag holds either a single row wrapper or an application name string, which
            // stands for all components with that AppName. Items belonging to the application's
            // own namespace are refused in both cases.
            if (sender is MenuItem)
            {
                var menuItem = (sender as MenuItem);
                if (menuItem.Tag is ComponentInfoWrapper)
                {
                    var obj = menuItem.Tag as ComponentInfoWrapper;
                    if (obj.AppName != Constants.ApplicationNameSpace)
                    {
                        this.UninstallComponent(obj);
                    }
                    else
                    {
                        MessageBox.Show("Selected component cannot be uninstalled. You may disable it if you don't want to use it.", "Uninstall.", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else if (menuItem.Tag is string)
                {
                    var app = menuItem.Tag as string;
                    if (app != Constants.ApplicationNameSpace)
                    {
                        // Each matching row goes through UninstallComponent on its own, so the
                        // admin prompt there is shown at most once for the whole group.
                        foreach(var item in _viewModel.Components.Where(item => item.Component.AppName == app))
                        {
                            this.UninstallComponent(item);
                        }
                    }
                    else
                    {
                        MessageBox.Show("Selected component cannot be uninstalled. You may disable it if you don't want to use it.", "Uninstall.", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        private void UninstallComponent(ComponentInfoWrapper comp)
        {
            // There are three cases. A changeable row is just marked. A row whose folder cannot be
            // written needs an elevated restart and is marked only after the user agrees, asked
            // once per window. Any other row, such as this module's own assembly, is refused with
            // a message.
            if (comp.CanChange)
            {
                comp.Uninstall = true;
            }
            else if (!comp.CanWriteToDisk)
            {
                if (!_shouldRestartElevated)
                {
                    var result = MessageBox.Show("You need to be an administrator to uninstall selected component(s). ", "Uninstall.", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        _shouldRestartElevated = true;
                        comp.Uninstall = true;
                    }
                }
                else
                {
                    comp.Uninstall = true;
                }
            }
            else
            {
                MessageBox.Show("Selected component cannot be uninstalled.", "Uninstall.", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Undo only clears the Uninstall flags; it leaves an elevated restart that was already
        /// agreed to in place.
        /// </summary>
        private void OnUndoUninstall(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem)
            {
                var menuItem = (sender as MenuItem);
                if (menuItem.Tag is ComponentInfoWrapper)
                {
                    (menuItem.Tag as ComponentInfoWrapper).Uninstall = false;
                }
                else if (menuItem.Tag is string)
                {
                    var app = menuItem.Tag as string;
                    foreach(var item in _viewModel.Components.Where(item => item.Component.AppName == app))
                    {
                        item.Uninstall = false;
                    }
                }
            }
        }
    }
}
