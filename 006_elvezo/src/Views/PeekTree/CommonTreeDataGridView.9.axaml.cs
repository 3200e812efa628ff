/*
 * Hosts a tree data grid of music items and routes keyboard, pointer and double-tap input for it.
 * The constructor registers key and pointer handlers so they run before child controls handle the
 * event. Key-down turns column sorting off while it acts on Space or Ctrl+A, then turns sorting
 * back on, resizes the columns and snapshots the row selection into SelectedItems. Key-up clears
 * whichever search box has focus and shows the scroll viewers again. Double-tap starts playback
 * and restarts the playlist timer. The handlers share state through Settings, mainly
 * CurrentRowsModel and SelectedDataGridName.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ATL;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGridRowsSource;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using elvezo.Helper.Platform;
using elvezo.Helper.Platform.OSVersionHelper;
using elvezo.Helper.UI.PeekTree;
using elvezo.Loggers;
using elvezo.Models.PeekTree;
using elvezo.Settings.BasicSettings;
using elvezo.Views.Menu.FileMenu.DownloaderContextMenu;
using Control = Avalonia.Controls.Control;
using PowerPackMobileClient = elvezo.TCP.PowerPackMobileClient;
using TreeDataGrid = Avalonia.Controls.TreeDataGrid;
using ViewMode = elvezo.Views.Menu.GlobalMenu.ViewMenu.ViewMenu.ViewMode;

namespace elvezo.Views.PeekTree
{
	public partial class CommonTreeDataGridView : UserControl
	{
		#region Constructor
		public CommonTreeDataGridView()
		{
			InitializeComponent();

			// Starts empty, so code that reads SelectedItems before the first key-down gets an
			// empty list rather than null.
			SelectedItems = new List<Music>();

			this.AddHandler(PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);

			this.AddHandler(KeyDownEvent, DataGrid_PreviewKeyDown, RoutingStrategies.Tunnel);

			// OnKeyUp is attached for both the tunnel and the bubble phase. Arrow keys are never
			// marked handled, so one release can run it twice; Escape sets Handled on the first
			// pass.
			this.AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Tunnel);
			this.AddHandler(KeyUpEvent, OnKeyUp, RoutingStrategies.Bubble);


		}
		#endregion // Constructor

		#region Templates
		private static IDataTemplate CreateCloudPackItemTemplate()
		{
			// The template ignores its item and builds new content for each realized
			// CloudPackItem.
			return new FuncDataTemplate<CloudPackItem>((_, _) => BuildCloudPackItemContent());
		}
		#endregion // Templates

        #region Clipboard_api
        private static async Task<string?> GetClipboardText()
		{
			// Returns null when there is no top level or clipboard. App.MainWindow must already be
			// set.
			IClipboard? clipboard = TopLevel.GetTopLevel(App.MainWindow!)?.Clipboard;
			if (clipboard != null)
				return await clipboard.GetTextAsync();
			return null;
		}
		#endregion // Clipboard_api

		#region DataGrid_keyboard_commands

		private void DataGrid_PreviewKeyDown(object? sender, KeyEventArgs e)
		{
			if (TreeDataGrid1.GetValue(TreeDataGrid.CanUserSortColumnsProperty))
				TreeDataGrid1.SetValue(TreeDataGrid.CanUserSortColumnsProperty, false);

			// This return comes before the step that re-enables sorting, so sorting stays off
			// until a later key-down passes this check.
			if (!HasValidItemContext())
				return;

            switch (e.Key)
            {
                case Key.Space:
                    {
                        // Inverts Focused on each selected item. Reassigning ItemsSource makes the
                        // grid rebuild its rows from the current model.
                        ForHostSelectedItems(song => song.Focused = !song.Focused);
                        TreeDataGrid1.ItemsSource = Settings.CurrentRowsModel?.Items;
                        e.Handled = true;
                        break;
                    }
                case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                    {
                        ForHostSelectedItems(song => song.Focused = false);

                        var rowsModel = Settings.CurrentRowsModel;
                        var rows = (IReadOnlySelectionModel<TreeDataGridRowModel>)TreeDataGrid1.Rows!;
                        rows.Clear();

                        // With no rows model, the key is left unhandled but still reaches the
                        // sorting re-enable below.
                        if (rowsModel == null)
                            break;

                        // Without checkboxes, the models of the selectable rows go to the
                        // selection model. With checkboxes, each item's Selected is set to its
                        // IsSelectable, so non-selectable items end up unchecked.
                        if (!rowsModel.HasCheckBoxes)
                        {
							var selectable = Settings.CurrentRowsModel?.ModelRows
                                .Where(t => t.IsSelectable)
                                .Select(t => t.TModel).ToList();

                            Selection.Select(TreeDataGrid1, selectable);
                        }
						else
						{
							var songs = rowsModel.Items;
							foreach (var song in songs)
                                song.Selected = song.IsSelectable;
                        }

                        e.Handled = true;
                        break;
                    }
            }

            if (TreeDataGrid1.GetValue(BHDataGrid.CanUserSortColumnsProperty) == false)
            {
                TreeDataGrid1.SetValue(BHDataGrid.CanUserSortColumnsProperty, true);
                ResizeColumns();
            }

            // Runs after every key that passes the context check, unrelated keys included, so
            // SelectedItems tracks the grid's row selection.
            SelectedItems = ((ITreeDataGridSource<Music>)TreeDataGrid1.Source!).RowSelection!.SelectedItems.ToList()!;
        }
        
		#pragma warning disable AVP1000
        /// <summary>
        /// Reacts only to Ctrl+O. The flyout is created once and reused. It opens at a position
        /// KeyboardHelper works out from the sender grid.
        /// </summary>
        private async void OnPlaylistControlKeyUp(object? sender, KeyEventArgs e)
        {
            Debug.WriteLine("CommonTreeDataGridView OnPlaylistControlKeyUp");

            if (e.Key is not Key.O || !e.KeyModifiers.HasFlag(KeyModifiers.Control))
                return;

            TrackMenuFlyout ??= new TrackMenuFlyout();
            e.Handled = true;

            StandardPlaylistDG = sender as BHDataGrid;

            var keyboardPositionOrPreferable = KeyboardHelper.GetPosition(StandardPlaylistDG!);
            await TrackMenuFlyout.ShowAtAsync(TreeDataGrid1, true,
                contextFlyoutBtn: keyboardPositionOrPreferable);
        }
#pragma warning restore AVP1000

        private void OnKeyUp(object? sender, KeyEventArgs e)
		{
			Debug.WriteLine("CommonTreeDataGridView OnKeyUp");

            // Only the four arrow keys and Escape get past this check, and all five end by showing
            // the scroll viewers again.
            if (e.Key != Key.Left &&
                e.Key != Key.Right &&
                e.Key != Key.Up &&
                e.Key != Key.Down &&
                e.Key != Key.Escape)
                return;

            if (e.Key == Key.Escape)
            {
				// Each search box is checked on its own. For example, if SearchBoxDD1 has focus,
				// it is cleared and focus returns to the main region. If none has focus, the host
				// view gives up focus instead.
				bool foundIt = false, foundItNow;

                foundItNow = SearchBox.IsFocused;
                if (foundItNow) { foundIt = true;
                    SearchBox.Clear(); }
                foundItNow = SearchBoxDD1.IsFocused;
                if (foundItNow) { foundIt = true;
                    SearchBoxDD1.Clear(); }
                foundItNow = SearchBoxDD2.IsFocused;
                if (foundItNow) { foundIt = true;
                    SearchBoxDD2.Clear(); }
                if (foundIt)
                    FocusOnMainRegion();
                else
                    HostView.FocusOut();
                e.Handled = true;
            }

            ShowVerticalScrollViewer(MainHostSv);
            ShowVerticalScrollViewer(StandardPlaylistSv);
            return;
        }

        #endregion // DataGrid_keyboard_commands

        #region DoubleTap_event
        public void DataGrid_OnDoubleTapped(object? sender, TappedEventArgs e)
        { 
            // The playlist branch runs only when the first resolved index reports int.MaxValue
            // children and the sender carries a DataContext.
            if (
                TreeDataGrid1.Rows!
                    .ModelIndexPath(TreeDataGrid1.Rows!.ModelIndexPath(
                        TreeDataGrid1.ItemsSource!.Cast<Music>().ToList()))
                    .FirstOrDefault().GetChildCount() == int.MaxValue &&
                sender is Control { DataContext: { } } senderControl)
            {
                e.Handled = true;
                
                // Expects the sender to be a Grid inside a Border inside a DataGrid. Keyboard
                // focus within that grid sets the library flag.
                var playlistDg = ((DataGrid)((Border)((Grid)sender).Parent!).Parent!);
                bool isPlaylistLibrary = playlistDg.IsKeyboardFocusWithin;


                AutoGeneratePlaylist(isPlaylistLibrary); // Add or Insert
                // SelectedDataGridName holds "DataGrid3" only while the add call runs, then goes
                // back to null.
                Settings.SelectedDataGridName = "DataGrid3";
                AddSongsToTemporaryPlaylist(
                    new[] { ((PlaylistDataItem)senderControl.DataContext).FolderPath },
                    false);
                Settings.SelectedDataGridName = null;
                PlayMusicAndWriteSongInformation();
                return;
            }

            var playSongs = GetSongListForPlay();
            // A null song list restarts the timer without playing anything.
            if (playSongs == null)
            {
                if (PlaylistTimer != null)
                {
                    PlaylistTimer.Start();
                }

                return;
            }


            // run
            PlaySongs(playSongs);

            if (PlaylistTimer != null)
            {
                PlaylistTimer.Start();
            }
        }
        #endregion // DoubleTap_event

        #region Lookup_tooltip
        
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            Debug.WriteLine("CommonTreeDataGridView OnPointerPressed");
            // Because this handler is registered for the tunnel phase, the scroll viewers are
            // shown before any child control handles the press.
            ShowVerticalScrollViewer(MainHostSv);
            ShowVerticalScrollViewer(StandardPlaylistSv);
        }
        #endregion // Lookup_tooltip
    }
}
