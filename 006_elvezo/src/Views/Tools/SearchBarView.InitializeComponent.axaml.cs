/*
 * Builds the search bar's control tree in code and binds each control to DataContext properties.
 * The fields below keep controls that are built before their parents so they can be reused, for
 * example as the options popup's placement target. A version converter is looked up once and
 * shared by every Version-based visibility binding. The named controls are registered in a
 * NameScope after the tree is built.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using elvezo.Theme.UI.Controls;
using System;
using System.Linq;
using elvezo.Helper;
using elvezo.Model.Menu;
using Avalonia.Controls.Presenters;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Threading;
using elvezo.Model;
using FluentAvalonia.UI.Controls;
using elvezo.License;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Control = Avalonia.Controls.Control;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Tools;

public partial class SearchBarView : UserControl
{
    private static readonly Uri BaseUri = new Uri("avares://elvezo/Views/Tools/SearchBarView.axaml");

    private ComboBox cmbCurFields;
    private ComboBox cmbCurConditions;
    private AutoCompleteBox txtSearchBlock;
    private Border borderSearch;
    private Button btnSearchIcon;
    private Button btnExcludeSearchIcon;
    private AutoCompleteBox txtSearchBox;
    private Button btnOptionIcon;
    private Popup popupSearchOptions;

    /// <summary>
    /// Name registration comes last, and Complete is called only after every Register call.
    /// </summary>
    private void InitializeComponent()
    {
        var versionConverter = FindVersionConverter();

        cmbCurFields = new ComboBox
        {
            Width = 120,
            Height = 28,
            Name = "cmbCurFields",
            [!ComboBox.IsDropDownOpenProperty] = new Binding("IsFieldDropDownOpen") { Mode = BindingMode.TwoWay },
            SelectedIndex = 0,
            VerticalAlignment = VerticalAlignment.Center,
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("CurEditBlock.Field") { Mode = BindingMode.TwoWay },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Fields"),
            FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        cmbCurConditions = new ComboBox
        {
            Height = 28,
            Name = "cmbCurConditions",
            [!ComboBox.IsDropDownOpenProperty] = new Binding("IsConditionDropDownOpen") { Mode = BindingMode.TwoWay },
            Margin = new Thickness(4, 0, 0, 0),
            SelectedIndex = 0,
            VerticalAlignment = VerticalAlignment.Center,
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("CurEditBlock.Condition") { Mode = BindingMode.TwoWay },
            [!ItemsControl.ItemsSourceProperty] = new Binding("Conditions"),
            FontSize = 12,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        txtSearchBlock = new AutoCompleteBox
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFF),
            Name = "txtSearchBlock",
            [!AutoCompleteBox.TextProperty] = new Binding("CurEditBlock.Word") { Mode = BindingMode.TwoWay },
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
            BorderThickness = new Thickness(0),
            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("AutoCompleteList"),
            [!AutoCompleteBox.IsAutoCompleteProperty] = new Binding("IsAutoComplete"),
            [!AutoCompleteBox.IsAutoSuggestProperty] = new Binding("IsSpellCorrect"),
            [!TemplatedControl.FontSizeProperty] = new Binding("MainSearchBoxFontSize"),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            TextAlignment = HorizontalAlignment.Center,
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled
        };

        btnSearchIcon = new Button
        {
            [Grid.ColumnProperty] = 0,
            Classes = { "img" },
            [!Button.CommandProperty] = new Binding("SearchCommand"),
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
            [!ToolTip.TipProperty] = new Binding("SearchIconToolTip"),
            Background = new ImmutableSolidColorBrush(0xFFFFFF),
            Name = "btnSearchIcon",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
            Opacity = 0.6,
            Padding = new Thickness(0),
            Content = new Grid
            {
                Children =
                {
                    new Image
                    {
                        Source = LoadSvg("/Assets/BHSearchGlassLeft.svg"),
                        [!Visual.IsVisibleProperty] = new Binding("IsShowFieldsButtonIcon")
                    },
                    new Image
                    {
                        Source = LoadSvg("/Assets/BHSniperScope.svg"),
                        [!Visual.IsVisibleProperty] = new Binding("!IsShowFieldsButtonIcon")
                    }
                }
            }
        };

        btnExcludeSearchIcon = new Button
        {
            [Grid.ColumnProperty] = 1,
            Classes = { "img" },
            [!Visual.IsVisibleProperty] = new Binding("IsExcludeSearch"),
            [!Button.CommandProperty] = new Binding("ExcludeSearchCommand"),
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
            [ToolTip.TipProperty] = "Click to Un-Exclude from Results",
            Background = new ImmutableSolidColorBrush(0xFFFFFF),
            Name = "btnExcludeSearchIcon",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
            Opacity = 0.85,
            Padding = new Thickness(0),
            Content = new Grid
            {
                Children =
                {
                    new Image
                    {
                        Source = LoadSvg("/Assets/NodeTree/BHCloudPacks.svg"),
                        [!Visual.IsVisibleProperty] = new Binding("!IsExcludeSearch")
                    },
                    new Image
                    {
                        Source = LoadSvg("/Assets/NodeTree/BHCloudDisabled.svg"),
                        [!Visual.IsVisibleProperty] = new Binding("IsExcludeSearch")
                    }
                }
            }
        };

        txtSearchBox = new AutoCompleteBox
        {
            [Grid.ColumnProperty] = 2,
            Name = "txtSearchBox",
            Background = new ImmutableSolidColorBrush(0xFFFFFF),
            [!AutoCompleteBox.TextProperty] = new Binding("SearchWord") { Mode = BindingMode.TwoWay },
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
            BorderThickness = new Thickness(0),
            [!AutoCompleteBox.ItemsSourceProperty] = new Binding("AutoCompleteList"),
            [!AutoCompleteBox.IsAutoCompleteProperty] = new Binding("IsAutoComplete"),
            [!AutoCompleteBox.IsAutoSuggestProperty] = new Binding("IsSpellCorrect"),
            [!TemplatedControl.FontSizeProperty] = new Binding("MainSearchBoxFontSize"),
            Padding = new Thickness(0, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            TextAlignment = HorizontalAlignment.Center,
            [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled
        };

        btnOptionIcon = new Button
        {
            [Grid.ColumnProperty] = 3,
            Name = "btnOptionIcon",
            Classes = { "img" },
            [!Button.CommandProperty] = new Binding("OptionCommand"),
            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
            Background = new ImmutableSolidColorBrush(0xFFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2),
            Opacity = 0.6,
            Padding = new Thickness(0),
            [ToolTip.TipProperty] = "Search Options",
            Content = new Image
            {
                Source = LoadSvg("/Assets/BHMoreOptions.svg")
            }
        };

        borderSearch = new Border
        {
            Margin = new Thickness(4, 0, 0, 0),
            [!Visual.IsVisibleProperty] = new Binding("!IsEditMode"),
            Name = "borderSearch",
            Width = 340,
            Height = 30,
            CornerRadius = new CornerRadius(6),
            [Grid.ColumnProperty] = 2,
            BorderThickness = new Thickness(1),
            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSearchBoxSecondary"),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("TextControlBackground"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Children =
                {
                    btnSearchIcon,
                    btnExcludeSearchIcon,
                    txtSearchBox,
                    btnOptionIcon
                }
            }
        };

        popupSearchOptions = new Popup
        {
            [!Popup.IsOpenProperty] = new Binding("IsVisibleOptionPanel") { Mode = BindingMode.TwoWay },
            HorizontalOffset = 0,
            Placement = PlacementMode.Bottom,
            IsLightDismissEnabled = true,
            OverlayDismissEventPassThrough = true,
            WindowManagerAddShadowHint = true,
            PlacementTarget = borderSearch,
            Name = "popupSearchOptions",
            Child = new Border
            {
                Width = 340,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                [!Border.BorderBrushProperty] = new DynamicResourceExtension("MenuFlyoutSeparatorBackground"),
                [!Border.BackgroundProperty] = new DynamicResourceExtension("SolidBackgroundFillColorLighter"),
                Child = new Grid
                {
                    Width = 340,
                    Children =
                    {
                        new StackPanel
                        {
                            Margin = new Thickness(30, 0, 0, 16),
                            Spacing = 0,
                            Children =
                            {
                                new StackPanel
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    Spacing = 0,
                                    Margin = new Thickness(0, 15, 0, 0),
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "Blocks",
                                            Margin = new Thickness(0),
                                            Opacity = 0.5
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 8, 0, 0),
                                            Children =
                                            {
                                                new Button
                                                {
                                                    Content = "Create",
                                                    Margin = new Thickness(10, 0, 0, 5),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.CreateNewSearchBlockBtnToolTip"),
                                                    FontSize = 12,
                                                    [!Button.CommandProperty] = new Binding("AddNewSearchBlockCommand"),
                                                    CommandParameter = "New"
                                                },
                                                new Button
                                                {
                                                    Content = "//-- Lock Block",
                                                    Margin = new Thickness(15, 0, 0, 5),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.StoreCurrentSearchResultToolTip"),
                                                    FontSize = 12,
                                                    [!Button.CommandProperty] = new Binding("AddSearchResultsCommand"),
                                                    IsEnabled = false,
                                                    IsVisible = false
                                                },
                                                new Button
                                                {
                                                    Content = "Clear",
                                                    Margin = new Thickness(8, 0, 0, 5),
                                                    [!Button.CommandProperty] = new Binding("ClearSearchBlockCommand"),
                                                    [!InputElement.IsEnabledProperty] = new Binding("!!SearchBlocks.Count"),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.ClearAllSearchBlocksToolTip"),
                                                    FontSize = 10
                                                },
                                                new Button
                                                {
                                                    Content = "Disable",
                                                    Margin = new Thickness(8, 0, 0, 5),
                                                    [!Button.CommandProperty] = new Binding("DisableSearchBlockCommand"),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.DisableAllBlocksToolTip"),
                                                    FontSize = 10
                                                },
                                                new Button
                                                {
                                                    Content = "Enable",
                                                    Margin = new Thickness(8, 0, 0, 5),
                                                    [!Button.CommandProperty] = new Binding("EnableSearchBlockCommand"),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.EnableAllBlocksToolTip"),
                                                    FontSize = 10
                                                },
                                                new Button
                                                {
                                                    Content = "//--Fav",
                                                    Margin = new Thickness(8, 0, 0, 5),
                                                    [!Button.CommandProperty] = new Binding("FavoriteSearchBlockCommand"),
                                                    [!ToolTip.TipProperty] = new Binding("ToolTipService.StoreCurrentBlockAndSearchToolTip"),
                                                    FontSize = 10,
                                                    IsEnabled = false,
                                                    IsVisible = false
                                                }
                                            }
                                        }
                                    }
                                },
                                new TextBlock
                                {
                                    Text = "Main Search [fields]",
                                    Margin = new Thickness(0, 10, 0, 0),
                                    Opacity = 0.5
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Margin = new Thickness(0, 8, 0, 10),
                                    Children =
                                    {
                                        new Button
                                        {
                                            Content = "Choose",
                                            Margin = new Thickness(10, 0, 0, 5),
                                            FontSize = 10,
                                            [!Button.CommandProperty] = new Binding("ChooseFieldCommand")
                                        },
                                        new Button
                                        {
                                            Content = "Reset",
                                            Margin = new Thickness(8, 0, 0, 5),
                                            FontSize = 10,
                                            [!Button.CommandProperty] = new Binding("SearchFieldStatusCommand"),
                                            CommandParameter = "ResetDefault"
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Margin = new Thickness(4, 0, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra" },
                                    Children =
                                    {
                                        new ToggleSwitch
                                        {
                                            OnContent = "Thesaurus",
                                            OffContent = "Thesaurus",
                                            [!ToggleButton.IsCheckedProperty] = new Binding("IsThesaurus") { Mode = BindingMode.TwoWay },
                                            [ToolTip.TipProperty] = "Searches for Similar words.  (Shift+T)"
                                        },
                                        new Button
                                        {
                                            Classes = { "img" },
                                            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
                                            Content = new Image { Source = LoadSvg("/Assets/BHOptions.svg") },
                                            Opacity = 0.6,
                                            Width = 40,
                                            [!Button.CommandProperty] = new Binding("ShowOptionsPanelCommand"),
                                            CommandParameter = "Thesaurus",
                                            VerticalAlignment = VerticalAlignment.Center,
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                            [ToolTip.TipProperty] = "Show Options Panel"
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Margin = new Thickness(4, 5, 0, 0),
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand" },
                                    Children =
                                    {
                                        new ToggleSwitch
                                        {
                                            OnContent = "Auto-Complete",
                                            OffContent = "Auto-Complete",
                                            [!ToggleButton.IsCheckedProperty] = new Binding("IsAutoComplete") { Mode = BindingMode.TwoWay },
                                            [ToolTip.TipProperty] = "Auto Suggests using last Known Successful Searches."
                                        },
                                        new Button
                                        {
                                            Classes = { "img" },
                                            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
                                            Content = new Image { Source = LoadSvg("/Assets/BHOptions.svg") },
                                            Opacity = 0.6,
                                            Width = 40,
                                            [!Button.CommandProperty] = new Binding("ShowOptionsPanelCommand"),
                                            CommandParameter = "AutoComplete",
                                            VerticalAlignment = VerticalAlignment.Center,
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                            [ToolTip.TipProperty] = "Show Options Panel"
                                        }
                                    }
                                },
                                new ToggleSwitch
                                {
                                    OnContent = "Spell Suggest",
                                    OffContent = "Spell Suggest",
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsSpellCorrect") { Mode = BindingMode.TwoWay },
                                    [ToolTip.TipProperty] = "Suggests Corrections for Mispelled words.",
                                    Margin = new Thickness(4, 5, 0, 0)
                                },
                                new ToggleSwitch
                                {
                                    OnContent = "Deep Character Search",
                                    OffContent = "Deep Character Search",
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsDeepCharacterSearch") { Mode = BindingMode.TwoWay },
                                    [ToolTip.TipProperty] = "Searches by Character Instead by Words. (Shift+D) Turn this on If you have many CamelCase files ThatAreNamedLikeThisWithoutSpaces.",
                                    Margin = new Thickness(4, 5, 0, 0)
                                },
                                new ToggleSwitch
                                {
                                    OnContent = "Live Update Blocks",
                                    OffContent = "Live Update Blocks",
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsLiveUpdateBlocks") { Mode = BindingMode.TwoWay },
                                    [ToolTip.TipProperty] = "Updates Search Results after after every Block Add/Remove or Hide",
                                    Margin = new Thickness(4, 5, 0, 0)
                                },
                                new ToggleSwitch
                                {
                                    OnContent = "Show Main Search as Block",
                                    OffContent = "Show Main Search as Block",
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsShowMainSearchText") { Mode = BindingMode.TwoWay },
                                    [ToolTip.TipProperty] = "Shows the value of the Main Search Box as a block when in Block Add/Edit mode",
                                    Margin = new Thickness(4, 5, 0, 4)
                                },
                                new ToggleSwitch
                                {
                                    OnContent = "Exclude CloudPacks from Search",
                                    OffContent = "Exclude CloudPacks from Search",
                                    [!ToggleButton.IsCheckedProperty] = new Binding("IsExcludeSearch") { Mode = BindingMode.TwoWay },
                                    [ToolTip.TipProperty] = "Exclude CloudPacks from Searches",
                                    Margin = new Thickness(4, 5, 0, 4)
                                }
                            }
                        }
                    }
                }
            }
        };

        var pathCreate = new Path
        {
            Name = "PART_PathCreate",
            Styles =
            {
                new Style(x => x.OfType<Path>())
                {
                    Setters =
                    {
                        new Setter(Layoutable.MarginProperty, new Thickness(5)),
                        new Setter(Shape.StretchProperty, Stretch.Uniform),
                        new Setter(Layoutable.UseLayoutRoundingProperty, false),
                        new Setter(Shape.FillProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush")),
                        new Setter(Path.DataProperty, Geometry.Parse("M27.7,13.7h-9.3V4.3C18.3,3,17.3,2,16,2s-2.3,1-2.3,2.3v9.3H4.3C3,13.7,2,14.7,2,16s1,2.3,2.3,2.3h9.3v9.3              c0,1.3,1,2.3,2.3,2.3s2.3-1,2.3-2.3v-9.3h9.3c1.3,0,2.3-1,2.3-2.3S29,13.7,27.7,13.7z"))
                    }
                }
            }
        };

        Content = new Grid
        {
            Focusable = false,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    VerticalAlignment = VerticalAlignment.Top,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new Grid
                        {
                            VerticalAlignment = VerticalAlignment.Top,
                            ShowGridLines = false,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(0),
                            RowDefinitions =
                            {
                                new RowDefinition(50, GridUnitType.Pixel)
                            },
                            ColumnDefinitions =
                            {
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Auto)
                            },
                            Children =
                            {
                                new Border
                                {
                                    CornerRadius = new CornerRadius(8),
                                    [Grid.ColumnSpanProperty] = 6,
                                    [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                                    BorderThickness = new Thickness(3),
                                    [!Border.BorderBrushProperty] = new DynamicResourceExtension("AccentFillColorDefaultBrush")
                                },
                                new Grid
                                {
                                    [!Visual.IsVisibleProperty] = new Binding("IsVisibleBackButton"),
                                    Children =
                                    {
                                        new Button
                                        {
                                            Width = 28,
                                            Height = 28,
                                            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
                                            Padding = new Thickness(0),
                                            Classes = { "img" },
                                            [!Button.CommandProperty] = new Binding("SearchHistoryCommand"),
                                            Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                            [!Visual.IsVisibleProperty] = new Binding("!IsEditMode"),
                                            [!ToolTip.TipProperty] = new Binding("ToolTipService.PreviousResultBtnToolTip"),
                                            Opacity = 0.6,
                                            Content = new Viewbox
                                            {
                                                Child = new Path
                                                {
                                                    Data = Geometry.Parse("M222.6,84.4c1.8-2.2,4.7-3.5,7.7-3.5h39.1 c2.6,0,5,1.2,6.2,3.2c1.2,2,1,4.4-0.5,6.2L145.8,241.5c-1.7,2-1.7,4.8,0,6.9l129.3,151.2c1.5,1.9,1.7,4.3,0.5,6.2s-3.6,3.2-6.2,3.2           h-39.1c-3.1,0-5.9-1.3-7.7-3.5L89.4,249.6c-2.3-2.9-2.3-6.5,0-9.4L222.6,84.4z           M248.1,240.3c-2.3,2.9-2.3,6.5,0,9.4l133.2,155.9c1.8,2.2,4.7,3.5,7.7,3.5h38c2.6,0,5-1.2,6.2-3.2           c1.2-2,1-4.4-0.5-6.2L306.4,248.4c-1.7-2-1.7-4.8,0-6.9L432.7,90.4c1.5-1.9,1.7-4.3,0.5-6.2c-1.2-2-3.6-3.2-6.2-3.2h-38           c-3.1,0-5.9,1.3-7.7,3.5L248.1,240.3z"),
                                                    HorizontalAlignment = HorizontalAlignment.Center,
                                                    VerticalAlignment = VerticalAlignment.Center,
                                                    Width = 512,
                                                    Height = 512,
                                                    [!Shape.FillProperty] = new DynamicResourceExtension("AccentFillColorDefaultBrush")
                                                }
                                            }
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                                    Margin = new Thickness(10, 8, 0, 8),
                                    [Grid.ColumnProperty] = 1,
                                    Children =
                                    {
                                        cmbCurFields,
                                        cmbCurConditions,
                                        new Border
                                        {
                                            Margin = new Thickness(4, 0, 0, 0),
                                            Width = 200,
                                            Height = 30,
                                            CornerRadius = new CornerRadius(6),
                                            BorderThickness = new Thickness(1),
                                            [!Border.BorderBrushProperty] = new DynamicResourceExtension("BorderSearchBoxSecondary"),
                                            [!Border.BackgroundProperty] = new DynamicResourceExtension("TextControlBackground"),
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            VerticalAlignment = VerticalAlignment.Stretch,
                                            Child = txtSearchBlock
                                        },
                                        new Button
                                        {
                                            BorderBrush = new ImmutableSolidColorBrush(0xFFFFFF),
                                            [!Visual.IsVisibleProperty] = new Binding("IsEditMode"),
                                            Height = 28,
                                            Width = 28,
                                            Margin = new Thickness(4, 0, 8, 0),
                                            Classes = { "img" },
                                            Opacity = 0.7,
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            VerticalAlignment = VerticalAlignment.Stretch,
                                            [!Button.CommandProperty] = new Binding("AddNewSearchBlockCommand"),
                                            CommandParameter = "Add",
                                            Background = new ImmutableSolidColorBrush(0xFFFFFF),
                                            Content = new Viewbox
                                            {
                                                Width = 12,
                                                Height = 12,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                HorizontalAlignment = HorizontalAlignment.Center,
                                                RenderTransform = new RotateTransform { Angle = 180 },
                                                Child = new Path
                                                {
                                                    Data = Geometry.Parse("M18.2,27.8V9.2l7.2,7.2c0.9,0.8,2.3,0.7,3.1-0.2c0.7-0.8,0.7-2,0-2.8l-11-11c-0.1-0.1-0.2-0.2-0.3-0.3           C17.1,2.1,17.1,2,17,2l-0.2-0.1l-0.2-0.1c-0.1,0-0.1,0-0.2,0c-0.3-0.1-0.6-0.1-0.8,0c-0.1,0-0.1,0-0.2,0l-0.2,0.1           C15.1,1.9,15,2,15,2c-0.1,0-0.1,0.1-0.2,0.1c-0.1,0.1-0.2,0.2-0.3,0.3L3.6,13.3c-0.8,0.9-0.7,2.3,0.2,3.1c0.8,0.7,2,0.7,2.8,0           l7.2-7.2v18.7c0,1.2,1,2.2,2.2,2.2S18.2,29,18.2,27.8z"),
                                                    Fill = new ImmutableSolidColorBrush(0xFFFFFFFF)
                                                }
                                            }
                                        }
                                    }
                                },
                                borderSearch,
                                popupSearchOptions,
                                new Grid
                                {
                                    [Grid.ColumnProperty] = 6,
                                    [!Visual.IsVisibleProperty] = new Binding("Version") { Converter = versionConverter, ConverterParameter = "ultra|stand|lite" },
                                    Children =
                                    {
                                        new Button
                                        {
                                            [!Visual.IsVisibleProperty] = new Binding("!IsEditMode"),
                                            [!Button.CommandProperty] = new Binding("AddNewSearchBlockCommand"),
                                            CommandParameter = "New",
                                            [!ToolTip.TipProperty] = new Binding("ToolTipService.CreateNewSearchBlockBtnToolTip"),
                                            Styles =
                                            {
                                                new Style(x => x.OfType<Button>())
                                                {
                                                    Setters =
                                                    {
                                                        new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                                                        new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                                                        new Setter(Visual.OpacityProperty, 0.6),
                                                        new Setter(Layoutable.MarginProperty, new Thickness(0)),
                                                        new Setter(Layoutable.WidthProperty, 28d),
                                                        new Setter(Layoutable.HeightProperty, 28d),
                                                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                                                        new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFF)),
                                                        new Setter(TemplatedControl.TemplateProperty, CreateAddButtonTemplate())
                                                    }
                                                },
                                                new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                                                {
                                                    Setters =
                                                    {
                                                        new Setter(Avalonia.Animation.Animatable.TransitionsProperty, null)
                                                    }
                                                },
                                                new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                                                {
                                                    Setters =
                                                    {
                                                        new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFF)),
                                                        new Setter(Visual.OpacityProperty, 1d)
                                                    }
                                                },
                                                new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                                                {
                                                    Setters =
                                                    {
                                                        new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFF)),
                                                        new Setter(Visual.OpacityProperty, 0.8)
                                                    }
                                                },
                                                new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
                                                {
                                                    Setters =
                                                    {
                                                        new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled"))
                                                    }
                                                }
                                            },
                                            Content = pathCreate
                                        }
                                    }
                                }
                            }
                        },
                        new Popup
                        {
                            [!Popup.IsOpenProperty] = new Binding("IsVisibleFieldsPanel") { Mode = BindingMode.TwoWay },
                            HorizontalOffset = 0,
                            VerticalOffset = 0,
                            Placement = PlacementMode.Bottom,
                            IsLightDismissEnabled = true,
                            OverlayDismissEventPassThrough = true,
                            WindowManagerAddShadowHint = true,
                            [!Popup.PlacementTargetProperty] = new Binding("TargetControl"),
                            Child = new Border
                            {
                                Height = 440,
                                [!Border.BorderBrushProperty] = new DynamicResourceExtension("SolidBackgroundFillColorSecondary"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(6),
                                [!Border.BackgroundProperty] = new DynamicResourceExtension("SolidBackgroundFillColorLighter"),
                                Child = new Grid
                                {
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            Text = "Choose Search [fields]",
                                            Classes = { "clsMainTitle" },
                                            Margin = new Thickness(16, 10, 0, 0),
                                            FontSize = 20
                                        },
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("FieldItems"),
                                            Margin = new Thickness(16, 64, 16, 4),
                                            ItemsPanel = CreateFieldItemsPanel(),
                                            ItemTemplate = CreateFieldItemTemplate()
                                        },
                                        new StackPanel
                                        {
                                            Orientation = Orientation.Horizontal,
                                            Margin = new Thickness(0, 2, 10, 0),
                                            HorizontalAlignment = HorizontalAlignment.Right,
                                            Children =
                                            {
                                                new CommandBarButton
                                                {
                                                    Label = "Select",
                                                    Opacity = 0.7,
                                                    IconSource = new PathIconSource
                                                    {
                                                        Data = Geometry.Parse("M432.8,41c28.6,0,51.8,25.5,51.8,57c0,31.5-23.2,57-51.8,57c-28.6,0-51.8-25.5-51.8-57              C381,66.5,404.2,41,432.8,41z M343.5,99c-4.1-7.2-14.2-13-22.5-13H216.9c-8.3,0-20.9,3.1-28.2,7.1l-77.1,41.1C97.6,141.6,92,159.6,99,174.4              c4.9,10.5,14.9,16.6,25.2,16.6c4.2,0,8.5-1,12.6-3.2l65.2-34.8c7.3-3.9,20-7.1,28.2-7.1h25.3c8.3,0,10.3,4.8,4.5,10.8l-81.1,83.5              c-5.8,5.9-11.7,17.3-13.4,25.5l-18,90.3L51,356.2c-16.6,0-30,13.4-30,29.9c0,16.5,13.5,29.8,30,29.8c0.1,0,118.2,0,120,0              c13.4,0,25.7-9.1,29.1-22.7l17.8-71.1c2-8,9-10.5,15.6-5.6l60.4,45.3c6.6,5,12,15.7,12,24V461c0,16.6,13.4,30,30,30              c16.6,0,30-13.4,30-30c0,0,0-88.2,0-105c0-15.5-13.1-24.7-13.8-25.2l-65.3-48.9c-6.6-5-7.2-13.6-1.2-19.4l37-35.6              c6-5.7,14.7-4.9,19.4,1.9l25.4,36.5c4.7,6.8,15.2,13.6,23.3,15.2l74.2,14.8c2,0.4,4,0.6,5.9,0.6c14,0,26.5-9.8,29.4-24.1              c3.3-16.2-7.3-32.1-23.5-35.3l-46.4-9.3c-8.1-1.6-18-8.8-22.2-15.9L343.5,99z")
                                                    },
                                                    Flyout = new FAMenuFlyout
                                                    {
                                                        Placement = PlacementMode.BottomEdgeAlignedRight,
                                                        Items =
                                                        {
                                                            new MenuFlyoutItem
                                                            {
                                                                Text = "Check All",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("CheckAllCommand")
                                                            },
                                                            new MenuFlyoutItem
                                                            {
                                                                Text = "Minimal",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("MinimalCommand")
                                                            },
                                                            new MenuFlyoutItem
                                                            {
                                                                Text = "Reset to Defaults",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("ResetDefaultCommand")
                                                            }
                                                        }
                                                    }
                                                },
                                                new CommandBarButton
                                                {
                                                    Label = "Font Size",
                                                    Opacity = 0.7,
                                                    IconSource = new PathIconSource
                                                    {
                                                        Data = Geometry.Parse("m2.82,10.47c.81,0,1.21-.94,1.21-1.61V1.61h-1.83c-.58,0-1.07.41-1.18.97l-.21,1.04h-.81V.81c0-.44.36-.81.81-.81h8.86c.44,0,.81.36.81.81v2.82h-.81l-.21-1.04c-.11-.56-.61-.97-1.18-.97h-1.83v7.25c0,.67.4,1.61,1.21,1.61v.81H2.82v-.81Zm7.66,2.44c.37,0,.55-.43.55-.74v-3.31h-.84c-.26,0-.49.19-.54.44l-.1.48h-.37v-1.29c0-.2.16-.37.37-.37h4.05c.2,0,.37.16.37.37v1.29h-.37l-.1-.48c-.05-.26-.28-.44-.54-.44h-.84v3.31c0,.31.18.74.55.74v.37h-2.21v-.37Z")
                                                    },
                                                    Flyout = new FAMenuFlyout
                                                    {
                                                        Placement = PlacementMode.BottomEdgeAlignedRight,
                                                        Items =
                                                        {
                                                            new RadioMenuFlyoutItem
                                                            {
                                                                Text = "Normal",
                                                                GroupName = "Font",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("ChangeFontSizeCommand"),
                                                                CommandParameter = "14",
                                                                [!RadioMenuFlyoutItem.IsCheckedProperty] = new Binding("IsCheckedFontSizeNormal")
                                                            },
                                                            new RadioMenuFlyoutItem
                                                            {
                                                                Text = "Larger",
                                                                GroupName = "Font",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("ChangeFontSizeCommand"),
                                                                CommandParameter = "17",
                                                                [!RadioMenuFlyoutItem.IsCheckedProperty] = new Binding("IsCheckedFontSizeLarger")
                                                            },
                                                            new RadioMenuFlyoutItem
                                                            {
                                                                Text = "Largest",
                                                                GroupName = "Font",
                                                                [!MenuFlyoutItem.CommandProperty] = new Binding("ChangeFontSizeCommand"),
                                                                CommandParameter = "20",
                                                                [!RadioMenuFlyoutItem.IsCheckedProperty] = new Binding("IsCheckedFontSizeLargest")
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("SearchBlocks"),
                            Margin = new Thickness(0, 8, 0, 8),
                            [!Layoutable.MinHeightProperty] = new Binding("SearBlockPanelMinHeight"),
                            ItemsPanel = CreateSearchBlocksPanel(),
                            ItemTemplate = CreateSearchBlockTemplate()
                        }
                    }
                },
                new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("!IsEnableSearchPanel"),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SolidBackgroundFillColorBase"),
                    Opacity = 0.5
                }
            }
        };

        var nameScope = new NameScope();
        nameScope.Register("cmbCurFields", cmbCurFields);
        nameScope.Register("cmbCurConditions", cmbCurConditions);
        nameScope.Register("txtSearchBlock", txtSearchBlock);
        nameScope.Register("borderSearch", borderSearch);
        nameScope.Register("btnSearchIcon", btnSearchIcon);
        nameScope.Register("btnExcludeSearchIcon", btnExcludeSearchIcon);
        nameScope.Register("txtSearchBox", txtSearchBox);
        nameScope.Register("btnOptionIcon", btnOptionIcon);
        nameScope.Register("popupSearchOptions", popupSearchOptions);
        nameScope.Register("PART_PathCreate", pathCreate);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Checks this control's resources first, then the application's; if neither has the key, it
    /// returns null and the Version bindings run with no converter.
    /// </summary>
    private IValueConverter? FindVersionConverter()
    {
        if (this.TryFindResource("VersionConverter", out var value))
            return value as IValueConverter;

        if (Application.Current != null && Application.Current.TryFindResource("VersionConverter", out value))
            return value as IValueConverter;

        return null;
    }

    private static SvgImage LoadSvg(string path)
    {
        return new SvgImage { Source = SvgSource.Load(path, BaseUri) };
    }
}
