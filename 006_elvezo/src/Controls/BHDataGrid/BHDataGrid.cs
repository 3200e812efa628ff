using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Metadata;
using Avalonia.Threading;
using Avalonia.VisualTree;

[assembly: XmlnsDefinition("https://github.com/avaloniaui", "Avalonia.Controls")]

namespace Avalonia.Controls
{
    /// <summary>
    /// The app's data grid: Avalonia's DataGrid with the fork's events (CanCellEditing before BeginningEdit, an
    /// edit-ended event that tells whether Enter ended it), a Sorted event that tells the new direction, pointer-release and column-resize events, and the
    /// scroll-bar switches its views set.
    /// </summary>
    public class BHDataGrid : DataGrid
    {
        public static readonly StyledProperty<bool> IsColumnResizingEnabledProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(IsColumnResizingEnabled), true);
        public static readonly StyledProperty<bool> RightAlignScrollbarsProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(RightAlignScrollbars), true);
        public static readonly StyledProperty<bool> ShowHScrollBarProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(ShowHScrollBar), true);
        public static readonly StyledProperty<bool> ShowVScrollBarProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(ShowVScrollBar), true);
        public static readonly StyledProperty<bool> AllowFilterProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(AllowFilter));
        public static readonly StyledProperty<bool> IsFilterEnabledProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(IsFilterEnabled));
        public static readonly StyledProperty<bool> CanUserAddRowsProperty =
            AvaloniaProperty.Register<BHDataGrid, bool>(nameof(CanUserAddRows));

        public static readonly StyledProperty<Avalonia.Controls.Templates.IDataTemplate> ToggleRowTemplateProperty =
            AvaloniaProperty.Register<BHDataGrid, Avalonia.Controls.Templates.IDataTemplate>(nameof(ToggleRowTemplate));
        public static readonly StyledProperty<Avalonia.Media.IBrush> BackgroundExpandedProperty =
            AvaloniaProperty.Register<BHDataGrid, Avalonia.Media.IBrush>(nameof(BackgroundExpanded));

        /// <summary>The fork's name for the row details template.</summary>
        public Avalonia.Controls.Templates.IDataTemplate DetailsTemplate
        {
            get => RowDetailsTemplate;
            set => RowDetailsTemplate = value;
        }

        public Avalonia.Controls.Templates.IDataTemplate ToggleRowTemplate
        {
            get => GetValue(ToggleRowTemplateProperty);
            set => SetValue(ToggleRowTemplateProperty, value);
        }

        public Avalonia.Media.IBrush BackgroundExpanded
        {
            get => GetValue(BackgroundExpandedProperty);
            set => SetValue(BackgroundExpandedProperty, value);
        }

        private bool _endedWithEnter;
        private bool _headerPointerDown;
        private bool _selectionChangedByPress;

        public BHDataGrid()
        {
            base.CellEditEnded += (_, e) =>
            {
                var enter = _endedWithEnter;
                _endedWithEnter = false;
                CellEditEnded?.Invoke(this, new BHDataGridCellEditEndedEventArgs(e.Column, e.Row, e.EditAction, enter));
            };
            base.CellPointerPressed += (_, e) =>
                CellPointerPressed?.Invoke(this, new BHDataGridCellPointerPressedEventArgs(e.Cell, e.Row, e.Column, e.PointerPressedEventArgs));
            Columns.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (BHDataGridColumn column in e.NewItems)
                        column.PropertyChanged += OnColumnPropertyChanged;
                if (e.OldItems != null)
                    foreach (BHDataGridColumn column in e.OldItems)
                        column.PropertyChanged -= OnColumnPropertyChanged;
            };
            AddHandler(KeyDownEvent, (_, e) =>
            {
                _endedWithEnter = e.Key == Key.Enter;
                IsKeyMouseDown = true;
            }, RoutingStrategies.Tunnel, true);
            AddHandler(PointerPressedEvent, OnAnyPointerPressed, RoutingStrategies.Tunnel, true);
            AddHandler(PointerReleasedEvent, OnAnyPointerReleased, RoutingStrategies.Tunnel, true);
            AddHandler(PointerCaptureLostEvent, (_, _) => _headerPointerDown = false, RoutingStrategies.Tunnel, true);
            SelectionChanged += (_, _) => _selectionChangedByPress = true;
            AddHandler(PointerPressedEvent, OnRowPointerPressed, RoutingStrategies.Bubble, true);
        }

        protected override Type StyleKeyOverride => typeof(DataGrid);

        /// <summary>Whether the user may drag column edges (with CanUserResizeColumns).</summary>
        public bool IsColumnResizingEnabled { get => GetValue(IsColumnResizingEnabledProperty); set => SetValue(IsColumnResizingEnabledProperty, value); }
        public bool RightAlignScrollbars { get => GetValue(RightAlignScrollbarsProperty); set => SetValue(RightAlignScrollbarsProperty, value); }
        /// <summary>False hides the horizontal scroll bar.</summary>
        public bool ShowHScrollBar { get => GetValue(ShowHScrollBarProperty); set => SetValue(ShowHScrollBarProperty, value); }
        /// <summary>False hides the vertical scroll bar.</summary>
        public bool ShowVScrollBar { get => GetValue(ShowVScrollBarProperty); set => SetValue(ShowVScrollBarProperty, value); }
        public bool AllowFilter { get => GetValue(AllowFilterProperty); set => SetValue(AllowFilterProperty, value); }
        public bool IsFilterEnabled { get => GetValue(IsFilterEnabledProperty); set => SetValue(IsFilterEnabledProperty, value); }
        public bool CanUserAddRows { get => GetValue(CanUserAddRowsProperty); set => SetValue(CanUserAddRowsProperty, value); }

        /// <summary>Raised first when a cell is about to be edited; cancelling it keeps the cell read-only.</summary>
        public event EventHandler<BHDataGridBeginningEditEventArgs> CanCellEditing;
        public new event EventHandler<BHDataGridCellEditEndedEventArgs> CellEditEnded;
        public new event EventHandler<BHDataGridCellPointerPressedEventArgs> CellPointerPressed;
        public event EventHandler<BHDataGridCellPointerReleasedEventArgs> CellPointerReleased;
        /// <summary>Raised after a left press on a row that left the selection as it was (a click on the selected row).</summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionPostChanged;
        /// <summary>Raised after the rows were sorted by a column header click.</summary>
        public event EventHandler<BHDataGridColumnSortEventArgs> Sorted;
        /// <summary>Raised while the user drags a column's edge.</summary>
        public event EventHandler<BHDataGridColumnResizingEventArgs> ColumnResizing;

        /// <summary>The title of the grid's panel (the details grid shows its view model's).</summary>
        public string Title { get; set; }

        /// <summary>Set by a key press or a pointer press in the grid, so a selection change can tell the
        /// user's from one made by code (which clears it first).</summary>
        public bool IsKeyMouseDown { get; set; }

        /// <summary>Whether <paramref name="slot"/> is no row of the grid.</summary>
        public bool IsSlotOutOfBounds(int slot) => slot < 0 || ItemsSource == null || slot >= ItemsSource.Cast<object>().Count();

        /// <summary>
        /// Scrolls the row at <paramref name="slot"/> (and the column at <paramref name="columnIndex"/>) into view;
        /// wantToBeFirst: as the top row; isCheckVisible: not at all when the row is already shown.
        /// </summary>
        public void ScrollSlotIntoView(int columnIndex, int slot, bool wantToBeFirst = false, bool isCheckVisible = false)
        {
            if (IsSlotOutOfBounds(slot))
                return;
            var items = ItemsSource.Cast<object>().ToList();
            if (isCheckVisible && GetVisibleRows().OfType<DataGridRow>().Any(r => r.GetIndex() == slot))
                return;
            var column = columnIndex >= 0 && columnIndex < Columns.Count ? Columns[columnIndex] : null;
            if (wantToBeFirst)
            {
                // With the row a page further down at the bottom, the row itself is the top one.
                int shown = Math.Max(1, GetVisibleRows().Count());
                ScrollIntoView(items[Math.Min(slot + shown - 1, items.Count - 1)], column);
            }
            ScrollIntoView(items[slot], column);
        }

        /// <summary>The rows that are realized and shown, top to bottom.</summary>
        public IEnumerable<Control> GetVisibleRows() =>
            this.GetVisualDescendants().OfType<BHDataGridRow>().Where(r => r.IsVisible).OrderBy(r => r.GetIndex()).Cast<Control>().ToList();

        protected override void OnColumnSorting(DataGridColumnEventArgs e)
        {
            base.OnColumnSorting(e);
            if (e.Handled)
                return;
            var column = e.Column;
            // The grid sorts after this call returns: tell the direction once it has.
            Dispatcher.UIThread.Post(() =>
            {
                var header = this.GetVisualDescendants().OfType<BHDataGridColumnHeader>()
                    .FirstOrDefault(h => ReferenceEquals(h.Content, column.Header) || Equals(h.Content, column.Header));
                Sorted?.Invoke(this, new BHDataGridColumnSortEventArgs(column, header, GetSortDirection(column)));
            });
        }

        /// <summary>The direction the rows are sorted by <paramref name="column"/>, or null when they aren't.</summary>
        public ListSortDirection? GetSortDirection(BHDataGridColumn column)
        {
            if (CollectionView is not DataGridCollectionView view || view.SortDescriptions.Count == 0)
                return null;
            var path = column.SortMemberPath;
            if (string.IsNullOrEmpty(path) && column is BHDataGridBoundColumn bound && bound.Binding is Binding binding)
                path = binding.Path;
            var sort = view.SortDescriptions.FirstOrDefault(s => s.PropertyPath == path);
            if (sort == null && string.IsNullOrEmpty(path) && view.SortDescriptions.Count == 1)
                sort = view.SortDescriptions[0];
            return sort?.Direction;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == ShowHScrollBarProperty)
                HorizontalScrollBarVisibility = change.GetNewValue<bool>() ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            else if (change.Property == ShowVScrollBarProperty)
                VerticalScrollBarVisibility = change.GetNewValue<bool>() ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            else if (change.Property == IsColumnResizingEnabledProperty && !change.GetNewValue<bool>())
                CanUserResizeColumns = false;
        }

        protected override void OnBeginningEdit(BHDataGridBeginningEditEventArgs e)
        {
            CanCellEditing?.Invoke(this, e);
            if (!e.Cancel)
                base.OnBeginningEdit(e);
        }

        private void OnAnyPointerPressed(object sender, PointerPressedEventArgs e)
        {
            _selectionChangedByPress = false;
            _headerPointerDown = (e.Source as Visual)?.FindAncestorOfType<BHDataGridColumnHeader>(true) != null;
            IsKeyMouseDown = true;
        }

        private void OnRowPointerPressed(object sender, PointerPressedEventArgs e)
        {
            if (_selectionChangedByPress || SelectionPostChanged == null || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
                || (e.Source as Visual)?.FindAncestorOfType<BHDataGridRow>(true) == null)
                return;
            SelectionPostChanged.Invoke(this, new SelectionChangedEventArgs(SelectionChangedEvent, Array.Empty<object>(), Array.Empty<object>()) { Source = this });
        }

        private void OnAnyPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            _headerPointerDown = false;
            if (CellPointerReleased == null || e.Source is not Visual source)
                return;
            var cell = source.FindAncestorOfType<BHDataGridCell>(true);
            var row = cell?.FindAncestorOfType<BHDataGridRow>();
            if (cell == null || row == null)
                return;
            var column = Columns.FirstOrDefault(c => ReferenceEquals(c.GetCellContent(row), cell.Content));
            CellPointerReleased.Invoke(this, new BHDataGridCellPointerReleasedEventArgs(cell, row, column, e));
        }

        private void OnColumnPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
        {
            // Only a drag on a header is the user resizing; widths set by code raise nothing.
            if (e.Property != BHDataGridColumn.WidthProperty || !_headerPointerDown)
                return;
            var oldWidth = e.GetOldValue<BHDataGridLength>();
            var newWidth = e.GetNewValue<BHDataGridLength>();
            ColumnResizing?.Invoke(this, new BHDataGridColumnResizingEventArgs((BHDataGridColumn)sender,
                oldWidth.IsAbsolute ? oldWidth.Value : oldWidth.DisplayValue, newWidth.IsAbsolute ? newWidth.Value : newWidth.DisplayValue));
        }
    }

    /// <summary>The fork's text column: a DataGridTextColumn that can sit in a BHDataGrid's column list.</summary>
    public class BHDataGridTextColumn : DataGridTextColumn
    {
    }

    /// <summary>The fork's template column (CellTemplate / CellEditingTemplate).</summary>
    public class BHDataGridTemplateColumn : DataGridTemplateColumn
    {
    }
}
