using System;
using System.ComponentModel;
using Avalonia.Input;

namespace Avalonia.Controls
{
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
}
