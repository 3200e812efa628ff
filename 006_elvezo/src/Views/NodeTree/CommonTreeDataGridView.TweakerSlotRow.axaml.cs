/*
 * Builds, entirely in code, the control tree for one slot row of the tree grid. The tree is a
 * rounded Border around a two-row Grid: the header holds the solo and mute toggles, a name button
 * with a nested clear button, and a MIDI channel picker, and the second row holds the volume and
 * pan sliders, the root note and key range learn toggles, and a reset button. Every displayed
 * value and command comes from a binding path resolved against the row's DataContext, so the
 * builder keeps no state between calls. Small static helpers produce the repeated toggles,
 * sliders, labels, local styles and brushes, and the slider helper also registers each slider by
 * name in the supplied name scope.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.VisualTree;
using elvezo.Model;
using elvezo.Services;
using elvezo.ViewModels.NodeTree;
using System;
using System.Linq;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Each call creates a fresh, independent control tree, and all styles are attached to the
        /// individual controls rather than to a shared resource. The nameScope argument may be
        /// null, since CreateSlider only registers names when a scope is given.
        /// </summary>
        private static Control BuildSlotTemplate(object data, INameScope nameScope)
        {
            var slot = new Border
            {
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(4, 3, 4, 3),
                Padding = new Thickness(8, 6, 8, 6),
                MinWidth = 420
            };
            // These bindings have no explicit source, so they track whatever view model becomes
            // the row's DataContext, and they update when it changes.
            slot.Bind(Border.BackgroundProperty, new Binding("SlotColorBrush"));
            slot.Bind(Visual.OpacityProperty, new Binding("PanelOpacity"));
            // The leading "!" negates the bound value, so a true IsSlotDisabled disables the whole
            // slot, and every button, slider and combo box inside it is disabled along with it.
            slot.Bind(InputElement.IsEnabledProperty, new Binding("!IsSlotDisabled"));
            slot.Bind(ToolTip.TipProperty, new Binding("FullPathTooltip"));
            // Marks the slot as a drop target so drag-and-drop events can be raised on it and
            // bubble up from it.
            DragDrop.SetAllowDrop(slot, true);

            // Row 0 receives the header grid and row 1 the control grid; both rows size to their
            // content.
            var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto") };
            slot.Child = layout;

            // Header row: solo / mute, sample name, MIDI channel
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 0, 6)
            };
            Grid.SetRow(header, 0);
            layout.Children.Add(header);

            var soloMute = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            Grid.SetColumn(soloMute, 0);
            header.Children.Add(soloMute);
            // The last argument is the ARGB fill shown while the flag is set; the two toggles
            // differ only in label, bound paths, tooltip and that fill.
            soloMute.Children.Add(CreateFlagToggle("S", "IsSolo", "ToggleSoloCommand", "Solo", 0xFFFFFACD));
            soloMute.Children.Add(CreateFlagToggle("M", "IsMuted", "ToggleMuteCommand", "Mute", 0xFFFFB366));

            // The background has zero alpha, so it is invisible, but unlike a null background it
            // is still hit-testable, so the whole text area is clickable.
            var nameButton = new Button
            {
                Background = Brush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 8, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(nameButton, 1);
            nameButton.Bind(Button.CommandProperty, new Binding("ClickCommand"));
            var nameButtonStyle = new Style(x => x.OfType<Button>());
            // The transition eases RenderTransform changes over 80 ms, so the pressed scale below
            // animates in and out instead of snapping.
            nameButtonStyle.Setters.Add(new Setter(Animatable.TransitionsProperty, new Transitions
            {
                new TransformOperationsTransition
                {
                    Property = Visual.RenderTransformProperty,
                    Duration = TimeSpan.FromMilliseconds(80)
                }
            }));
            // Because these styles live in the name button's own Styles and select any Button,
            // they also match the clear button nested in its content, which gets the same
            // transition and pressed scale.
            nameButton.Styles.Add(nameButtonStyle);
            var pressedStyle = new Style(x => x.OfType<Button>().Class(":pressed"));
            // While pressed the button shrinks to 98 %, for example from 300 px wide to 294 px.
            pressedStyle.Setters.Add(new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.98)")));
            nameButton.Styles.Add(pressedStyle);
            header.Children.Add(nameButton);

            var nameContent = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            nameButton.Content = nameContent;

            // With hit testing off, pointer input passes through the text to the button
            // underneath, so hover and press states behave the same over the text as over empty
            // space.
            var displayName = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            Grid.SetColumn(displayName, 0);
            displayName.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            displayName.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            displayName.Bind(TextBlock.FontWeightProperty, new Binding("TextFontWeight"));
            displayName.Bind(TextBlock.FontStyleProperty, new Binding("TextFontStyle"));
            displayName.Bind(TextBlock.ForegroundProperty, new Binding("TextForeground"));
            displayName.Bind(Visual.OpacityProperty, new Binding("TextOpacity"));
            nameContent.Children.Add(displayName);

            // The clear button sits inside the name button's content grid, in the Auto column
            // after the trimmed name, so a long name ellipsizes instead of pushing it out of view.
            var clearButton = new Button
            {
                Content = "✕",
                Foreground = Brush(0xFFAAAAAA),
                Background = Brush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                FontSize = 12,
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                IsHitTestVisible = true,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(clearButton, 1);
            // The button is only visible while IsLoaded is true, so an empty slot shows nothing to
            // clear.
            clearButton.Bind(Visual.IsVisibleProperty, new Binding("IsLoaded"));
            ToolTip.SetTip(clearButton, "Clear slot (unload sample)");
            clearButton.Bind(Button.CommandProperty, new Binding("ClearSlotCommand"));
            // Hovering dims the glyph to 70 % opacity as feedback; the same helper is used for the
            // reset button.
            clearButton.Styles.Add(CreatePointerOverStyle<Button>(0.7));
            nameContent.Children.Add(clearButton);

            var channelPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(channelPanel, 2);
            header.Children.Add(channelPanel);
            channelPanel.Children.Add(CreateLabel("CH"));

            var channelBox = new ComboBox
            {
                Width = 50,
                Height = 24,
                FontSize = 11,
                Padding = new Thickness(4, 2, 4, 2)
            };
            // The list of choices comes from MidiChannels. Selection is bound to MidiChannel, so
            // the picked item has to be one of the objects in that list for the selection to show.
            channelBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("MidiChannels"));
            channelBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("MidiChannel"));
            ToolTip.SetTip(channelBox, "MIDI Channel");
            // This style is added to the combo box's own Styles, so its overrides affect only this
            // picker.
            var channelBoxStyle = new Style(x => x.OfType<ComboBox>());
            channelBoxStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush(0x40000000)));
            channelBoxStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush(0xFFCCCCCC)));
            channelBoxStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            channelBoxStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
            channelBox.Styles.Add(channelBoxStyle);
            channelPanel.Children.Add(channelBox);

            // Control row: volume, pan, root note, key range, reset
            var controls = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,8,Auto,*,16,Auto") };
            Grid.SetRow(controls, 1);
            layout.Children.Add(controls);

            var volumeLabel = CreateLabel("Vol");
            volumeLabel.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(volumeLabel, 0);
            controls.Children.Add(volumeLabel);

            // Volume runs from 0 to 1. Pan runs from -1 to 1 with 0 as centre, so over the same
            // pixel width a drag moves pan twice as far in value as volume.
            var volumeSlider = CreateSlider("VolumeSlider", 0, "Volume", "VolumeTooltip", nameScope);
            Grid.SetColumn(volumeSlider, 1);
            controls.Children.Add(volumeSlider);

            var panLabel = CreateLabel("Pan");
            panLabel.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(panLabel, 3);
            controls.Children.Add(panLabel);

            var panSlider = CreateSlider("PanSlider", -1, "Pan", "PanTooltip", nameScope);
            Grid.SetColumn(panSlider, 4);
            controls.Children.Add(panSlider);

            var learnPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(learnPanel, 6);
            controls.Children.Add(learnPanel);

            learnPanel.Children.Add(CreateLabel("Root:"));

            var rootNoteToggle = new ToggleButton
            {
                MinWidth = 36,
                Height = 24,
                FontSize = 10,
                Padding = new Thickness(6, 0, 6, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            rootNoteToggle.Bind(ContentControl.ContentProperty, new Binding("RootNoteName"));
            // This binding uses IsChecked's default two-way mode, unlike the one-way solo and mute
            // toggles, so a click writes the new checked state back to IsRootLearnButtonBlinking
            // as well as running the command.
            rootNoteToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsRootLearnButtonBlinking"));
            rootNoteToggle.Bind(Button.CommandProperty, new Binding("ToggleRootNoteLearnCommand"));
            ToolTip.SetTip(rootNoteToggle, "Click to MIDI Learn root note (ESC to cancel)");
            AddToggleStyles(rootNoteToggle, 0xFFCCCCCC, 0xFF6BA3FF, 0xFFFFFFFF);
            learnPanel.Children.Add(rootNoteToggle);

            // A 1 px wide, 16 px tall border serves as a vertical divider between the root and
            // range controls.
            learnPanel.Children.Add(new Border
            {
                Width = 1,
                Height = 16,
                Background = Brush(0x40888888),
                Margin = new Thickness(4, 0, 4, 0)
            });

            learnPanel.Children.Add(CreateLabel("Range:"));

            var rangeToggle = new ToggleButton
            {
                MinWidth = 70,
                Height = 24,
                FontSize = 10,
                Padding = new Thickness(6, 0, 6, 0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            rangeToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsLearnButtonBlinking"));
            rangeToggle.Bind(Button.CommandProperty, new Binding("ToggleMidiLearnCommand"));
            ToolTip.SetTip(rangeToggle, "Click to MIDI Learn key range (play 2 notes: low then high, ESC to cancel)");

            // The toggle's content reads low key, slash, high key, with each name bound separately
            // so either end can update on its own.
            var rangeContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            rangeToggle.Content = rangeContent;
            var lowKey = new TextBlock();
            lowKey.Bind(TextBlock.TextProperty, new Binding("LowKeyName"));
            rangeContent.Children.Add(lowKey);
            rangeContent.Children.Add(new TextBlock { Text = "/", Foreground = Brush(0xFF888888) });
            var highKey = new TextBlock();
            highKey.Bind(TextBlock.TextProperty, new Binding("HighKeyName"));
            rangeContent.Children.Add(highKey);

            // The same helper as the root toggle is used, but with its own checked fill, so the
            // two learn modes can be told apart while active.
            AddToggleStyles(rangeToggle, 0xFFCCCCCC, 0xFFFF6B6B, 0xFFFFFFFF);
            learnPanel.Children.Add(rangeToggle);

            // This button shares the clear button's glyph and hover dimming but has a dark rounded
            // fill and a larger 24 px box to match the toggles beside it.
            var resetButton = new Button
            {
                Content = "✕",
                Foreground = Brush(0xFFAAAAAA),
                Background = Brush(0x40000000),
                BorderThickness = new Thickness(0),
                FontSize = 10,
                Width = 24,
                Height = 24,
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0, 0, 0),
                CornerRadius = new CornerRadius(4),
                IsHitTestVisible = true,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ToolTip.SetTip(resetButton, "Reset all controls (Volume, Pan, Keys, Solo, Mute)");
            resetButton.Bind(Button.CommandProperty, new Binding("ResetAllCommand"));
            resetButton.Styles.Add(CreatePointerOverStyle<Button>(0.7));
            learnPanel.Children.Add(resetButton);

            return slot;
        }

        /// <summary>
        /// Solo and mute toggles share one look; only the checked background differs, and the
        /// checked text is dark so it stays readable on those light fills. The command flips the flag;
        /// the toggle only shows it (one way), so a click flips it once.
        /// </summary>
        private static ToggleButton CreateFlagToggle(string content, string checkedPath, string commandPath, string tip, uint checkedBackground)
        {
            // The fixed 28 px width keeps the S and M buttons the same size whatever glyph widths
            // the font gives.
            var toggle = new ToggleButton
            {
                Content = content,
                Width = 28,
                Height = 24,
                FontSize = 11,
                FontWeight = FontWeight.Bold,
                Padding = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.OneWay });
            toggle.Bind(Button.CommandProperty, new Binding(commandPath));
            ToolTip.SetTip(toggle, tip);
            AddToggleStyles(toggle, 0xFFAAAAAA, checkedBackground, 0xFF333333);
            return toggle;
        }

        /// <summary>
        /// The order of additions matters: when both the normal and the :checked style match, the
        /// one added later wins for the shared properties, so the checked fill and text colour
        /// override the normal ones. The pointer-over style only changes opacity, so it combines
        /// with either state.
        /// </summary>
        private static void AddToggleStyles(ToggleButton toggle, uint foreground, uint checkedBackground, uint checkedForeground)
        {
            var normal = new Style(x => x.OfType<ToggleButton>());
            normal.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush(0x40000000)));
            normal.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush(foreground)));
            normal.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
            normal.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)));
            toggle.Styles.Add(normal);

            var isChecked = new Style(x => x.OfType<ToggleButton>().Class(":checked"));
            isChecked.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush(checkedBackground)));
            isChecked.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush(checkedForeground)));
            toggle.Styles.Add(isChecked);

            toggle.Styles.Add(CreatePointerOverStyle<ToggleButton>(0.85));
        }

        /// <summary>
        /// The pseudo-class selector applies only while the pointer is over the control, and the
        /// opacity setter is removed again when the pointer leaves.
        /// </summary>
        private static Style CreatePointerOverStyle<T>(double opacity) where T : Control
        {
            var style = new Style(x => x.OfType<T>().Class(":pointerover"));
            style.Setters.Add(new Setter(Visual.OpacityProperty, opacity));
            return style;
        }

        /// <summary>
        /// Maximum is always 1 and only the minimum varies. Value binds with the property's default
        /// mode, so dragging the slider writes back to the bound path.
        /// </summary>
        private static Slider CreateSlider(string name, double minimum, string valuePath, string tipPath, INameScope nameScope)
        {
            var slider = new Slider
            {
                Minimum = minimum,
                Maximum = 1,
                Height = 20,
                Name = name
            };
            slider.Bind(RangeBase.ValueProperty, new Binding(valuePath));
            slider.Bind(ToolTip.TipProperty, new Binding(tipPath));
            // Registration lets code that holds this template's name scope find the slider by
            // name. Without a scope, the Name property is still set but nothing is registered.
            nameScope?.Register(name, slider);

            var style = new Style(x => x.OfType<Slider>());
            style.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brush(0x40000000)));
            style.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, Brush(0xFFCCCCCC)));
            slider.Styles.Add(style);
            return slider;
        }

        /// <summary>
        /// All labels share the same small, grey, vertically centred style so that they line up
        /// with the 20–24 px controls next to them.
        /// </summary>
        private static TextBlock CreateLabel(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = Brush(0xFF888888),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The argument is packed as ARGB, with alpha in the top byte; 0x00 there makes the brush
        /// fully transparent. A new immutable brush is created on each call.
        /// </summary>
        private static IBrush Brush(uint argb)
        {
            return new ImmutableSolidColorBrush(argb);
        }
    }
}
