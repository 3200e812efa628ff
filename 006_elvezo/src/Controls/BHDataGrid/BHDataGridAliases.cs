// The app's DataGrid fork names its parts with a BH prefix. BHDataGrid (BHDataGrid.cs) is built on Avalonia's
// DataGrid, which creates its own cells, rows, headers and presenters, so those parts are Avalonia's under the
// fork's names, and so are the event arguments whose shape the fork keeps (BHDataGridEventArgs.cs holds the others).
global using BHDataGridColumn = Avalonia.Controls.DataGridColumn;
global using BHDataGridBoundColumn = Avalonia.Controls.DataGridBoundColumn;
global using BHDataGridCell = Avalonia.Controls.DataGridCell;
global using BHDataGridRow = Avalonia.Controls.DataGridRow;
global using BHDataGridColumnHeader = Avalonia.Controls.DataGridColumnHeader;
global using BHDataGridCellsPresenter = Avalonia.Controls.Primitives.DataGridCellsPresenter;
global using BHDataGridLength = Avalonia.Controls.DataGridLength;
global using BHDataGridEditAction = Avalonia.Controls.DataGridEditAction;
global using BHDataGridBeginningEditEventArgs = Avalonia.Controls.DataGridBeginningEditEventArgs;
global using BHDataGridPreparingCellForEditEventArgs = Avalonia.Controls.DataGridPreparingCellForEditEventArgs;
global using BHDataGridCellEditEndingEventArgs = Avalonia.Controls.DataGridCellEditEndingEventArgs;
global using BHDataGridColumnEventArgs = Avalonia.Controls.DataGridColumnEventArgs;
global using BHDataGridRowEventArgs = Avalonia.Controls.DataGridRowEventArgs;
