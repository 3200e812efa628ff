/*
 * Headless UI tests of BHDataGrid. ShowGrid builds a two-column grid over a list of the local
 * Sound class, shows it in a window and drains the dispatcher so the rows are realised. ShownNames
 * reads the Name of each visible row's DataContext. One test checks that a collection change shows
 * up and that clicking a header sorts the rows and raises Sorted. The other checks the order of
 * the edit events and that a cancel from CanCellEditing stops the edit.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace AppUI.Tests
{
    public class BHDataGridTests
    {
        /// <summary>
        /// A minimal row type; the column bindings find its properties through nameof.
        /// </summary>
        public class Sound
        {
            public string Name { get; set; }
            public int Length { get; set; }
        }

        private static (Window, BHDataGrid) ShowGrid(IEnumerable<Sound> items)
        {
            // With AutoGenerateColumns off, only the two columns added below exist, so Columns[0]
            // is the Name column.
            var grid = new BHDataGrid { AutoGenerateColumns = false, CanUserSortColumns = true, ItemsSource = items };
            grid.Columns.Add(new BHDataGridTextColumn { Header = "Name", Binding = new Binding(nameof(Sound.Name)) });
            grid.Columns.Add(new BHDataGridTextColumn { Header = "Length", Binding = new Binding(nameof(Sound.Length)) });
            var window = new Window { Width = 600, Height = 400, Content = grid };
            window.Show();
            // RunJobs runs the pending layout work, so visible rows exist before any assertion
            // reads them.
            Dispatcher.UIThread.RunJobs();
            return (window, grid);
        }

        private static List<string> ShownNames(BHDataGrid grid) =>
            grid.GetVisibleRows().Select(r => ((Sound)r.DataContext).Name).ToList();

        [AvaloniaFact]
        public void Shows_the_bound_rows_and_sorts_by_a_clicked_header()
        {
            // An ObservableCollection raises a change notification on the later Add, which the
            // grid follows without ItemsSource being set again.
            var sounds = new ObservableCollection<Sound>
            {
                new() { Name = "Rain", Length = 3 }, new() { Name = "Door", Length = 1 }, new() { Name = "Wind", Length = 2 }
            };
            var (window, grid) = ShowGrid(sounds);
            // Before any sort, rows keep the order of the collection.
            Assert.Equal(new[] { "Rain", "Door", "Wind" }, ShownNames(grid));

            sounds.Add(new Sound { Name = "Bell", Length = 4 });
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(4, ShownNames(grid).Count);

            var sorted = new List<BHDataGridColumnSortEventArgs>();
            grid.Sorted += (_, e) => sorted.Add(e);
            var header = grid.GetVisualDescendants().OfType<DataGridColumnHeader>().Single(h => Equals(h.Content, "Name"));
            // The header's centre is turned into window coordinates because the headless mouse
            // events are raised on the window.
            var point = header.TranslatePoint(new Point(header.Bounds.Width / 2, header.Bounds.Height / 2), window).Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();

            // Sorted ascending by Name; "Bell" was added after the grid was shown, so the sort
            // covers the added row too.
            Assert.Equal(new[] { "Bell", "Door", "Rain", "Wind" }, ShownNames(grid));
            var args = Assert.Single(sorted);
            Assert.Same(grid.Columns[0], args.Column);
            Assert.Same(header, args.ColumnHeader);
            Assert.Equal(ListSortDirection.Ascending, args.SortDirection);

            // A second click on the same header turns the sort to descending, which puts "Wind"
            // first.
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(ListSortDirection.Descending, sorted.Last().SortDirection);
            Assert.Equal("Wind", ShownNames(grid).First());
        }

        [AvaloniaFact]
        public void Raises_the_edit_events_with_the_forks_arguments_and_honours_a_cancel()
        {
            var (window, grid) = ShowGrid(new List<Sound> { new() { Name = "Rain", Length = 3 } });
            var seen = new List<string>();
            // The handler reads this captured flag, so one handler can refuse the first edit and
            // allow the second.
            var cancel = true;
            grid.CanCellEditing += (_, e) => { seen.Add("can:" + e.Column.Header); e.Cancel = cancel; };
            grid.BeginningEdit += (_, e) => seen.Add("begin:" + ((Sound)e.Row.DataContext).Name);
            grid.PreparingCellForEdit += (_, e) => seen.Add("prepare:" + e.EditingElement.GetType().Name);
            grid.CellEditEnded += (_, e) => seen.Add("ended:" + e.EditAction);

            grid.SelectedIndex = 0;
            grid.CurrentColumn = grid.Columns[0];
            // When CanCellEditing cancels, BeginEdit returns false and none of the later edit
            // events fire.
            Assert.False(grid.BeginEdit());
            Assert.Equal(new[] { "can:Name" }, seen);

            // The app's handler lets editable cells through.
            seen.Clear();
            cancel = false;
            Assert.True(grid.BeginEdit());
            Dispatcher.UIThread.RunJobs();
            // Cancelling the edit is reported to CellEditEnded with the Cancel action.
            grid.CancelEdit();
            Assert.Equal(new[] { "can:Name", "begin:Rain", "prepare:TextBox", "ended:Cancel" }, seen);
        }
    }
}
