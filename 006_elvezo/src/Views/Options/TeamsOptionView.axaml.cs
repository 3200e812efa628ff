using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.ViewModels.Options;
using System;
using System.Collections.Generic;
using System.Linq;

namespace elvezo.Views.Options
{
    public partial class TeamsOptionView : GlobalUserControl
    {
        /// <summary>
        /// Holds the permission drop-downs the user has opened and whose closing has not yet been
        /// processed; only these may send permission updates.
        /// </summary>
        private HashSet<ComboBox> _userOpenedComboBoxes = new HashSet<ComboBox>();

        public TeamsOptionView()
        {
            InitializeComponent();
            this.DataContext = TeamsOptionViewModel.Instance;
            
            // Everything below is wired only when the grid is found, so without it there is no
            // selection sync and no double-click editing.
            var dataGrid = this.FindControl<BHDataGrid>("UserDataGrid");
            if (dataGrid != null)
            {
                dataGrid.SelectionChanged += (s, e) =>
                {
                    if (TeamsOptionViewModel.Instance != null && dataGrid.SelectedItems != null)
                    {
                        // Update selected users for batch operations
                        TeamsOptionViewModel.Instance.SelectedUsers.Clear();
                        foreach (var item in dataGrid.SelectedItems)
                        {
                            if (item is UserDisplayModel user)
                            {
                                TeamsOptionViewModel.Instance.SelectedUsers.Add(user);
                            }
                        }
                    }
                };
                
                // Handle double-click on Username or Email cells to open editor
                dataGrid.AddHandler(PointerPressedEvent, OnUserDataGridPointerPressed, RoutingStrategies.Tunnel);
            }
        }
        
        private void OnUserDataGridPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // Walk up the tree to check if we clicked on a DataGridRow
                var element = e.Source as Avalonia.Controls.Control;
                bool isInRow = false;
                // The walk up from the clicked element stops at the grid, so clicks on headers or
                // empty space never open an editor, and clicks inside a drop-down or button are
                // left alone.
                while (element != null)
                {
                    // Check if we clicked on a button, combobox, or already open editor - don't interfere
                    if (element is ComboBox || element is Button)
                        return;
                    
                    // Check if we're inside a DataGridRow
                    if (element is BHDataGridRow)
                    {
                        isInRow = true;
                        break;
                    }
                    
                    // Stop at DataGrid level
                    if (element is BHDataGrid)
                        return;
                    
                    element = element.Parent as Avalonia.Controls.Control;
                }
                
                var dataGrid = this.FindControl<BHDataGrid>("UserDataGrid");
                // Open editor on row double-click if we have a selected user
                if (isInRow && TeamsOptionViewModel.Instance.SelectedUser != null)
                {
                    // Get current column from DataGrid
                    var currentColumn = dataGrid?.CurrentColumn;
                    if (currentColumn != null)
                    {
                        // DisplayIndex follows the on-screen order, so reordering columns changes
                        // which editor opens; only positions 0 and 1 do anything.
                        int columnIndex = currentColumn.DisplayIndex;
                        
                        // columnIndex 0 = Username column
                        if (columnIndex == 0)
                        {
                            TeamsOptionViewModel.Instance.EditUserUsername();
                            e.Handled = true;
                        }
                        // columnIndex 1 = Email column
                        else if (columnIndex == 1)
                        {
                            TeamsOptionViewModel.Instance.EditUserEmail();
                            e.Handled = true;
                        }
                    }
                }
            }
        }
        
        private void OnPermissionComboBoxDropDownOpened(object? sender, EventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                _userOpenedComboBoxes.Add(comboBox);
            }
        }
        
        private void OnPermissionComboBoxDropDownClosed(object? sender, EventArgs e)
        {
            // Delay removal slightly to ensure SelectionChanged fires first
            if (sender is ComboBox comboBox)
            {
                // Removal is posted at Background priority so a SelectionChanged raised by the
                // closing drop-down still finds this ComboBox in the set; removing it at once
                // would make every real pick look like a programmatic change and be skipped.
                Dispatcher.UIThread.Post(() => _userOpenedComboBoxes.Remove(comboBox), DispatcherPriority.Background);
            }
        }

        private void OnChangePasswordLinkClicked(object? sender, PointerPressedEventArgs e)
        {
            TeamsOptionViewModel.Instance.ChangeMyPasswordCommand.Execute(null);
        }

        private void OnUserPermissionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Skip the initial load - only process when user actually changes permission
            // When ItemsSource is first set, OldLevel will be wrong because items haven't been loaded yet
            // Real user changes will have RemovedItems.Count == 1 with the old ComboBoxItem
            if (e.RemovedItems.Count == 0)
            {
                Utils.DeepLogWrite($"OnUserPermissionChanged: Skipped (no removed items - initial load)");
                return;
            }
            
            if (sender is ComboBox comboBox && comboBox.DataContext is UserDisplayModel user)
            {
                // Only process if this ComboBox was actually opened by the user
                // This prevents firing during tab switches or virtualization
                if (!_userOpenedComboBoxes.Contains(comboBox))
                {
                    Utils.DeepLogWrite($"OnUserPermissionChanged: Skipped (ComboBox not opened by user - likely tab switch/virtualization)");
                    return;
                }
                var oldLevel = -1;
                if (e.RemovedItems[0] is ComboBoxItem oldItem)
                {
                    // The old level is the position of the removed item in the list, so the item
                    // order in the markup must match the numeric access levels. For example,
                    // moving from the third item to the first gives oldLevel 2 and newLevel 0.
                    oldLevel = comboBox.Items.IndexOf(oldItem);
                    Utils.DeepLogWrite($"OnUserPermissionChanged: Found ComboBoxItem at index {oldLevel}");
                }
                
                var newLevel = comboBox.SelectedIndex;
                
                Utils.DeepLogWrite($"OnUserPermissionChanged: User={user.Username}, OldLevel={oldLevel}, NewLevel={newLevel}");
                
                // Only process if it's a real change
                if (oldLevel != newLevel && oldLevel >= 0)
                {
                    Utils.DeepLogWrite($"OnUserPermissionChanged: Sending update request for {user.Username} from level {oldLevel} to level {newLevel}");
                    TeamsOptionViewModel.Instance.UpdateUserPermission(user.UserId, newLevel);
                }
                else
                {
                    Utils.DeepLogWrite($"OnUserPermissionChanged: Skipped (no actual change detected)");
                }
            }
        }
        
        private void OnManageUserTeamsClicked(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.DataContext is UserDisplayModel user)
            {
                TeamsOptionViewModel.Instance.ManageUserTeamsCommand.Execute(user);
            }
        }
        
        private void OnUserItemPressed(object? sender, PointerPressedEventArgs e)
        {
            // Mark event as handled to prevent it from bubbling to DataGrid
            e.Handled = true;
            
            if (sender is Border border && border.DataContext is UserDisplayModel user)
            {
                // Capture current team selection before toggling
                var currentTeamSelection = TeamsOptionViewModel.Instance.SelectedTeam;
                var teamsDataGrid = this.FindControl<BHDataGrid>("TeamsDataGrid");
                
                // If no team is selected, don't toggle
                if (currentTeamSelection == null)
                {
                    return;
                }
                
                // Toggle user membership
                TeamsOptionViewModel.Instance.ToggleUserTeamMembership(user);
                
                // Restore team selection immediately
                TeamsOptionViewModel.Instance.SelectedTeam = currentTeamSelection;
                if (teamsDataGrid != null)
                {
                    teamsDataGrid.SelectedItem = currentTeamSelection;
                }
                
                // Also restore selection after any async refresh completes
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (TeamsOptionViewModel.Instance.SelectedTeam == null && currentTeamSelection != null)
                    {
                        TeamsOptionViewModel.Instance.SelectedTeam = currentTeamSelection;
                        if (teamsDataGrid != null)
                        {
                            teamsDataGrid.SelectedItem = currentTeamSelection;
                        }
                    }
                }, Avalonia.Threading.DispatcherPriority.Background);
            }
        }
        
        private void OnPasswordKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter in the password box runs the login command and is marked handled so the
                // key goes no further.
                TeamsOptionViewModel.Instance.LSLoginCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
