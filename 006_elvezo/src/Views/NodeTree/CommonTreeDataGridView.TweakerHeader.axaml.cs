/*
 * Builds in code the header of the tweaker panel. The top row holds an icon, a bound title, an
 * ADSR button and a MIDI status strip, and a second row holds the preset controls. Every value and
 * command comes from a binding by path, so all of them resolve against whatever DataContext the
 * header inherits, and no control is kept in a field. BuildTweakerHeader calls
 * BuildTweakerPresetRow, which uses the static helpers for command buttons, confirm and cancel
 * pairs, and popups whose open state is a bound flag. Paired parts that must show one at a time
 * bind the same property and its negation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Returns a two-row grid that the caller places. Row 0 takes five columns: icon, title,
        /// spacer, ADSR button and MIDI strip. The preset row fills row 1. Opacity and IsEnabled
        /// are set on the grid, and Avalonia passes a disabled state down to the children, so one
        /// flag greys out every control in the header.
        /// </summary>
        private Grid BuildTweakerHeader()
        {
            // The Auto columns size to their content and the single Star column takes what is
            // left, which pushes columns 3 and 4 to the right edge. For example, if the grid is
            // 600 wide and the four Auto columns need 400, column 2 gets 200.
            Grid ownerPanel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            // The "!" prefix in the IsEnabled path negates the bound value, so the header is
            // enabled while IsDisabled is false.
            ownerPanel.Bind(Visual.OpacityProperty, new Binding("PanelOpacity"));
            ownerPanel.Bind(InputElement.IsEnabledProperty, new Binding("!IsDisabled"));

            // The Viewbox scales the 24x24 canvas down to 16x16, a factor of 2/3. The path's
            // stroke thickness of 2 therefore draws at about 1.33 on screen.
            Viewbox icon = new Viewbox();
            ownerPanel.Children.Add(icon);
            Grid.SetColumn(icon, 0);
            icon.Width = 16.0;
            icon.Height = 16.0;
            icon.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
            icon.VerticalAlignment = VerticalAlignment.Center;

            // The canvas gives the Viewbox a fixed 24-unit space to scale. The path's coordinates
            // all fall inside it.
            Canvas canvas = new Canvas();
            icon.Child = canvas;
            canvas.Width = 24.0;
            canvas.Height = 24.0;

            global::Avalonia.Controls.Shapes.Path path = new global::Avalonia.Controls.Shapes.Path();
            canvas.Children.Add(path);
            path.Data = Geometry.Parse("M2,20 L6,4 L10,8 L14,6 L18,12 L22,20 M2,20 L22,20");
            // A dynamic resource, not a fixed brush, lets the stroke follow the theme when the
            // resource changes at runtime.
            path.Bind(global::Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension("SystemAccentColor"));
            path.StrokeThickness = 2.0;
            path.Fill = new ImmutableSolidColorBrush(16777215u);

            TextBlock title = new TextBlock();
            ownerPanel.Children.Add(title);
            Grid.SetColumn(title, 1);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = VerticalAlignment.Center;

            // This empty Border only fills the Star column as a spacer.
            Border border = new Border();
            ownerPanel.Children.Add(border);
            Grid.SetColumn(border, 2);

            Button adsrButton = new Button();
            ownerPanel.Children.Add(adsrButton);
            Grid.SetColumn(adsrButton, 3);
            adsrButton.Content = "ADSR";
            adsrButton.Click += OnTweakerADSRButtonClick;
            ToolTip.SetTip(adsrButton, "Open ADSR envelope and filter controls");
            adsrButton.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
            adsrButton.Padding = new Thickness(8.0, 4.0, 8.0, 4.0);
            adsrButton.FontSize = 11.0;
            adsrButton.VerticalAlignment = VerticalAlignment.Center;
            // A style in the button's own Styles collection matches the button itself. Values set
            // directly above, such as Padding and FontSize, still take precedence over these
            // setters.
            adsrButton.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(805306368u)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("SystemAccentColor")),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.0, 1.0, 1.0, 1.0)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemAccentColor")),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0))
                }
            });
            // Avalonia keeps pseudo-classes in Classes with a ":" prefix, so this selector matches
            // while the pointer is over the button. It is added after the base style, so its
            // Background wins during hover.
            adsrButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(1342177280u))
                }
            });

            // Children run left to right in the order they are added: label, the two indicators,
            // the device list, the refresh button and the stop button.
            StackPanel midiStatus = new StackPanel();
            ownerPanel.Children.Add(midiStatus);
            Grid.SetColumn(midiStatus, 4);
            midiStatus.Orientation = Orientation.Horizontal;
            midiStatus.Spacing = 6.0;
            midiStatus.VerticalAlignment = VerticalAlignment.Center;
            midiStatus.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);

            TextBlock midiLabel = new TextBlock();
            midiStatus.Children.Add(midiLabel);
            midiLabel.Text = "MIDI In:";
            midiLabel.FontSize = 11.0;
            midiLabel.Foreground = new ImmutableSolidColorBrush(4287137928u);
            midiLabel.VerticalAlignment = VerticalAlignment.Center;

            // This ellipse and the next one bind IsMidiActive and its negation. For a bool value,
            // exactly one of them is visible, and they take the same place in the strip in turn.
            global::Avalonia.Controls.Shapes.Ellipse midiActiveIndicator = new global::Avalonia.Controls.Shapes.Ellipse();
            midiStatus.Children.Add(midiActiveIndicator);
            midiActiveIndicator.Width = 8.0;
            midiActiveIndicator.Height = 8.0;
            midiActiveIndicator.VerticalAlignment = VerticalAlignment.Center;
            midiActiveIndicator.Fill = new ImmutableSolidColorBrush(4294953080u);
            midiActiveIndicator.Bind(Visual.IsVisibleProperty, new Binding("IsMidiActive"));
            ToolTip.SetTip(midiActiveIndicator, "MIDI Activity");
            // A zero offset puts the shadow evenly around the dot, and it uses the same colour
            // value as the fill. A blur radius of 4 spreads it beyond the 8x8 ellipse.
            midiActiveIndicator.Styles.Add(new Style(x => x.OfType<global::Avalonia.Controls.Shapes.Ellipse>())
            {
                Setters =
                {
                    new Setter(Visual.EffectProperty, new DropShadowEffect
                    {
                        Color = Color.FromUInt32(4294953080u),
                        BlurRadius = 4.0,
                        OffsetX = 0.0,
                        OffsetY = 0.0
                    })
                }
            });

            global::Avalonia.Controls.Shapes.Ellipse midiInactiveIndicator = new global::Avalonia.Controls.Shapes.Ellipse();
            midiStatus.Children.Add(midiInactiveIndicator);
            midiInactiveIndicator.Width = 8.0;
            midiInactiveIndicator.Height = 8.0;
            midiInactiveIndicator.VerticalAlignment = VerticalAlignment.Center;
            midiInactiveIndicator.Fill = new ImmutableSolidColorBrush(1082163328u);
            midiInactiveIndicator.Bind(Visual.IsVisibleProperty, new Binding("!IsMidiActive"));
            ToolTip.SetTip(midiInactiveIndicator, "No MIDI Activity");

            // SelectedItem binds two-way by default in Avalonia. Picking a device therefore writes
            // SelectedMidiDevice back, and a change from the other side moves the selection.
            ComboBox midiDeviceComboBox = new ComboBox();
            midiStatus.Children.Add(midiDeviceComboBox);
            midiDeviceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("MidiDevices"));
            midiDeviceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMidiDevice"));
            midiDeviceComboBox.Width = 120.0;
            midiDeviceComboBox.Height = 26.0;
            midiDeviceComboBox.FontSize = 11.0;
            midiDeviceComboBox.Padding = new Thickness(6.0, 3.0, 6.0, 3.0);
            midiDeviceComboBox.DropDownOpened += MidiDeviceComboBox_DropDownOpened;
            ToolTip.SetTip(midiDeviceComboBox, "Select MIDI input device for triggering samples (auto-refreshes on open)");
            // The template ignores the item and builds a new cell for each entry. Avalonia sets
            // each built cell's DataContext to its device, so the bindings inside the cell resolve
            // per item.
            midiDeviceComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDeviceNameCell());
            // Same pattern as the ADSR button, but with no border and a fixed foreground value
            // instead of the accent resource.
            midiDeviceComboBox.Styles.Add(new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(805306368u)),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4291611852u)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4.0, 4.0, 4.0, 4.0))
                }
            });

            // A small button beside the list lists the MIDI inputs again (opening the list does too, and
            // tells of new ones).
            Button midiRefreshButton = CreateTweakerPresetButton("\u21BB", "RefreshMidiDevicesCommand");
            // CreateTweakerPresetButton only binds a command path, so it also serves these two
            // non-preset buttons.
            ToolTip.SetTip(midiRefreshButton, "Refresh MIDI devices");
            midiStatus.Children.Add(midiRefreshButton);
            Button allStopButton = CreateTweakerPresetButton("Stop", "AllStopCommand");
            ToolTip.SetTip(allStopButton, "Stop all playing notes");
            midiStatus.Children.Add(allStopButton);

            // Every other child defaults to row 0 and a span of one. Setting a span of 5 lets the
            // preset row use the full width instead of one column's width.
            StackPanel presetRow = BuildTweakerPresetRow();
            ownerPanel.Children.Add(presetRow);
            Grid.SetRow(presetRow, 1);
            Grid.SetColumnSpan(presetRow, 5);

            return ownerPanel;
        }

        /// <summary>
        /// The preset row under the header: picking a preset in the list loads it into the slots; Save
        /// asks a name in its popup (and whether to replace a preset of that name), Update asks before
        /// it writes the slots over the chosen preset. The list's menu updates without asking or
        /// deletes the chosen preset.
        /// </summary>
        private StackPanel BuildTweakerPresetRow()
        {
            // The left margin of 22 equals the icon's width of 16 plus its right margin of 6. This
            // lines the preset row up with the title's left edge.
            StackPanel presetRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0,
                Margin = new Thickness(22.0, 4.0, 0.0, 2.0)
            };
            presetRow.Children.Add(new TextBlock
            {
                Text = "Preset:",
                FontSize = 11.0,
                Foreground = new ImmutableSolidColorBrush(4287137928u),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The list has no command of its own. Choosing an entry only writes SelectedPreset
            // through the default two-way SelectedItem binding.
            ComboBox presetComboBox = new ComboBox { Width = 160.0, Height = 26.0, FontSize = 11.0 };
            presetComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Presets"));
            presetComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedPreset"));
            ToolTip.SetTip(presetComboBox, "Pick a preset to load it into the slots");
            // The flyout opens as the list's context menu. Its items come from
            // CreateImportMenuItem and bind the two commands by path.
            FAMenuFlyout presetMenu = new FAMenuFlyout();
            presetMenu.Items.Add(CreateImportMenuItem("Update Preset", "UpdatePresetCommand"));
            presetMenu.Items.Add(CreateImportMenuItem("Delete Preset", "DeletePresetCommand"));
            presetComboBox.ContextFlyout = presetMenu;
            presetRow.Children.Add(presetComboBox);

            Button saveButton = CreateTweakerPresetButton("Save", "SavePresetCommand");
            ToolTip.SetTip(saveButton, "Save the slots as a new preset");
            presetRow.Children.Add(saveButton);

            // Typing flows back into SavePresetName through the two-way binding.
            TextBox nameBox = new TextBox { Watermark = "Preset name", FontSize = 11.0 };
            nameBox.Bind(TextBox.TextProperty, new Binding("SavePresetName") { Mode = BindingMode.TwoWay });
            // The error line takes up space only while HasSaveError is true.
            TextBlock saveError = new TextBlock { FontSize = 11.0, Foreground = new ImmutableSolidColorBrush(4294928000u) };
            saveError.Bind(TextBlock.TextProperty, new Binding("SavePresetError"));
            saveError.Bind(Visual.IsVisibleProperty, new Binding("HasSaveError"));
            // This button runs its bound command and also raises Click to
            // OnTweakerPresetConfirmClick.
            Button confirmSaveButton = CreateTweakerPresetButton("Save Preset", "ConfirmSavePresetCommand");
            confirmSaveButton.Click += OnTweakerPresetConfirmClick;
            // The confirm button and replacePanel bind IsReplaceConfirmVisible in opposite senses.
            // The popup shows either the Save Preset button or the replace question, never both.
            confirmSaveButton.Bind(Visual.IsVisibleProperty, new Binding("!IsReplaceConfirmVisible"));
            TextBlock replaceMessage = new TextBlock { FontSize = 11.0, TextWrapping = TextWrapping.Wrap };
            replaceMessage.Bind(TextBlock.TextProperty, new Binding("ReplaceConfirmMessage"));
            Button replaceButton = CreateTweakerPresetButton("Replace", "ConfirmReplacePresetCommand");
            replaceButton.Click += OnTweakerPresetConfirmClick;
            StackPanel replacePanel = new StackPanel { Spacing = 6.0 };
            replacePanel.Bind(Visual.IsVisibleProperty, new Binding("IsReplaceConfirmVisible"));
            replacePanel.Children.Add(replaceMessage);
            replacePanel.Children.Add(CreateTweakerButtonPair(replaceButton, CreateTweakerPresetButton("Cancel", "CancelReplaceCommand")));
            // The popup is added to the row so that it sits in the tree and inherits the
            // DataContext its bindings need. Its content stacks the name box, error, confirm
            // button and replace panel in that order.
            presetRow.Children.Add(CreateTweakerPresetPopup(saveButton, "IsSaveFlyoutOpen", nameBox, saveError, confirmSaveButton, replacePanel));

            // The Update button is only enabled while CanDeletePreset is true. Clicking it only
            // raises the flag that opens the popup below, and the write happens through
            // ConfirmUpdateCommand.
            Button updateButton = CreateTweakerPresetButton("Update", "ShowUpdateConfirmCommand");
            updateButton.Bind(InputElement.IsEnabledProperty, new Binding("CanDeletePreset"));
            ToolTip.SetTip(updateButton, "Save the slots over the chosen preset");
            presetRow.Children.Add(updateButton);

            TextBlock updateMessage = new TextBlock { FontSize = 11.0, TextWrapping = TextWrapping.Wrap };
            // StringFormat fills in the title. With a preset titled "Drums", the text reads
            // "Update 'Drums' with the current slots?".
            updateMessage.Bind(TextBlock.TextProperty, new Binding("SelectedPreset.Title") { StringFormat = "Update '{0}' with the current slots?" });
            presetRow.Children.Add(CreateTweakerPresetPopup(updateButton, "IsUpdateConfirmOpen", updateMessage,
                CreateTweakerButtonPair(CreateTweakerPresetButton("Update", "ConfirmUpdateCommand"), CreateTweakerPresetButton("Cancel", "CancelUpdateCommand"))));

            return presetRow;
        }

        /// <summary>
        /// Builds the small button shape that the header and preset row share. Its command is bound
        /// by path, so it resolves against the inherited DataContext and follows that command's
        /// CanExecute.
        /// </summary>
        private static Button CreateTweakerPresetButton(string content, string commandPath)
        {
            Button button = new Button
            {
                Content = content,
                FontSize = 11.0,
                Padding = new Thickness(8.0, 3.0, 8.0, 3.0),
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            return button;
        }

        /// <summary>
        /// Places the confirm button on the left and the cancel button on the right, six units
        /// apart.
        /// </summary>
        private static StackPanel CreateTweakerButtonPair(Button confirm, Button cancel)
        {
            StackPanel pair = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
            pair.Children.Add(confirm);
            pair.Children.Add(cancel);
            return pair;
        }

        /// <summary>
        /// A popup under its button, open while the root's flag is set; a click outside closes it and
        /// clears the flag through the two-way binding.
        /// </summary>
        private static Popup CreateTweakerPresetPopup(Control target, string isOpenPath, params Control[] content)
        {
            // Bottom placement opens the popup directly under the button it belongs to.
            Popup popup = new Popup
            {
                PlacementTarget = target,
                Placement = PlacementMode.Bottom,
                IsLightDismissEnabled = true
            };
            // Two-way binding matters for reopening too. Without it, a dismissal would leave the
            // flag true, setting it true again would change nothing, and the popup would stay
            // closed.
            popup.Bind(Popup.IsOpenProperty, new Binding(isOpenPath) { Mode = BindingMode.TwoWay });
            // The fixed width gives wrapping messages a known width to wrap at. With 10 of padding
            // and a 1-unit border on each side, the popup is 220 + 20 + 2 = 242 wide.
            StackPanel panel = new StackPanel { Spacing = 6.0, Width = 220.0 };
            foreach (Control control in content)
                panel.Children.Add(control);
            Border border = new Border
            {
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(6.0),
                Padding = new Thickness(10.0),
                Child = panel
            };
            // Theme resources bound dynamically keep the border and background in step with theme
            // changes while the popup exists.
            border.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ContentDialogBorderBrush"));
            border.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorPrimary"));
            popup.Child = border;
            return popup;
        }
    }
}
