/*
 * Code-behind for a control holding two tree data grids: TreeDataGrid shows search results and
 * TreeDataGrid2 shows the playback list. The constructor first hooks header styling, visibility
 * and the keyboard events of a global input hook, then takes its view model from DataContext and
 * hands it both grids. OnLoaded reapplies grid and header styling on every load but attaches
 * view-model handlers once, guarded by a flag; those handlers refresh the spectrum source, scroll
 * tracking and column sizing when items change, and report the playback scroll bar on selection.
 * Separate handlers swap the cell template of one editable column when editing begins and build
 * reflection-based comparers when search columns are sorted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using elvezoAvalonia.Enums;
using elvezoAvalonia.Services;
using elvezo.Helper.PlayerEngine;
using elvezoAvalonia.Models;
using elvezo.Database;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Media.Animation;
using FluentAvalonia.UI.Windowing;
using Newtonsoft.Json;
using ReactiveUI;
using System;
using System.Collections.Generic;
using elvezo.Helper;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Threading.Tasks;
using static elvezoAvalonia.Enums.CustomEnum;
using elvezo.Exceptions;
using Avalonia.Media;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using elvezoAvalonia.ViewModels.NodeTree;
using System.Reactive;
using Avalonia.Controls.Models.TreeDataGrid;
using elvezo.Models.NodeTree;
using elvezoAvalonia.ViewModels.ItemModel;
using Avalonia.Controls.Selection;
using Avalonia.Controls.Metadata;
using Avalonia.Data;
using CommunityToolkit.Mvvm.ComponentModel;

namespace elvezo.Views.NodeTree {
    public partial class CommonTreeDataGridView : GlobalUserControl {
        /// <summary>
        /// Cast from DataContext at the end of the constructor; the handlers registered before that
        /// line read it only when they fire.
        /// </summary>
        private readonly CommonTreeDataGridViewModel _viewModel;

        /// <summary>
        /// Global input hook whose keyboard events the constructor subscribes to.
        /// </summary>
        private readonly CustomInputHook _gInputHook = new();

        /// <summary>
        /// OnLoaded can run each time the control is attached to the visual tree, so this flag
        /// keeps the view-model and selection handlers from being subscribed again and firing once
        /// per load.
        /// </summary>
        private bool _viewModelHandlersAttached;

        public CommonTreeDataGridView() {
            InitializeComponent();
            // With no header content the header copies the control's own corner radius; with
            // content, search result detail nodes get rounded top corners only (6, 6, 0, 0) and
            // every other node type gets all four corners at 6.
            Header.PropertyChanged += (_, e) => {
                if (e.Property == ContentProperty) {
                    if (Header.Content == null) {
                        Header.CornerRadius = new CornerRadius(CornerRadius.TopLeft, CornerRadius.TopRight, CornerRadius.BottomRight, CornerRadius.BottomLeft);
                    }
                    else {
                        if (_viewModel.CurrentNodeType == NodeType.SearchResultDetail) {
                            Header.CornerRadius = new CornerRadius(6, 6, 0, 0);
                        }
                        else {
                            Header.CornerRadius = new CornerRadius(6, 6, 6, 6);
                        }
                    }
                }
            };

            // Each time the control becomes visible it pushes its ResultState and PlaybackState to
            // the nearest DockablePages ancestor.
            PropertyChanged += (_, e) => {
                if (e.Property == IsVisibleProperty && IsVisible) {
                    var dp = this.FindAncestorOfType<DockablePages>();
                    dp.UpdateResultOrPlaybackStateTexts(ResultState, PlaybackState);
                }
            };

            // Any typing key turns on editing for the selected playback row; with no selection
            // nothing happens.
            _gInputHook.KeyboardTypingPressed += (_, action) => {
                var item = _viewModel.PlaybackNodeList.SelectedItem;
                if (item != null) {
                    item.EditingEnabled = true;
                }
            };
            _gInputHook.KeyboardEditKeyPressed += (_, _) => KeyboardEditInHook();
            _gInputHook.PreviewKeyboardEditKeyPressed += async (_, key) => await PreviewKeyboardEditInHook(key);
            // Finds the FANavigationView inside "CurrentContentHolder" of the single-view main
            // view, selects the menu item tagged "Search" and shows a new DynamicSearchView; under
            // any other lifetime app is null and nothing happens, and First throws if no item
            // carries that tag.
            _gInputHook.KeyboardCopyPressed += async (_, _) => {
                var app = Application.Current.ApplicationLifetime as ISingleViewApplicationLifetime;
                if (app?.MainView.FindControl<ContentControl>("CurrentContentHolder")?.GetVisualDescendants<FANavigationView>().FirstOrDefault() is { } nav) {
                    var tvi = (NavigationViewItem)nav.MenuItems.First(static i => ((NavigationViewItem)i).Tag!.ToString() == "Search");
                    nav.SelectedItem = tvi;
                    nav.Content = null;
                    nav.Content = new DynamicSearchView();
                }
                await Task.CompletedTask;
            };
            // Runs only while playback is active and the spectrum analyzer is enabled; if the FFT
            // call returns false nothing is forwarded.
            _gInputHook.KeyboardKeyPressed += () => {
                if (Bass4Net.PlaybackState == Bass4NetPlaybackState.BASS_ACTIVE_PLAYING) {
                    if (!ConfigEntity.IsSpectrumAnalyzerEnabled) {
                        return;
                    }
                    // Holds 64 floats, that is 64 * 4 = 256 bytes, and the byte length is what the
                    // FFT call receives.
                    byte[] spectrumBuffer = new byte[64 * sizeof(float)];
                    if (Bass4NetService.Instance.GetSpectrumFftDataArray(spectrumBuffer, spectrumBuffer.Length, ConfigEntity.SpectrumFftMode)) {
                        // Sync status stays LyricsSyncFailed with a null lyric unless lyrics
                        // display is enabled and the current lyrics list has at least one entry,
                        // in which case the current line is sent.
                        var statuses = PlaybackStreamSyncStatus.LyricsSyncFailed;
                        LrcModel? lrcModel = null;
                        if (ConfigEntity.IsLrcDisplayEnabled
                            && LrcUtil.Instance.CurrentLyricsList != null!
                            && LrcUtil.Instance.CurrentLyricsList?.Count > 0) {
                            statuses = PlaybackStreamSyncStatus.LyricsSyncSuccess;
                            lrcModel = LrcUtil.Instance.GetCurrLrc();
                        }
                        _viewModel.WeakRefToPlayBackControlViewModelDynData?.UpdatePlaybackStreamSync(statuses, lrcModel, spectrumBuffer);
                    }
                }
            };

            // A DataContext of another type makes this cast throw, and a null DataContext fails on
            // the next line.
            _viewModel = (CommonTreeDataGridViewModel)DataContext!;

            _viewModel.SearchResultDataGrid = TreeDataGrid;
            _viewModel.PlaybackDataGrid = TreeDataGrid2;
        }

        private void InitializeComponent() {
            AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Template shown for the recent search root entries
        /// </summary>
        private IDataTemplate RecentSearchRootTemplate => new FuncDataTemplate<RecentSearchRoot>((_, _) => CreateRecentSearchRootContent());

        /// <summary>
        /// Column resizing and header styling below are reapplied on every load; only the part
        /// after the flag check runs once.
        /// </summary>
        protected override async void OnLoaded(RoutedEventArgs e) {
            base.OnLoaded(e);

            TreeDataGrid.CanUserResizeColumns = Global.MinWidthTrigger;
            TreeDataGrid2.CanUserResizeColumns = Global.MinWidthTrigger;

            // Gives each column header one fully transparent brush (alpha 0) used for both
            // background and border; ToList snapshots the headers before they are changed.
            this.GetVisualDescendants<DataGridColumnHeader>().ToList().ForEach(static key => key.Background = key.BorderBrush = new SolidColorBrush() { Color = Avalonia.Media.Color.FromArgb(0, 0, 0, 0) });

            this.FindAncestorOfType<DockablePages>()!.GridViewGroupStart.Background = Global.LeftGroupBrush;

            if (_viewModelHandlersAttached) {
                return;
            }
            _viewModelHandlersAttached = true;

            // Runs on every item collection change, re-registering the spectrum source with the
            // playback file names when the analyzer is enabled.
            _viewModel.ItemCollectionChanged += async () => {
                if (ConfigEntity.IsSpectrumAnalyzerEnabled) {
                    Bass4NetService.Instance.UpdateFxDSPSpectrumFftDataArrayHandle(_viewModel.PlaybackNodeEntities.Select(static i => i.Filename!));
                }

                var scrollViewer = TreeDataGrid2.FindDescendantOfType<ScrollViewer>()!;
                // Removing before adding leaves exactly one scroll subscription even though this
                // handler runs repeatedly.
                scrollViewer.ScrollChanged -= PlaybackScrollViewer_OnScrollChanged;
                scrollViewer.ScrollChanged += PlaybackScrollViewer_OnScrollChanged;

                // Scrolls the selected playback row into view unless the node type is
                // SearchResultDetail and the search view is not scrollable; for example
                // SearchResultDetail with ApplicationData null gives false || false, so no scroll.
                if ((ApplicationData?.DynamicSearchViewScrollable ?? false) == true || _viewModel.CurrentNodeType != NodeType.SearchResultDetail) {
                    TreeDataGrid2.ScrollIntoView(_viewModel.PlaybackNodeList.RowSelection!.SelectedIndex);
                }

                // One flag spans both loops, so only the first Auto-width column is resized,
                // searched in the result grid first: with result columns [Pixel, Auto, Auto] only
                // the second changes and the playback loop breaks on its first pass.
                var stopSizing = false;
                foreach (var c in TreeDataGrid.Columns) {
                    if (stopSizing) {
                        break;
                    }
                    if (c.Width.Type == DataGridLengthUnitType.Auto) {
                        c.Width = DataGridLength.SizeToCells;
                        c.MaxWidth = 10000;
                        stopSizing = true;
                    }
                }
                foreach (var c in TreeDataGrid2.Columns) {
                    if (stopSizing) {
                        break;
                    }
                    if (c.Width.Type == DataGridLengthUnitType.Auto) {
                        c.Width = DataGridLength.SizeToCells;
                        c.MaxWidth = 10000;
                        stopSizing = true;
                    }
                }

                await Task.CompletedTask;
            };

            // Selections that add no item are ignored; otherwise the playback grid's scroll bar is
            // stored on DockablePages and passed to OnElementSelectedScrollBar.
            _viewModel!.PlaybackNodeList.SelectionChanged += (_, selectionChanged) => {
                var item = selectionChanged.SelectedItems.FirstOrDefault();
                if (item == null) {
                    return;
                }
                var dp = this.FindAncestorOfType<DockablePages>();
                dp!.SelectedScrollBar = TreeDataGrid2.FindDescendantOfType<ScrollBar>()!;
                dp!.OnElementSelectedScrollBar(TreeDataGrid2.FindDescendantOfType<ScrollBar>()!);
            };
        }

        /// <summary>
        /// True only at offset exactly (0, 0), so any horizontal scroll also counts as not at top.
        /// </summary>
        private void PlaybackScrollViewer_OnScrollChanged(object? sender, ScrollChangedEventArgs e) {
            _viewModel.IsScrolledToTop = TreeDataGrid2.FindDescendantOfType<ScrollViewer>()!.Offset == new Vector(0, 0);
        }

        /// <summary>
        /// Replaced on each qualifying edit start and captured by the cell template, so every text
        /// box the template creates uses the latest instance.
        /// </summary>
        private CompiledBindingExtension? songInfoOnLeftSideData;

        /// <summary>
        /// Adding bindings at runtime to the bound columns (defined in xaml)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlaybackNodeList_OnBeginningEdit(object? sender, TreeDataGridBeginningEditEventArgs e) {
            // Acts only on the column whose header is the integer 1000 and only when the row is an
            // IndexPath whose model is an AvPlaybackNodeEntity.
            if (e.Column != null!
                && e.Column.Header is int i
                && i == 1000
                && e.Row is IndexPath indexPath
                && e.Row.Model is AvPlaybackNodeEntity current) {
                // The template serves every cell of the column, so each cell binds to the entity of
                // its own row, not to the edited one.
                songInfoOnLeftSideData = new CompiledBindingExtension(ReflectionBinding.Parse("$parent[TreeDataGridRow].DataContext"));

                ((EditableTextBoxColumn)e.Column).CellTemplate = new FuncDataTemplate<string?>((str, _) => {
                    // Each cell's text box is bold, starts with the cell string, then has its Text
                    // bound to the row's DataContext; the "nodeTreeTab" class is cleared on
                    // double-tap or context request.
                    var txtbox = new EditableTextBox();
                    txtbox.DoubleTapped += delegate {
                        txtbox.Classes.Clear();
                    };
                    txtbox.ContextRequested += delegate {
                        txtbox.Classes.Clear();
                    };
                    txtbox.FontWeight = FontWeight.Bold;
                    txtbox.Text = str;
                    txtbox.Classes.Add("nodeTreeTab");
                    txtbox.Bind(TextBox.TextProperty, songInfoOnLeftSideData);
                    return txtbox;
                });
                Dispatcher.UIThread.Post(() => { // Immediate Visual refresh in ui thread
                        current.TriggerRefreshTrigger(); // Triggers the DynTriggerPropertyValuesLeftSide
                    });
            }
        }

        private void PlaybackNodeList_OnPreparingCellForEdit(object? sender, TreeDataGridPreparingCellForEditEventArgs e) {
        }

        private void PlaybackNodeList_OnCellEditEnded(object? sender, TreeDataGridCellEditEndedEventArgs e) {
        }

        /// <summary>
        /// Columns of the search results that are sorted by their INFO properties
        /// </summary>
        private static readonly List<string> songInfoMapping = ["Path", "Filename", "Duration", "Format", "Bitrate"];

        /// <summary>
        /// Headers outside the mapping are ignored; Duration, Format and Bitrate clear the comparer
        /// and return, so only Path and Filename get a custom comparer.
        /// </summary>
        private void SearchResultDataGrid_OnSorting(object sender, DataGridColumnEventArgs e) {
            if (e.Column.Header is not string header || !songInfoMapping.Contains(header)) {
                return;
            }

            // Don't allow sorting for type string
            if (e.Column.Header is "Duration" or "Format" or "Bitrate" or "Year") {
                e.Column.CustomSortComparer = null;
                return; // No mapping for string indexing
            }

            // The header's position picks the INFO property: Path reads INFO0, Filename reads
            // INFO1.
            var i = songInfoMapping.IndexOf(header);

            // Reads INFO{i} by reflection from each row and throws on a null row. When both values
            // parse as int they compare numerically, so "9" sorts before "10"; otherwise they
            // compare case-insensitively by ordinal, with a missing property or non-string value
            // treated as null, which sorts before any string.
            int SortFunc(object o1, object o2) {
                ArgumentNullException.ThrowIfNull(o1);
                ArgumentNullException.ThrowIfNull(o2);
                var val1 = o1.GetType().GetProperty($"INFO{i}")?.GetValue(o1);
                var val2 = o2.GetType().GetProperty($"INFO{i}")?.GetValue(o2);
                if (int.TryParse(val1 as string, out int intVal1) && int.TryParse(val2 as string, out int intVal2)) {
                    return intVal1.CompareTo(intVal2);
                }
                return string.Compare(val1 as string, val2 as string, StringComparison.OrdinalIgnoreCase);
            }

            // Each sort request cycles none to ascending, ascending to descending via the negated
            // comparer, and descending back to none with the comparer removed.
            if (e.Column.SortDirection == null) {
                e.Column.SortDirection = DataGridSortDirection.Ascending;
                e.Column.CustomSortComparer = Comparer<object>.Create(SortFunc);
            }
            else if (e.Column.SortDirection == DataGridSortDirection.Ascending) {
                e.Column.SortDirection = DataGridSortDirection.Descending;
                e.Column.CustomSortComparer = Comparer<object>.Create((o1, o2) => -SortFunc(o1, o2));
            }
            else {
                e.Column.SortDirection = null;
                e.Column.CustomSortComparer = null;
                return;
            }
            e.Handled = false; // select sorting method manually since it is important to have the correct song at the correct column
        }
    }
}
