/*
 * Code-behind for a tools view that holds a rack of plugin slots, two preset lists and pitch and
 * stretch controls, and passes keyboard, pointer and drag-and-drop input to the shared
 * ProcessViewModel. On Loaded it rebuilds a floating drag badge, looks up named controls,
 * registers drag handlers on the slot panel and adds the badge to the window's root panel. On
 * Initialized it subscribes to the view model's slider events and gives it control references and
 * a focus callback. A slot drag carries text such as "VST-5": DragEnter shows the badge, DragOver
 * updates its label and arrow, and Drop asks the view model to swap the two slots. Unloading or
 * disposing removes the handlers and stops the view model's file watcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using System;
using Avalonia.Threading;
using elvezo.ViewModels.Tools;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using System.Collections.Generic;
using elvezo.Models.Tools;
using System.Linq;
using Avalonia.Input.Platform;
using Avalonia.Controls.Documents;
using FluentAvalonia.Core;
using Avalonia.Media.Imaging;
using Avalonia.Media;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Security.Policy;
using Avalonia.Layout;
using System.Xml.Linq;
using Avalonia.Data;
using Avalonia.Styling;
using elvezo.Helper;
using elvezo.Theme.UI.Controls;

namespace elvezo.Views.Tools;

public partial class ProcessView : GlobalUserControl, IDisposable
{
    /// <summary>
    /// Remembers, for each drop-target item id, whether that slot was empty the last time a drag
    /// over it was logged, so DragOver writes a log line only on the first visit or when the
    /// emptiness changes.
    /// </summary>
    private Dictionary<int, bool> _lastDragTargetLogged = new Dictionary<int, bool>();
    /// <summary>
    /// Slot indices from the most recent DragOver update; -1 means none yet. DragEnter resets both
    /// so the first DragOver of a new drag normally refreshes the badge, and DragOver returns early
    /// while the pair stays unchanged.
    /// </summary>
    private int _lastSourceIndex = -1;
    private int _lastTargetIndex = -1;

  
    // Keep track of the visual element
    private ItemsControl? vstItemPanel;
    /// <summary>
    /// Floating badge shown during a slot drag, built by InitializeDragVisual as transparent host
    /// Border, Grid, pill Border, then a StackPanel holding the DirectionIcon border and the
    /// DragText block. It is added to the window's root panel, not to this view.
    /// </summary>
    private Border? dragVisual;
    /// <summary>
    /// Window this view is shown in, taken from VisualRoot on load and again on demand in DragEnter
    /// and DragOver; it holds the badge and the tunnelling pointer-move handler.
    /// </summary>
    private Window? mainWindow;

    /// <summary>
    /// Hooks Initialized for view-model wiring, Loaded for setup and DetachedFromVisualTree for
    /// cleanup.
    /// </summary>
    public ProcessView()
    {
        // Exceptions during construction are logged and swallowed, so the view is still created
        // even if loading the XAML fails, and it has no handlers if the failure came before they
        // were attached.
        try
        {
            InitializeComponent();
            Initialized += OnInitialized;

            // Register loaded/unloaded handlers
            Loaded += ProcessView_Loaded;
            // Cleanup is bound to DetachedFromVisualTree, so drag handlers and the pointer-move
            // hook are removed and the file watcher stopped whenever the view leaves the tree, not
            // only when Dispose is called.
            DetachedFromVisualTree += ProcessView_Unloaded;
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error in ProcessView constructor: {ex.Message}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", ".ctor", 101);
        }
    }
    /// <summary>
    /// Builds a new hidden drag badge into dragVisual but puts it in no panel;
    /// AttachDragVisualToWindow does that. Other methods rely on this exact nesting: the first
    /// Border in the Grid holds a StackPanel whose children are found by the names DirectionIcon
    /// and DragText.
    /// </summary>
    private void InitializeDragVisual()
    {
        // Missing theme brushes fall back: the accent becomes blue, and the border becomes the
        // accent colour with each channel scaled by 0.7, so a red channel of 200 becomes 140. A
        // failure is logged and leaves dragVisual as it was when the exception occurred.
        try
        {
            // Create a more interesting drag visual
            var contentPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 6
            };

            // Get accent color from theme resources
            var accentColor = Application.Current.FindResource("AccentButtonBackground") as SolidColorBrush
                ?? new SolidColorBrush(Colors.Blue);

            // Get a slightly darker version for the border
            var borderColor = Application.Current.FindResource("AccentFillColorTertiaryBrush") as SolidColorBrush
                ?? new SolidColorBrush(
                    Color.FromArgb(255,
                        (byte)(accentColor.Color.R * 0.7),
                        (byte)(accentColor.Color.G * 0.7),
                        (byte)(accentColor.Color.B * 0.7)));


            // Create background container with stylish appearance
            var container = new Grid
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };

            // Create the pill-shaped background
            var drag = new Border
            {
                Background = accentColor,
                BorderBrush = borderColor,
                BorderThickness = new Thickness(2),
                Opacity = 0.7,
                Height = 38,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 0, 12, 0),
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 3,
                    OffsetY = 3,
                    Blur = 6,
                    Spread = 1,
                    Color = Color.FromArgb(150,0,0,0)
                }),
                IsHitTestVisible = false,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };
            // The pill is the Grid's only child, so it is the border that ShowDragVisual,
            // UpdateDirectionArrow and DragOver reach with FirstOrDefault, and the one container2
            // finds below.
            container.Children.Add(drag);

            // Hidden, transparent host that holds the whole drag visual
            dragVisual = new Border
            {
                IsHitTestVisible = false,
                IsVisible = false,
                Background = Brushes.Transparent,
                Child = container,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            };

            // Create the arrow icon
            var arrowIcon = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,

                // Icon content
                Child = new Avalonia.Controls.Shapes.Path
                {
                    // Use a video-like icon (play triangle)
                    Data = Avalonia.Media.Geometry.Parse("M 3,4 L 9,7 L 3,10 Z"),
                    Width = 12,
                    Height = 14,
                    Fill = new SolidColorBrush(Colors.White),
                    Stroke = new SolidColorBrush(Colors.White),
                    StrokeThickness = 0.75,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    // Ensure we have a rotation transform for future direction indicators
                    RenderTransform = new RotateTransform(0),
                    Name = "ArrowPath"
                },
                Name = "DirectionIcon"
            };

            // Text block that will show which VST is being moved
            var textBlock = new TextBlock
            {
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Name = "DragText",
                Margin = new Thickness(8, 0, 8, 0)
            };

            // Assemble all components
            contentPanel.Children.Add(arrowIcon);
            // The DirectionIcon border comes first and the DragText block second; later code finds
            // them by name, not by position.
            contentPanel.Children.Add(textBlock);

            // Place the content inside the first border that isn't the direction indicator
            Border container2 = ((Grid)dragVisual.Child).Children.OfType<Border>()
    .FirstOrDefault(b => !string.Equals(b.Name, "DirectionIndicator"));

            // Check if we actually found one before using it
            if (container2 != null)
            {
                // container2 is the pill, the only Border child whose name is not
                // DirectionIndicator, so the StackPanel becomes the pill's content.
                container2.Child = contentPanel;
            }
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error initializing drag visual: {ex.Message}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", "InitializeDragVisual", 224);
        }
    }

    private void ProcessView_Loaded(object sender, RoutedEventArgs e)
    {
        // The tab shown: its preset lists are read again (a preset may have been written meanwhile).
        ProcessViewModel.Instance?.RefreshPresetsWithTemporaryFileWatcher();

        // Initialize the drag visual
        (dragVisual?.Parent as Panel)?.Children.Remove(dragVisual);
        // The previous badge is taken out of its panel first, so repeated loads do not leave an
        // old copy in the window next to the new one.
        InitializeDragVisual();
        // Find the grid control
        try
        {
            // The lookups share one try, so a failure is logged and the rest of loading goes on;
            // controls that are not found stay null, and the slider and focus handlers check for
            // that.
            grdPitchMatrix = this.FindControl<Grid>("grdPitchMatrix");
            rctPitchBall = this.FindControl<Border>("rctPitchBall");
            rctPitchMatrix = this.FindControl<Border>("rctPitchMatrix");
            sliderStretch = this.FindControl<BHSlider>("sliderStretch");
            sliderPitchFX = this.FindControl<BHSlider>("sliderPitchFX");
            PresetFilterTextBox = this.FindControl<TextBox>("PresetFilterTextBox");
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error finding controls in ProcessView: {ex.Message}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", "ProcessView_Loaded", 246);
        }

        // Find the VST item panel - using x:Name attribute from XAML
        vstItemPanel = this.FindControl<ItemsControl>("VSTItemPanel");

        // Drag handlers are attached only when the VSTItemPanel exists; without it there is no
        // drag feedback and no slot swap.
        if (vstItemPanel != null)
        {
            // Register drag/drop handlers
            vstItemPanel.AddHandler(DragDrop.DragOverEvent, DragOver);
            vstItemPanel.AddHandler(DragDrop.DropEvent, Drop);
            vstItemPanel.AddHandler(DragDrop.DragEnterEvent, DragEnter);
            vstItemPanel.AddHandler(DragDrop.DragLeaveEvent, DragLeave);
        }


        // Get the reference to the main window
        mainWindow = this.VisualRoot as Window;

        // Add our drag visual to the main window
        try
        {
            // Needs mainWindow from the line above; when the view is not inside a Window, nothing
            // is attached and the badge has no parent, so it cannot appear.
            AttachDragVisualToWindow();
        }
        catch (Exception ex)
        {
            Utils.LogWrite($"Error attaching drag visual: {ex.Message}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", "ProcessView_Loaded", 269);
        }
    }
    /// <summary>
    /// Wires the view to the view model only when a ProcessViewModel is already the DataContext at
    /// initialization; with any other DataContext nothing is subscribed. It subscribes the four
    /// slider enable/disable events, passes on those pitch-matrix controls that are non-null, and
    /// gives the view model a callback that focuses the preset filter box.
    /// </summary>
    private void OnInitialized(object? sender, EventArgs e)
    {
        if (this.DataContext is not ProcessViewModel vm)
            return;

        vm.EnableSliderStretch += OnEnableSliderStretch;
        vm.DisableSliderStretch += OnDisableSliderStretch;
        vm.EnableSliderPitchFx += OnEnableSliderPitchFx;
        vm.DisableSliderPitchFx += OnDisableSliderPitchFx;

        // Only update the VM if we found the controls
        if (grdPitchMatrix != null)
        {
            vm.grdPitchMatrix = grdPitchMatrix;
        }

        if (rctPitchBall != null)
        {
            vm.rctPitchBall = rctPitchBall;
        }

        if (rctPitchMatrix != null)
        {
            vm.rctPitchMatrix = rctPitchMatrix;
        }

        // The focus call is posted to the UI dispatcher, so the view model can invoke it from any
        // thread, and focus and select-all run after the current work on the UI thread.
        vm.FocusPresetTextBox = () =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                PresetFilterTextBox?.Focus();
                PresetFilterTextBox?.SelectAll();
            });
        };
    }
    /// <summary>
    /// Enabling restores full opacity, while the disable handlers dim to 0.4; all four handlers do
    /// nothing when their slider was not found on load.
    /// </summary>
    public void OnEnableSliderStretch()
    {
        if (sliderStretch != null)
        {
            sliderStretch.IsEnabled = true;
            sliderStretch.Opacity = 1;
        }
    }

    public void OnDisableSliderStretch()
    {
        if (sliderStretch != null)
        {
            sliderStretch.IsEnabled = false;
            sliderStretch.Opacity = 0.4;
        }
    }
    public void OnEnableSliderPitchFx()
    {
        if (sliderPitchFX != null)
        {
            sliderPitchFX.IsEnabled = true;
            sliderPitchFX.Opacity = 1;
        }
    }

    public void OnDisableSliderPitchFx()
    {
        if (sliderPitchFX != null)
        {
            sliderPitchFX.IsEnabled = false;
            sliderPitchFX.Opacity = 0.4;
        }
    }
    /// <summary>
    /// Enter commits the rename of the preset bound through the TextBox's Tag, and Escape reverts
    /// it; any other key, or a box without a VSTPresetItemViewModel tag, is ignored.
    /// </summary>
    private void PresetList_Rack_EditBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        var tb = sender as TextBox;
        var model = tb?.Tag as VSTPresetItemViewModel;
        if (model != null)
        {
            if (e.Key == Key.Enter)
            {
                // A title that Utils.ContainsInvalidChars rejects is not renamed: a warning is
                // shown and the edit is reverted instead.
                if (Utils.ContainsInvalidChars(model.Title))
                {
                    Utils.ShowInfoMessage(elvezo.Helper.LogEventType.Warning, "Illegal Characters in Folder Name!", "The name contained characters that are NOT allowed and it was reverted.");
                    ProcessViewModel.Instance.EscapeRenamePreset(model);
                    return;
                }
                ProcessViewModel.Instance.RenamePreset(model);
            }
            else if (e.Key == Key.Escape)
            {
                ProcessViewModel.Instance.EscapeRenamePreset(model);
            }
        }
    }

    /// <summary>
    /// Enter saves the pending preset and Escape cancels the save, through the view model's
    /// commands with a null parameter.
    /// </summary>
    private void SavePresetTextBox_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
            if (e.Key == Key.Enter)
            {
            ProcessViewModel.Instance.SavePresetCommand.Execute(null);
            }
            else if (e.Key == Key.Escape)
            {
            ProcessViewModel.Instance.CancelSaveCommand.Execute(null);
            }
    }
    /// <summary>
    /// The filter box also serves as the name box for saving and deleting: Enter and Escape run the
    /// save or delete commands depending on the current mode. Save mode is checked first, and when
    /// neither mode is set these keys do nothing here.
    /// </summary>
    private void PresetFilterTextBox_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        if (ProcessViewModel.Instance.IsSavePresetMode)
        { 
            if (e.Key == Key.Enter)
            {
                ProcessViewModel.Instance.SavePresetCommand.Execute(null);
            }
            else if (e.Key == Key.Escape)
            {
                ProcessViewModel.Instance.CancelSaveCommand.Execute(null);
            }
        }
        else if (ProcessViewModel.Instance.IsDeletePresetMode)
        {
            if (e.Key == Key.Enter)
            {
                ProcessViewModel.Instance.DeletePresetCommand.Execute(null);
            }
            else if (e.Key == Key.Escape)
            {
                ProcessViewModel.Instance.CancelDeleteCommand.Execute(null);
            }
        }
    }
    /// <summary>
    /// Same handling as the rack edit box, applied to monitor-section presets.
    /// </summary>
    private void PresetList_Mon_EditBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        var tb = sender as TextBox;
        var model = tb?.Tag as VSTPresetItemViewModel;
        if (model != null)
        {
            if (e.Key == Key.Enter)
            {
                if (Utils.ContainsInvalidChars(model.Title))
                {
                    Utils.ShowInfoMessage(elvezo.Helper.LogEventType.Warning, "Illegal Characters in Folder Name!", "The name contained characters that are NOT allowed and it was reverted.");
                    ProcessViewModel.Instance.EscapeRenamePreset(model);
                    return;
                }
                ProcessViewModel.Instance.RenamePreset(model);
            }
            else if (e.Key == Key.Escape)
            {
                ProcessViewModel.Instance.EscapeRenamePreset(model);
            }
        }
    }
    /// <summary>
    /// Puts the selected rack preset into rename mode. IsEditing is cleared on every rack preset
    /// first, so at most one row edits at a time, even when the rename is then refused.
    /// </summary>
    private void OnPreset_Rack_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var model = ProcessViewModel.Instance.SelectedPresetRack;
        foreach (var item in ProcessViewModel.Instance.PresetRacks)
        {
            item.IsEditing = false;
        }
        // The reset entry is matched by its exact title text; it and a missing selection both fall
        // to the warning below.
        if (model != null && model.Title != "(-- reset main rack --)")
        {
            if (!model.IsEditing)
            {
                model.IsEditing = true;
                var container = sender as Grid;
                if (container != null)
                {
                    // The rename box is the first TextBox directly inside the tapped row Grid;
                    // select-all and then focus let the user type over the old name.
                    var textBox = container.Children
                        .Where(x => x is TextBox)
                        .FirstOrDefault();

                    if (textBox != null)
                    {
                        var renameBox = textBox as TextBox;
                        if (renameBox != null)
                        {
                            renameBox.SelectAll();
                            renameBox.Focus();
                        }
                    }
                }
            }
        }
        else
        {
            Utils.ShowInfoMessageOnTaglist(LogEventType.Warning, "", "You can't rename the 'Default' item");
        }
    }
    /// <summary>
    /// Monitor-section counterpart of OnPreset_Rack_DoubleTapped, using SelectedPresetMon,
    /// PresetMons and the monitor reset entry's title.
    /// </summary>
    private void OnPreset_Mon_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var model = ProcessViewModel.Instance.SelectedPresetMon;
        foreach (var item in ProcessViewModel.Instance.PresetMons)
        {
            item.IsEditing = false;
        }
        if (model != null && model.Title != "(-- reset monitor section --)")
        {
            if (!model.IsEditing)
            {
                model.IsEditing = true;
                var container = sender as Grid;
                if (container != null)
                {
                    var textBox = container.Children
                        .Where(x => x is TextBox)
                        .FirstOrDefault();

                    if (textBox != null)
                    {
                        var renameBox = textBox as TextBox;
                        if (renameBox != null)
                        {
                            renameBox.SelectAll();
                            renameBox.Focus();
                        }
                    }
                }
            }
        }
        else
        {
            Utils.ShowInfoMessageOnTaglist(LogEventType.Warning, "", "You can't rename the 'Default' item");
        }
    }
    /// <summary>
    /// Hover flags are set on the row's view model so its template can react; only Grid senders
    /// whose DataContext has the expected type are handled, and the same holds for the preset and
    /// plugin hover handlers below.
    /// </summary>
    private void BlacklistItem_PointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is Grid border)
        {
            var model = border.DataContext as VSTBlacklistItemViewModel;
            if (model != null)
            {
                model.IsMouseOver = true;
            }
        }
    }
    private void BlacklistItem_PointerExited(object sender, PointerEventArgs e)
    {
        if (sender is Grid border)
        {
            var model = border.DataContext as VSTBlacklistItemViewModel;
            if (model != null)
            {
                model.IsMouseOver = false;
            }
        }
    }

    /// <summary>
    /// IsPointerOver on the preset row's view model shows the row's remove button.
    /// </summary>
    private void PresetItem_PointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is Grid row && row.DataContext is VSTPresetItemViewModel model)
            model.IsPointerOver = true;
    }
    private void PresetItem_PointerExited(object sender, PointerEventArgs e)
    {
        if (sender is Grid row && row.DataContext is VSTPresetItemViewModel model)
            model.IsPointerOver = false;
    }

    /// <summary>
    /// Sets IsMouseOver on the plugin row's view model while the pointer is over its Grid.
    /// </summary>
    private void PluginItem_PointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is Grid border)
        {
            var model = border.DataContext as VSTPluginViewModel;
            if (model != null)
            {
                model.IsMouseOver = true;
            }
        }
    }
    private void PluginItem_PointerExited(object sender, PointerEventArgs e)
    {
        if (sender is Grid border)
        {
            var model = border.DataContext as VSTPluginViewModel;
            if (model != null)
            {
                model.IsMouseOver = false;
            }
        }
    }

    #region Drag and Drop
    /// <summary>
    /// Adds the badge to the window's root only when the window Content is a Panel and the badge is
    /// not already one of its children, so it is added at most once to that panel. The negative
    /// margin keeps it off-screen until UpdateDragVisualPosition sets a real one.
    /// </summary>
    private void AttachDragVisualToWindow()
    {
        if (mainWindow == null)
            return;

        // Get the main window's content panel
        var windowContent = mainWindow.Content as Panel;
        if (windowContent != null)
        {
            // Check if our visual is already added
            bool isAdded = false;
            foreach (var child in windowContent.Children)
            {
                if (child == dragVisual)
                {
                    isAdded = true;
                    break;
                }
            }

            if (!isAdded)
            {
                // Add to window
                windowContent.Children.Add(dragVisual);

                // Position it off-screen
                dragVisual.Margin = new Thickness(-1000, -1000, 0, 0);
            }
        }
    }
    /// <summary>
    /// Sets the badge label, sizes the pill to fit it, makes the badge visible and positions it.
    /// </summary>
    private void ShowDragVisual(string text, Point position)
    {
        // Find the TextBlock inside our visual
        if (dragVisual?.Child is Grid grid)
        {
            var container = grid.Children.OfType<Border>().FirstOrDefault();
            if (container?.Child is StackPanel stackPanel)
            {
                // Find the TextBlock
                var textBlock = stackPanel.Children.OfType<TextBlock>()
                    .FirstOrDefault(c => c.Name == "DragText");

                // Measuring with infinite space gives the unwrapped label width; the pill gets
                // that width plus 60, at least 180, so a 100-wide label gives 180 and a 150-wide
                // label gives 210.
                if (textBlock != null)
                {
                    textBlock.Text = text;

                    // Wait for layout to update before measuring
                    textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

                    // Calculate the needed width and add padding
                    double textWidth = textBlock.DesiredSize.Width + 60; // 60px total padding (30px each side)

                    // Set minimum width to ensure the visual looks good
                    container.Width = Math.Max(180, textWidth); // Minimum width of 180px
                }
            }

            // Make visible
            dragVisual.IsVisible = true;

            // Position at pointer
            UpdateDragVisualPosition(position);
        }
    }

    /// <summary>
    /// Rotates the right-pointing triangle in the DirectionIcon: a negative direction turns it 270
    /// degrees to point up, a positive one turns it 90 degrees to point down, and 0 hides it.
    /// Nothing changes when the badge or the icon cannot be found.
    /// </summary>
    private void UpdateDirectionArrow(int direction)
    {
        // Update visual appearance based on direction
        if (dragVisual?.Child is Grid grid &&
            grid.Children.OfType<Border>().FirstOrDefault() is Border container &&
            container.Child is StackPanel stackPanel)
        {
            var border = stackPanel.Children.OfType<Border>()
                .FirstOrDefault(c => c.Name == "DirectionIcon");

            if (border != null && border.Child is Avalonia.Controls.Shapes.Path path)
            {
                // For rotation-based indicators, just update the rotation
                if (path != null)
                {
                    // Show arrow if we have a direction
                    path.IsVisible = direction != 0;

                    // Set rotation based on direction
                    if (direction < 0) // Up arrow
                    {
                        path.RenderTransform = new RotateTransform(270);
                    }
                    else if (direction > 0) // Down arrow
                    {
                        path.RenderTransform = new RotateTransform(90);
                    }
                    else // No movement needed
                    {
                        path.IsVisible = false;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Places the badge at a fixed spot relative to this view rather than at the pointer, since the
    /// point argument is not read. With the view's top-left at (200, 100) in the window, the margin
    /// becomes (235, 170); if the point cannot be translated, it falls back to (35, 70).
    /// </summary>
    private void UpdateDragVisualPosition(Point position)
    {
        // Does nothing while the badge is hidden or not yet in a panel, because the margin only
        // positions it inside its parent panel.
        if (dragVisual == null || !dragVisual.IsVisible)
            return;

        var parent = dragVisual.Parent as Panel;
        if (parent == null)
            return;

        // Position relative to the top-left corner of the window
        dragVisual.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        // Left and top alignment make the margin act as an offset from the parent's top-left
        // corner.
        dragVisual.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;

        // Get window-relative position
        double y = 70; // Default position near the top of VST rows
        double x = 35;  // Default horizontal offset

        // Place it relative to this view's position inside the window
        var translatedPoint = this.TranslatePoint(new Point(0, 0), mainWindow);
        if (translatedPoint.HasValue)
        {
            y = translatedPoint.Value.Y + 40 + 30;
            x = translatedPoint.Value.X + 35;
        }

        dragVisual.Margin = new Thickness(x, y, 0, 0);
    }

    /// <summary>
    /// Only hides the badge; DragLeave and Drop remove the pointer-move hook separately.
    /// </summary>
    private void HideDragVisual()
    {
        if (dragVisual != null)
        {
            dragVisual.IsVisible = false;
        }
    }

    /// <summary>
    /// Starts the badge when a slot drag enters the panel. Only text of the form VST-{itemId}
    /// counts, so VST-7 gives item id 7; other drags and non-numeric ids are ignored. The label
    /// uses the source slot's plugin name, or Plugin when that cannot be found, and a tunnelling
    /// pointer-move handler is added to the window.
    /// </summary>
    private void DragEnter(object? sender, DragEventArgs e)
    {
        // Text is read only when the drag carries the Text format; otherwise dataText is null and
        // the check below rejects the drag.
        var dataText = e.Data.Contains(DataFormats.Text) ? e.Data.GetText() : null;

        // Only show for VST item drags
        if (dataText?.StartsWith("VST-") != true)
            return;

        // Extract the source index
        int sourceItemId;
        if (!int.TryParse(dataText.Substring(4), out sourceItemId))
            return;

        // Clear logging state
        _lastSourceIndex = -1;
        _lastTargetIndex = -1;

        // Get VST name if possible
        string vstName = "Plugin";
        var viewModel = DataContext as ProcessViewModel;
        if (viewModel != null)
        {
            var sourceIndex = GetVSTItemIndexFromId(sourceItemId);
            if (sourceIndex >= 0 && sourceIndex < viewModel.VSTItemList.Count)
            {
                var sourceItem = viewModel.VSTItemList[sourceIndex];
                if (sourceItem.SelectedVST != null)
                {
                    // Names longer than 20 characters are cut to 17 plus an ellipsis, so a
                    // 25-character name becomes 20 characters.
                    vstName = sourceItem.SelectedVST.ToString();
                    // Trim the name if it's too long
                    if (vstName.Length > 20)
                        vstName = vstName.Substring(0, 17) + "...";
                }
            }
        }

        // Show visual with VST name
        Point position = e.GetPosition(mainWindow);
        ShowDragVisual($"Moving {vstName}", position);
        // Make sure we have a valid owner
        if (mainWindow == null)
        {
            // Falls back to the current visual root when no window was found on load; without a
            // window, no pointer-move handler is added.
            mainWindow = this.VisualRoot as Window;
            if (mainWindow == null)
                return;
        }
        // Subscribe to future pointer movements
        mainWindow.AddHandler(InputElement.PointerMovedEvent, UpdateDragVisualPosition, RoutingStrategies.Tunnel);
    }
    /// <summary>
    /// Hides the badge and removes the window's pointer-move handler when the drag leaves the
    /// panel.
    /// </summary>
    private void DragLeave(object? sender, DragEventArgs e)
    {
        // Hide when leaving this control
        HideDragVisual();
        // Make sure we have a valid owner
        if (mainWindow != null)
        {
            // Unsubscribe
            mainWindow.RemoveHandler(InputElement.PointerMovedEvent, UpdateDragVisualPosition);
        }
    }
    /// <summary>
    /// Tunnelling pointer-move handler added in DragEnter; it repositions the badge only while the
    /// badge is visible.
    /// </summary>
    private void UpdateDragVisualPosition(object? sender, PointerEventArgs e)
    {
        if (dragVisual.IsVisible)
        {
            Point position = e.GetPosition(mainWindow);
            UpdateDragVisualPosition(position);
        }
    }
    /// <summary>
    /// Updates the badge while a drag moves over the panel. It accepts VST-{itemId} or a bare
    /// integer id, finds the slot under the pointer through GetTargetControl, and rewrites the
    /// label and arrow only when the source/target slot pair differs from the last update.
    /// </summary>
    private void DragOver(object? sender, DragEventArgs e)
    {
        // Make sure we have a valid owner
        if (mainWindow == null)
        {
            mainWindow = this.VisualRoot as Window;
            if (mainWindow == null)
                return;
        }

        // Get the data being dragged
        var dataText = e.Data.Contains(DataFormats.Text) ? e.Data.GetText() : null;
        if (string.IsNullOrEmpty(dataText))
            return;

        int sourceItemId = -1;

        // Handle different drag formats
        if (sourceItemId == -1)
        {
            // Check for our custom drag format first (VST-{itemId})
            if (dataText.StartsWith("VST-"))
            {
                if (!int.TryParse(dataText.Substring(4), out sourceItemId))
                    return;
            }
            else if (!int.TryParse(dataText, out sourceItemId))
            {
                // Text in neither form keeps the id at -1, which matches no slot, so the label
                // below is left as it is.
                sourceItemId = -1; // Invalid format
            }
        }

        // Find the target control
        var target = GetTargetControl(e.Source);

        // Get the viewmodel
        var viewModel = DataContext as ProcessViewModel;

        // The badge is repositioned before the early return below, so its position is refreshed on
        // every DragOver event.
        Point position = e.GetPosition(mainWindow);
        // Always update visual position on drag over, with custom positioning
        UpdateDragVisualPosition(position);
        if (target != null)
        {
            // Get the target item ID
            if (target.Tag is int dropItemId)
            {
                // Convert item IDs to actual slot indexes
                int sourceSlotIndex = GetVSTItemIndexFromId(sourceItemId);
                // Tags carry item ids, which are turned into positions in VSTItemList; an id that
                // is not in the list gives -1.
                int targetSlotIndex = GetVSTItemIndexFromId(dropItemId);

                // Skip if nothing changed - avoid excessive visual updates
                if (sourceSlotIndex == _lastSourceIndex && targetSlotIndex == _lastTargetIndex)
                    return;

                _lastSourceIndex = sourceSlotIndex;
                _lastTargetIndex = targetSlotIndex;

                // Add debug logging - but only when this changes (not every frame)
                bool isTargetEmpty = false;

                // A slot counts as empty when it has no SelectedVST; targets outside the list are
                // not logged.
                if (viewModel != null && targetSlotIndex >= 0 && targetSlotIndex < viewModel.VSTItemList.Count)
                {
                    var targetItem = viewModel.VSTItemList[targetSlotIndex];
                    isTargetEmpty = (targetItem.SelectedVST == null);

                    // Only log changes (no more flickering log spam)
                    if (!_lastDragTargetLogged.ContainsKey(dropItemId) ||
                        _lastDragTargetLogged[dropItemId] != isTargetEmpty)
                    {
                        Utils.DeepLogWrite($"Dragging VST slot {sourceItemId} over {(isTargetEmpty ? "empty" : "filled")} slot {dropItemId}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", "DragOver", 805);
                        _lastDragTargetLogged[dropItemId] = isTargetEmpty;
                    }
                }
                // We don't need to reposition - we're using fixed screen position

                // Set cleaner arrow direction indicators
                var arrowGrid = dragVisual.Child as Grid;
                var directionIndicator = arrowGrid?.Children
                    .OfType<Border>()
                    .FirstOrDefault(b => b.Name == "DirectionIndicator" || (string)b.Tag == "DirectionIndicator");

                if (directionIndicator != null)
                {
                    var indicatorGrid = directionIndicator.Child as Grid;
                    if (indicatorGrid != null)
                    {
                        var arrowUp = indicatorGrid.Children
                            .OfType<Avalonia.Controls.Shapes.Path>()
                            .FirstOrDefault(p => p.Name == "DragArrowUp");
                        var arrowDown = indicatorGrid.Children
                            .OfType<Avalonia.Controls.Shapes.Path>()
                            .FirstOrDefault(p => p.Name == "DragArrowDown");

                        if (arrowUp != null && arrowDown != null)
                        {
                            if (sourceSlotIndex < targetSlotIndex && sourceSlotIndex != -1)
                            {
                                // Moving DOWN - show down arrow
                                arrowDown.IsVisible = true;
                                arrowUp.IsVisible = false;
                            }
                            else if (sourceSlotIndex > targetSlotIndex && sourceSlotIndex != -1)
                            {
                                // Moving UP - show up arrow
                                arrowUp.IsVisible = true;
                                arrowDown.IsVisible = false;
                            }
                            else
                            {
                                // Same position - no arrow
                                arrowUp.IsVisible = false;
                                arrowDown.IsVisible = false;
                            }
                        }
                    }
                }

                // Update the TextBlock content to show targeting info
                var dragContainer = dragVisual.Child as Grid;
                var container = dragContainer?.Children
                    .OfType<Border>()
                    .FirstOrDefault();

                if (container?.Child is StackPanel stackPanel)
                {
                    // Find the DragText and DirectionIcon
                    var textBlock = stackPanel.Children.OfType<TextBlock>()
                        .FirstOrDefault(c => c.Name == "DragText");
                    var directionIcon = stackPanel.Children.OfType<Border>()
                        .FirstOrDefault(c => c.Name == "DirectionIcon");

                    // The label is rewritten only when the source is a valid index in VSTItemList.
                    if (textBlock != null && viewModel != null && sourceSlotIndex >= 0 && sourceSlotIndex < viewModel.VSTItemList.Count)
                    {
                        // Get source VST name
                        var sourceItem = viewModel.VSTItemList[sourceSlotIndex];
                        string sourceName = sourceItem.SelectedVST?.ToString() ?? "(No Plugin)";
                        // Trim the name if it's too long
                        if (sourceName.Length > 20)
                            sourceName = sourceName.Substring(0, 17) + "...";

                        // Update text with movement information and set direction indicator
                        if (sourceSlotIndex < targetSlotIndex && sourceSlotIndex != -1)
                        {
                            // Moving DOWN
                            UpdateDirectionArrow(1);
                            // The label shows the drop item id minus one, so dropping onto item id
                            // 3 reads slot 2.
                            int targetSlotDisplay = dropItemId - 1;
                            textBlock.Text = $"{sourceName} → slot {targetSlotDisplay}";
                        }
                        else if (sourceSlotIndex > targetSlotIndex && sourceSlotIndex != -1)
                        {
                            // Moving UP
                            UpdateDirectionArrow(-1);
                            int targetSlotDisplay = dropItemId - 1;
                            textBlock.Text = $"{sourceName} → slot {targetSlotDisplay}";
                        }
                        else
                        {
                            UpdateDirectionArrow(0);
                            // Equal indices, or a target not found, show the same-slot label and
                            // hide the arrow.
                            textBlock.Text = $"{sourceName} - (same slot)";
                        }

                        // Adjust container width based on actual text width
                        textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                        // The pill is resized by the same rule as in ShowDragVisual: text width
                        // plus 60, at least 180.
                        double textWidth = textBlock.DesiredSize.Width + 60;
                        container.Width = Math.Max(180, textWidth);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Ends a slot drag. It hides the badge, removes the pointer-move hook, parses the dragged id
    /// the same way DragOver does, reads an optional EditorVisible flag and asks the view model to
    /// swap the two slots.
    /// </summary>
    private void Drop(object? sender, DragEventArgs e)
    {
        HideDragVisual();

        // Reset the direction indicator
        var directionIndicator = this.FindControl<Border>("DirectionIndicator");
        if (directionIndicator != null)
        {
            directionIndicator.IsVisible = false;

            // Also hide the arrow paths
            var arrowUp = this.FindControl<Avalonia.Controls.Shapes.Path>("DragArrowUp");
            var arrowDown = this.FindControl<Avalonia.Controls.Shapes.Path>("DragArrowDown");

            if (arrowUp != null) arrowUp.IsVisible = false;
            if (arrowDown != null) arrowDown.IsVisible = false;
        }

        // Make sure we have a valid owner
        if (mainWindow != null)
        {
            // Unsubscribe from pointer movements
            mainWindow.RemoveHandler(InputElement.PointerMovedEvent, UpdateDragVisualPosition);
        }

        // Extract the source VST item index
        var dataText = e.Data.Contains(DataFormats.Text) ? e.Data.GetText() : null;
        if (dataText == null)
            return;

        int sourceItemId;

        // Handle different drag formats
        if (dataText.StartsWith("VST-"))
        {
            // Our custom format (VST-{index})
            if (!int.TryParse(dataText.Substring(4), out sourceItemId))
                return;
        }
        else if (!int.TryParse(dataText, out sourceItemId))
        {
            // No known format found
            return;
        }

        // Check if plugin editor is visible
        bool wasEditorVisible = false;
        // EditorVisible counts only when it is a string that parses as a bool; anything else
        // leaves it false. The value is passed on to SwapVSTSlots.
        if (e.Data.Contains("EditorVisible"))
        {
            // Simplified check - directly parse the string value
            if (bool.TryParse(e.Data.Get("EditorVisible") as string, out bool parsedValue))
            {
                wasEditorVisible = parsedValue;
            }
        }

        // Find the target control and its item ID
        var target = GetTargetControl(e.Source);
        var viewModel = DataContext as ProcessViewModel;

        if (target != null)
        {
            // Get the target item ID
            if (target.Tag is int targetItemId)
            {
                // Convert item IDs to actual indices
                int sourceIndex = GetVSTItemIndexFromId(sourceItemId);
                // A swap happens only when both ids resolve to slots and the slots differ;
                // dropping onto the same slot or onto an unknown one changes nothing.
                int targetIndex = GetVSTItemIndexFromId(targetItemId);

                // Use the swap method which expects indices, not IDs
                if (viewModel != null && sourceIndex >= 0 && targetIndex >= 0 && sourceIndex != targetIndex)
                {
                    Utils.DeepLogWrite($"Dropping VST from slot {sourceItemId} to slot {targetItemId}", "/Users/devuser/Desktop/GitHub/elvezo/elvezo/Views/Tools/ProcessView.axaml.cs", "Drop", 957);
                    viewModel.SwapVSTSlots(sourceIndex, targetIndex, wasEditorVisible);
                }
            }
        }
    }

    /// <summary>
    /// Walks up the visual parents from the event source to the first ContentPresenter whose Tag is
    /// an int, which DragOver and Drop read as the slot's item id; returns null when there is no
    /// such ancestor.
    /// </summary>
    private ContentPresenter GetTargetControl(object? source)
    {
        // Walk up the visual tree to find our drop target
        var visual = source as Avalonia.Visual;
        while (visual != null)
        {
            if (visual is ContentPresenter presenter && presenter.Tag is int)
                return presenter;

            visual = visual.GetVisualParent();
        }

        return null;
    }
    /// <summary>
    /// Searches VSTItemList in order for the slot with this ItemId and returns its position, or -1
    /// when there is no view model, no list or no match; with duplicate ids the first match wins.
    /// </summary>
    private int GetVSTItemIndexFromId(int itemId)
    {
        var viewModel = DataContext as ProcessViewModel;
        if (viewModel?.VSTItemList != null)
        {
            for (int i = 0; i < viewModel.VSTItemList.Count; i++)
            {
                if (viewModel.VSTItemList[i].ItemId == itemId)
                    return i;
            }
        }
        return -1;
    }
    #endregion
    /// <summary>
    /// Undoes the Loaded registrations and stops the view model's file watcher. The arguments are
    /// not read, so Dispose calls it with null.
    /// </summary>
    private void ProcessView_Unloaded(object sender, Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribe from events using instance variable
        if (vstItemPanel != null)
        {
            vstItemPanel.RemoveHandler(DragDrop.DragOverEvent, DragOver);
            vstItemPanel.RemoveHandler(DragDrop.DropEvent, Drop);
            vstItemPanel.RemoveHandler(DragDrop.DragEnterEvent, DragEnter);
            vstItemPanel.RemoveHandler(DragDrop.DragLeaveEvent, DragLeave);
        }

        // Make sure we clean up any subscriptions to window events
        if (mainWindow != null)
        {
            mainWindow.RemoveHandler(InputElement.PointerMovedEvent, UpdateDragVisualPosition);
        }
        // Stop the file watcher when the view is closed
        var viewModel = DataContext as ProcessViewModel;
        viewModel?.StopFileWatcher();
    }
    /// <summary>
    /// Runs the unload cleanup, then takes the badge out of the window's root panel; unloading
    /// alone leaves it there until the next Loaded removes it.
    /// </summary>
    public void Dispose()
    {
        // Call your instance unload method
        ProcessView_Unloaded(this, null);

        // Also remove the drag visual from the window
        var windowContent = mainWindow?.Content as Panel;
        if (windowContent != null && dragVisual != null)
        {
            windowContent.Children.Remove(dragVisual);
        }
    }
}
