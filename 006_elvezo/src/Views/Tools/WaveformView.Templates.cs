/*
 * Wraps builder methods in Avalonia control, data and panel templates for the waveform view. Each
 * template calls its builder every time it is applied, so each templated control or list item gets
 * its own fresh visual tree instead of a shared one. Control templates draw the markers and
 * buttons. Data templates are picked by the menu model item's type. Panel templates lay out the
 * button and channel lists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using elvezo.Model.Menu;

namespace elvezo.Views.Tools;

/// <summary>
/// The templates and panels the code-built waveform view (InitializeComponent in WaveformView.InitializeComponent)
/// asks for, made from the marker, button and menu builders of the other pieces of this view.
/// </summary>
public partial class WaveformView
{
    private SolidColorBrush CreateLabelMarkerYellowFillBrush() => CreateLabelMarkerYellowBrush();

    /// <summary>
    /// The templated button and name scope are ignored, so the playhead visuals are built the same
    /// way for every button using this template.
    /// </summary>
    private IControlTemplate CreatePlayheadTemplate() => new FuncControlTemplate<Button>((_, _) => CreatePlayHeadMarker());

    private IControlTemplate CreateMarkerStartTemplate() => new FuncControlTemplate<Button>((_, _) => CreateStartMarker());

    private IControlTemplate CreateMarkerEndTemplate() => new FuncControlTemplate<Button>((_, _) => CreateEndMarker());

    /// <summary>
    /// The name scope is passed on so the trigger marker's builder can register named parts in it.
    /// </summary>
    private static IControlTemplate CreateMarkerTriggerTemplate() => new FuncControlTemplate<Label>((_, scope) => BuildMarkerTrigger(scope));

    private static IControlTemplate CreateMarkerInYellowTemplate() => new FuncControlTemplate<Label>((_, _) => BuildYellowMarker(HorizontalAlignment.Left));

    private static IControlTemplate CreateMarkerOutYellowTemplate() => new FuncControlTemplate<Label>((_, _) => BuildYellowMarker(HorizontalAlignment.Right));

    /// <summary>
    /// A yellow in/out label marker: a full-height line with a small grab tab at the top.
    /// </summary>
    private static Control BuildYellowMarker(HorizontalAlignment side)
    {
        // Traced for 17 wide: the 2-wide line sits at x 0–2 on the left, or at 15–17 on the right,
        // because the left margin of 15 leaves exactly 2 units. The tab spans y 17–21, and the
        // line's top margin of 21 starts it right where the tab ends.
        var grid = new Grid { Width = 17 };
        var line = new Rectangle { Width = 2, HorizontalAlignment = side, Margin = new Thickness(side == HorizontalAlignment.Left ? 0 : 15, 21, 0, 0) };
        // The brush is looked up from the grid as a resource observable, so the fill follows that
        // resource if it changes.
        line.Bind(Shape.FillProperty, grid.GetResourceObservable("LabelMarkerYellowFillBrush"));
        var tab = new Border { Width = 10, Height = 4, CornerRadius = new CornerRadius(1), HorizontalAlignment = side, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 17, 0, 0) };
        tab.Bind(Border.BackgroundProperty, grid.GetResourceObservable("LabelMarkerYellowFillBrush"));
        grid.Children.Add(line);
        grid.Children.Add(tab);
        return grid;
    }

    /// <summary>
    /// Channel and edit buttons draw only their background and content.
    /// </summary>
    private static IControlTemplate CreateChannelButtonTemplate() => new FuncControlTemplate<Button>((button, _) => BuildPlainButtonChrome(button));

    private static IControlTemplate CreateEditButtonTemplate() => new FuncControlTemplate<ToggleButton>((button, _) => BuildPlainButtonChrome(button));

    /// <summary>
    /// Template bindings forward the button's background, border, padding and content to the
    /// presenter, so styles set on the button still show. Content is centred whatever alignment the
    /// button itself asks for.
    /// </summary>
    private static Control BuildPlainButtonChrome(TemplatedControl button) => new ContentPresenter
    {
        Name = "PART_ContentPresenter",
        [!ContentPresenter.BackgroundProperty] = button[!TemplatedControl.BackgroundProperty],
        [!ContentPresenter.BorderBrushProperty] = button[!TemplatedControl.BorderBrushProperty],
        [!ContentPresenter.BorderThicknessProperty] = button[!TemplatedControl.BorderThicknessProperty],
        [!ContentPresenter.CornerRadiusProperty] = button[!TemplatedControl.CornerRadiusProperty],
        [!ContentPresenter.PaddingProperty] = button[!TemplatedControl.PaddingProperty],
        [!ContentPresenter.ContentProperty] = button[!ContentControl.ContentProperty],
        [!ContentPresenter.ContentTemplateProperty] = button[!ContentControl.ContentTemplateProperty],
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Save buttons show their save name on a bordered plate.
    /// </summary>
    private IControlTemplate CreateSaveButtonTemplate() => new FuncControlTemplate<Button>((button, scope) => BuildSaveNameBorderDark(button, scope));

    /// <summary>
    /// The lambda ignores the item. The built menu item's bindings resolve against its DataContext,
    /// which the presenter sets to the model item.
    /// </summary>
    private IDataTemplate CreateSwitchMenuItemTemplate() => new FuncDataTemplate<BHToggleMenuItem>((_, _) => BuildToggleMenuItem());

    private IDataTemplate CreateMenuItemTemplate() => new FuncDataTemplate<BHMenuItem>((_, _) => BuildCommandMenuItem());

    private IDataTemplate CreateMenuSeparatorTemplate() => new FuncDataTemplate<BHMenuSeparator>((_, _) => BuildMenuSeparator());

    private static IDataTemplate CreateMenuSubItemTemplate() => new FuncDataTemplate<BHMenuSubItem>((_, _) => CreateSubMenuItem());

    /// <summary>
    /// All three button panels reuse one panel builder, and each use creates a new panel.
    /// </summary>
    private static ITemplate<Panel> CreateExtractChanBtnsPanel() => new FuncTemplate<Panel>(CreateButtonsPanel);

    /// <summary>
    /// The shared asset context is handed to every extract button so its relative icon paths
    /// resolve.
    /// </summary>
    private static IDataTemplate CreateExtractChanBtnTemplate() => new FuncDataTemplate<object>((_, _) => CreateExtractChannelButton(AssetContext.Instance));

    private static ITemplate<Panel> CreateEditBtnsPanel() => new FuncTemplate<Panel>(CreateButtonsPanel);

    private static IDataTemplate CreateEditBtnTemplate() => new FuncDataTemplate<object>((_, _) => CreateEditButton());

    private static ITemplate<Panel> CreateSaveBtnsPanel() => new FuncTemplate<Panel>(CreateButtonsPanel);

    private static IDataTemplate CreateSaveBtnTemplate() => new FuncDataTemplate<object>((_, _) => ItemTemplates.BuildSaveButton());

    private static ITemplate<Panel> CreateExtractedChansPanel() => new FuncTemplate<Panel>(ItemTemplates.BuildChannelPanel);

    private static IDataTemplate CreateExtractedChanTemplate() => new FuncDataTemplate<object>((_, scope) => ItemTemplates.BuildChannelButton(scope));

    /// <summary>
    /// Resolves the relative asset paths of the channel button icons against this assembly.
    /// </summary>
    private sealed class AssetContext : IServiceProvider, IUriContext
    {
        /// <summary>
        /// One stateless instance serves every extract button.
        /// </summary>
        public static readonly AssetContext Instance = new AssetContext();

        /// <summary>
        /// Relative asset paths are resolved against the elvezo assembly's embedded resources.
        /// </summary>
        public Uri BaseUri { get; set; } = new Uri("avares://elvezo/");

        /// <summary>
        /// Only IUriContext is answered. Any other service type gets null.
        /// </summary>
        public object GetService(Type serviceType) => serviceType == typeof(IUriContext) ? this : null;
    }
}
