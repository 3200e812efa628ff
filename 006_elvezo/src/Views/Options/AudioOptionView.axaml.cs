/*
 * Code-behind for an audio options view that builds a speaker routing matrix at runtime. The
 * matrix has one 26-pixel column per speaker reported by the sound player, with ten toggle buttons
 * in each column and a row of rotated output labels above it. Each toggle binds two-way to indexed
 * IsTBChecked and IsTBVisible entries on the shared view model instance. After initialization the
 * view gives the view model its builder and mouse-position helpers, and it highlights the matrix
 * column under the pointer with a border. Device combo box events are forwarded to the view model.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;

using elvezo.Helper;
using elvezo.Services;
using elvezo.ViewModels.Options;

#pragma warning disable 8602
namespace elvezo.Views.Options;
public partial class AudioOptionView : UserControl
{

    public AudioOptionView()
    {
        InitializeComponent();

        // On macOS the latency text is hidden.
        if (Utils.IsMacOS() == true)
        {
            txtLatency.IsVisible = false;
        }

        // The matrix is built once here from the current speaker count, before any DataContext
        // check.
        InitRoutingControl();
        // Hooking up the view model waits for Initialized. If the DataContext is not an
        // AudioOptionViewModel then, no delegates or pointer handlers are attached.
        this.Initialized += OnInitialized;

    }

    private void OnInitialized(object? sender, EventArgs e)
    {
        // Subscribe to ViewModel events
        if(this.DataContext is AudioOptionViewModel viewModel)
        {
            // Giving the view model this delegate lets it call InitRoutingControl again to rebuild
            // the whole matrix. Assigning it replaces any delegate set earlier.
            viewModel.InitRoutingControl = InitRoutingControl;
            viewModel.GetMousePosition += GetMatrixGridMousePosition;
            viewModel.GetOutputNameGridMousePosition += GetOutputNameGridMousePosition;
            // The two pointer handlers are the only things that show or hide the column borders.
            MatrixGrid.PointerMoved += HighlightColumn;
            MatrixGrid.PointerExited += LeaveMatrixGrid;
        }
    }

    public Point GetMatrixGridMousePosition(PointerEventArgs e)
    {
        return e.GetPosition(MatrixGrid);
    }

    /// <summary>
    /// Returns the position relative to the grid that holds the label. If the source is a
    /// TextBlock, its parent Grid is used. If the source is itself a Grid, that grid is used.
    /// Otherwise the position is taken relative to the source cast as a Visual.
    /// </summary>
    public Point GetOutputNameGridMousePosition(PointerEventArgs e)
    {
        var source = e.Source as TextBlock;
        if (source == null)
        {
            var source2 = e.Source as Grid;
            if (source2 != null)
            {
                return e.GetPosition(source2);
            }

        } else
        {
            var parent = source.Parent as Grid;
            if (parent != null)
            {
                return e.GetPosition(parent);
            }

        }
        
        return e.GetPosition(e.Source as Visual);
    }


    public void HighlightColumn(object? sender, PointerEventArgs e)
    {
        var grid = sender as Grid;
        if (grid == null)
        {
            return;
        }

        // The same value enables the toggle cells in InitRoutingControl, so no highlighting
        // happens while the cells are editable.
        if (AudioOptionViewModel.Instance?.IdxChannelOrder == 3)   // IsFree
        {
            return;
        }

        var currentPosition = e.GetPosition(grid);
        // Columns are 26 pixels wide, so X = 60 gives 60 / 26 = 2.3, which truncates to column 2.
        var idx = (int)(currentPosition.X / 26);

        var childCells = sender as Grid;

        var speakers = SoundPlayer.Instance.speakers;

        if (speakers == 2)
        {
            return;  // no monitoring matrix for stereo setups
        }

        // A pointer to the right of the last column hides every border. For example, with 6
        // speakers, X = 170 gives idx 6, so all borders are hidden.
        if (idx >= speakers)
        {
            foreach (var child in childCells!.Children)
            {
                if (child is Border row)
                {
                    row.IsVisible = false;
                }

            }
            return;
        }

        // Only Borders are collected, which skips the StackPanels in the same Children collection.
        // InitRoutingControl adds one border per column in column order, so a border's position in
        // this list equals its column.
        List<Border> borderList = new List<Border> { };

        var temp = 0;
        foreach (var child in childCells!.Children)
        {
            if (child is Border row)
            {
                row.IsVisible = false;
                borderList.Add(row);
                temp++;
            }
        }

        // Only the border of the hovered column is left visible; every other border was just
        // hidden.
        var test = borderList[idx] as Border;
        if (test != null)
        {
            test.IsVisible = true;
        }
    }

    /// <summary>
    /// Leaving the grid hides all column borders, except in the editable mode, where nothing is
    /// highlighted.
    /// </summary>
    public void LeaveMatrixGrid(object? sender, PointerEventArgs e)
    {
        if (AudioOptionViewModel.Instance?.IdxChannelOrder == 3)   // IsFree
        {
            return;
        }

        var childCells = sender as Grid;

        foreach (var child in childCells!.Children)
        {
            if (child is Border row)
            {
                row.IsVisible = false;
            }

        }

    }


    /// <summary>
    /// Rebuilds the matrix and its output labels from scratch for the current speaker count. It
    /// returns 0 on every path.
    /// </summary>
    public int InitRoutingControl()
    {
        var rowCount = 10;
        var columnCount = SoundPlayer.Instance.speakers;

        var grid = this.Find<Grid>("MatrixGrid");
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();

        var routingGrid = this.Find<Grid>("RoutingGrid");
        // With two or fewer speakers, the routing grid is hidden and the method returns with
        // MatrixGrid already emptied. OutputNameGrid is not touched on this path.
        if (columnCount <= 2)
        {
            routingGrid!.IsVisible = false;
            Utils.UserLogWrite(LogEventType.Information, $"InitRoutingControl: speakers = {columnCount} matrix visible = {routingGrid.IsVisible}");
            return 0;
        }
        else
        {
            routingGrid!.IsVisible = true;  // when audio device with more the 2 speakers is slected then make routing grid visible
        }

        Utils.UserLogWrite(LogEventType.Information, $"InitRoutingControl: speakers = {columnCount} matrix visible = {routingGrid.IsVisible}");

        var outputGrid = this.Find<Grid>("OutputNameGrid");
        outputGrid.Children.Clear();
        outputGrid.ColumnDefinitions.Clear();

        var routerGrid = this.Find<Grid>("RoutingGrid");
        // Walks a fixed child path inside RoutingGrid and makes the StackPanel at its end visible.
        // The path is: third child Border, its ScrollViewer, that viewer's Grid, the Grid's second
        // child Grid, its first child Grid, and that Grid's first child StackPanel. If any step
        // has the wrong type or too few children, nothing is changed.
        if (routerGrid.Children.Count > 2)
        {
            Border border1 = routerGrid.Children[2] as Border;
            if (border1 != null)
            {
                ScrollViewer viewer1 = border1.Child as ScrollViewer;
                if (viewer1 != null) {
                    Grid grid1 = viewer1.Content as Grid;
                    if (grid1 != null)
                    {
                        if (grid1.Children.Count > 1)
                        {
                            Grid grid2 = grid1.Children[1] as Grid;
                            if (grid2?.Children.Count > 0)
                            {
                                Grid grid3 = grid2.Children[0] as Grid;
                                if (grid3?.Children.Count > 0)
                                {
                                    StackPanel panel1 = grid3.Children[0] as StackPanel;
                                    if (panel1 != null)
                                    {
                                        panel1.IsVisible = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }


        // Ten Auto rows let each column's stack of toggles size the rows.
        grid.RowDefinitions.Clear();
        for (var row = 0; row < rowCount; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var col = 0; col < columnCount; col++)
        {

            var columnDef = new ColumnDefinition(26, GridUnitType.Pixel);
            outputGrid.ColumnDefinitions.Add(columnDef);

            // The label is rotated 270 degrees so the text runs bottom to top above its column.
            // Its text binds two-way to OutputShortNames at the column index.
            var outputName = new TextBlock
            {
                Name = "txtOutput" + col,
                RenderTransform = new RotateTransform { Angle = 270 },
                Width = 100,
                Height = 20,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = Brushes.Transparent,
                TextAlignment = TextAlignment.Left,
                Margin = new Thickness(0, 0, 0, 5),
                FontFamily = new FontFamily("Arial"),
                [!TextBlock.TextProperty] = new Binding("Text")
                {
                    Source = AudioOptionViewModel.Instance,
                    Path = $"OutputShortNames[{col}]",
                    Mode = BindingMode.TwoWay
                }
            };
            outputGrid.Children.Add(outputName);
            Grid.SetColumn(outputName, col);

        }


        for (var col = 0; col < columnCount; col++)
        {
            
            var columnDef = new ColumnDefinition(26, GridUnitType.Pixel);
            grid.ColumnDefinitions.Add(columnDef);
            
            // The border spans all ten rows and starts hidden; HighlightColumn shows it when the
            // pointer is over this column.
            var outBorder = new Border
            {
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Colors.Gray, 1),
                Name = "Bd" + col,
                IsVisible = false,
            };

            grid.Children.Add(outBorder);

            Grid.SetColumn(outBorder, col);
            Grid.SetRow(outBorder, 0);
            Grid.SetRowSpan(outBorder, rowCount);

            var panel = new StackPanel
            {
                Name = "SP" + col,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0)
            };
            for (var row = 0; row < rowCount; row++)
            {
                // IsEnabled is read once at build time and is not bound. After a mode change, the
                // matrix must be rebuilt for the new enabled state to apply.
                var cell = new ToggleButton()
                {
                    IsEnabled = (AudioOptionViewModel.Instance?.IdxChannelOrder == 3),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Height = 22,
                    Margin = new Thickness(2),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    Focusable = false,
                    [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked")
                    {
                        Source = AudioOptionViewModel.Instance,
                        Path = "IsTBChecked[" + (col * 10 + row) +"]",
                        Mode = BindingMode.TwoWay
                    },
                    [!IsVisibleProperty] = new Binding("IsVisible")
                    {
                        Source = AudioOptionViewModel.Instance,
                        Path = "IsTBVisible[" + (col * 10 + row) + "]",
                        Mode = BindingMode.TwoWay
                    },

                    Background = Brushes.Transparent,
                };
                cell.Classes.Add("Routing");
                // The index is copied into a local so each click handler keeps its own cell's
                // index.
                var toggleIndex = col * 10 + row;
                // The view model is notified only when a click leaves the button checked.
                // Unchecking sends no call, though the two-way binding still writes IsTBChecked.
                cell.Click += (sender, e) =>
                {
                    var btn = sender as ToggleButton;
                    if (btn != null)
                    {
                        if (btn.IsChecked == true)
                        {
                            AudioOptionViewModel.Instance?.OnToggleButtonChanged(toggleIndex, true);
                        }
                    }
                };

                panel.Children.Add(cell);

            }

            grid.Children.Add(panel);
            Grid.SetColumn(panel, col);
            Grid.SetRow(panel, 0);
            Grid.SetRowSpan(panel, rowCount);

        }


        return 0;
    }     // InitRoutingControl()


    /// <summary>
    /// Opening the device dropdown is forwarded to the view model.
    /// </summary>
    private void cmbAudioDevice_DropDownOpened(object? sender, EventArgs e)
    {
        if (DataContext is AudioOptionViewModel vm)
        {
            Utils.DeepLogWrite("Audio device dropdown opened via direct event");
            vm.OnCmbAudioDeviceOpened();
        }
    }

    /// <summary>
    /// Closing the device dropdown is forwarded to the view model.
    /// </summary>
    private void cmbAudioDevice_DropDownClosed(object? sender, EventArgs e)
    {
        if (DataContext is AudioOptionViewModel vm)
        {
            Utils.DeepLogWrite("Audio device dropdown closed");
            vm.OnCmbAudioDeviceClosed();
        }
    }
    
    private void cmbAudioDevice_PointerPressed(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is AudioOptionViewModel vm)
        {
            Utils.DeepLogWrite("Audio device dropdown clicked");
            // The press is forwarded first, and only then is the device list checked.
            vm.cmbAudioDevice_PointerPressed(sender, e);

            // Force refresh device list when dropdown is clicked if the list is empty
            var combo = sender as ComboBox;
            if (combo != null)
            {
                // A null or empty device list triggers a forced refresh, so the dropdown has
                // entries to show.
                if (vm.AudioDevices == null || vm.AudioDevices.Count == 0)
                {
                    vm.ForceRefreshAudioDevices();
                    Utils.DeepLogWrite("Forced audio device refresh on empty list");
                }
            }
        }
    }
}
