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

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        /// <summary>
        /// Builds the header row. All bindings are string paths resolved against the inherited
        /// DataContext, so renaming a view-model property breaks them silently at runtime instead
        /// of at compile time.
        /// </summary>
        private Grid BuildTweakerHeader()
        {
            // Column order is icon, title, spacer, ADSR button, MIDI area. Only the third column
            // is Star, so it takes all leftover width and keeps the last two columns pinned to the
            // right edge.
            Grid ownerPanel = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            // Both bindings sit on the whole grid, so every child fades with PanelOpacity. When
            // IsDisabled is true, every child also stops taking input, including the button and
            // the combo box.
            ownerPanel.Bind(Visual.OpacityProperty, new Binding("PanelOpacity"));
            ownerPanel.Bind(InputElement.IsEnabledProperty, new Binding("!IsDisabled"));

            // The Viewbox scales the 24x24 canvas down to 16x16, a factor of 2/3. The path
            // coordinates below are in canvas units, from 0 to 24, not screen pixels.
            Viewbox icon = new Viewbox();
            ownerPanel.Children.Add(icon);
            Grid.SetColumn(icon, 0);
            icon.Width = 16.0;
            icon.Height = 16.0;
            icon.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
            icon.VerticalAlignment = VerticalAlignment.Center;

            Canvas canvas = new Canvas();
            icon.Child = canvas;
            canvas.Width = 24.0;
            canvas.Height = 24.0;

            global::Avalonia.Controls.Shapes.Path path = new global::Avalonia.Controls.Shapes.Path();
            canvas.Children.Add(path);
            path.Data = Geometry.Parse("M2,20 L6,4 L10,8 L14,6 L18,12 L22,20 M2,20 L22,20");
            // The stroke is a dynamic resource, so it follows accent colour changes at runtime
            // without rebuilding the header.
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

            // This empty Border only fills the Star column. If it is removed, the grid still lays
            // out, but the spacer column is then left without content.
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
            // Styles added to the button itself apply only to this button and not to the rest of
            // the view.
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
            // This is added after the base style. Later styles win when they set the same
            // property, so the hover background overrides the base one only while the pointer is
            // over the button.
            adsrButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(1342177280u))
                }
            });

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

            global::Avalonia.Controls.Shapes.Ellipse midiActiveIndicator = new global::Avalonia.Controls.Shapes.Ellipse();
            midiStatus.Children.Add(midiActiveIndicator);
            midiActiveIndicator.Width = 8.0;
            midiActiveIndicator.Height = 8.0;
            midiActiveIndicator.VerticalAlignment = VerticalAlignment.Center;
            midiActiveIndicator.Fill = new ImmutableSolidColorBrush(4294953080u);
            // The two indicators are bound to IsMidiActive and its negation, so exactly one of
            // them is visible at a time. Both take the same 8x8 slot in the row.
            midiActiveIndicator.Bind(Visual.IsVisibleProperty, new Binding("IsMidiActive"));
            ToolTip.SetTip(midiActiveIndicator, "MIDI Activity");
            // The glow effect is set through a style on the active indicator only, so the inactive
            // dot never gets it.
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

            ComboBox midiDeviceComboBox = new ComboBox();
            midiStatus.Children.Add(midiDeviceComboBox);
            // ItemsSource and SelectedItem are bound separately. The selected item must be one of
            // the objects in MidiDevices for the combo box to show it.
            midiDeviceComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("MidiDevices"));
            midiDeviceComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMidiDevice"));
            midiDeviceComboBox.Width = 120.0;
            midiDeviceComboBox.Height = 26.0;
            midiDeviceComboBox.FontSize = 11.0;
            midiDeviceComboBox.Padding = new Thickness(6.0, 3.0, 6.0, 3.0);
            // The handler runs every time the list opens, not only once when the header is built.
            midiDeviceComboBox.DropDownOpened += MidiDeviceComboBox_DropDownOpened;
            ToolTip.SetTip(midiDeviceComboBox, "Select MIDI input device for triggering samples (auto-refreshes on open)");
            // The template ignores both arguments and builds a fresh control for each item through
            // BuildMidiDeviceItem. Anything that item needs has to come from its DataContext.
            midiDeviceComboBox.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDeviceNameCell());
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

            return ownerPanel;
        }
    }
}
