using System;
using System.ComponentModel;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Avalonia.Controls
{
    /// <summary>Raised before a cell enters edit mode (BHDataGrid.CanCellEditing and BeginningEdit).</summary>
    public class BHDataGridBeginningEditEventArgs : CancelEventArgs
    {
        public BHDataGridBeginningEditEventArgs(BHDataGridColumn column, BHDataGridRow row, RoutedEventArgs editingEventArgs)
        {
            Column = column;
            Row = row;
            EditingEventArgs = editingEventArgs;
        }

        public BHDataGridColumn Column { get; }
        public BHDataGridRow Row { get; }
        /// <summary>The key or pointer event that started the edit (null when started from code).</summary>
        public RoutedEventArgs EditingEventArgs { get; }
    }

    /// <summary>Raised once the editing element of a cell exists.</summary>
    public class BHDataGridPreparingCellForEditEventArgs : EventArgs
    {
        public BHDataGridPreparingCellForEditEventArgs(BHDataGridColumn column, BHDataGridRow row, RoutedEventArgs editingEventArgs, Control editingElement)
        {
            Column = column;
            Row = row;
            EditingEventArgs = editingEventArgs;
            EditingElement = editingElement;
        }

        public BHDataGridColumn Column { get; }
        public BHDataGridRow Row { get; }
        public RoutedEventArgs EditingEventArgs { get; }
        public Control EditingElement { get; }
    }

    /// <summary>Raised before a cell edit is committed or cancelled.</summary>
    public class BHDataGridCellEditEndingEventArgs : CancelEventArgs
    {
        public BHDataGridCellEditEndingEventArgs(BHDataGridColumn column, BHDataGridRow row, Control editingElement, BHDataGridEditAction editAction)
        {
            Column = column;
            Row = row;
            EditingElement = editingElement;
            EditAction = editAction;
        }

        public BHDataGridColumn Column { get; }
        public BHDataGridRow Row { get; }
        public Control EditingElement { get; }
        public BHDataGridEditAction EditAction { get; }
    }

    /// <summary>Raised after a cell edit was committed or cancelled.</summary>
    public class BHDataGridCellEditEndedEventArgs : EventArgs
    {
        public BHDataGridCellEditEndedEventArgs(BHDataGridColumn column, BHDataGridRow row, BHDataGridEditAction editAction, bool isEnter)
        {
            Column = column;
            Row = row;
            EditAction = editAction;
            IsEnter = isEnter;
        }

        public BHDataGridColumn Column { get; }
        public BHDataGridRow Row { get; }
        public BHDataGridEditAction EditAction { get; }
        /// <summary>True when the edit was ended with the Enter key.</summary>
        public bool IsEnter { get; }
    }

    /// <summary>A pointer was pressed on a cell.</summary>
    public class BHDataGridCellPointerPressedEventArgs : EventArgs
    {
        public BHDataGridCellPointerPressedEventArgs(BHDataGridCell cell, BHDataGridRow row, BHDataGridColumn column, PointerPressedEventArgs e)
        {
            Cell = cell;
            Row = row;
            Column = column;
            PointerPressedEventArgs = e;
        }

        public BHDataGridCell Cell { get; }
        public BHDataGridRow Row { get; }
        public BHDataGridColumn Column { get; }
        public PointerPressedEventArgs PointerPressedEventArgs { get; }
    }

    /// <summary>A pointer was released on a cell.</summary>
    public class BHDataGridCellPointerReleasedEventArgs : EventArgs
    {
        public BHDataGridCellPointerReleasedEventArgs(BHDataGridCell cell, BHDataGridRow row, BHDataGridColumn column, PointerReleasedEventArgs e)
        {
            Cell = cell;
            Row = row;
            Column = column;
            PointerReleasedEventArgs = e;
        }

        public BHDataGridCell Cell { get; }
        public BHDataGridRow Row { get; }
        public BHDataGridColumn Column { get; }
        public PointerReleasedEventArgs PointerReleasedEventArgs { get; }
    }

    /// <summary>A column event (display index changed, reordered).</summary>
    public class BHDataGridColumnEventArgs : HandledEventArgs
    {
        public BHDataGridColumnEventArgs(BHDataGridColumn column) => Column = column;
        public BHDataGridColumn Column { get; }
    }

    /// <summary>Raised after the rows were sorted by a column.</summary>
    public class BHDataGridColumnSortEventArgs : EventArgs
    {
        public BHDataGridColumnSortEventArgs(BHDataGridColumn column, BHDataGridColumnHeader columnHeader, ListSortDirection? sortDirection)
        {
            Column = column;
            ColumnHeader = columnHeader;
            SortDirection = sortDirection;
        }

        public BHDataGridColumn Column { get; }
        public BHDataGridColumnHeader ColumnHeader { get; }
        /// <summary>The direction the rows are now sorted in; null when the sort was cleared.</summary>
        public ListSortDirection? SortDirection { get; }
    }

    /// <summary>A column's width was changed by the user.</summary>
    public class BHDataGridColumnResizingEventArgs : EventArgs
    {
        public BHDataGridColumnResizingEventArgs(BHDataGridColumn column, double oldValue, double newValue)
        {
            Column = column;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public BHDataGridColumn Column { get; }
        public double OldValue { get; }
        public double NewValue { get; }
    }

    /// <summary>A row is loaded or unloaded.</summary>
    public class BHDataGridRowEventArgs : EventArgs
    {
        public BHDataGridRowEventArgs(BHDataGridRow row) => Row = row;
        public BHDataGridRow Row { get; }
    }
}
