/*
 * Builds in code the control tree for a document tab strip and loads the App's markup. The tree is
 * a root panel holding fill borders, a bordered items presenter and a button that opens a flyout
 * menu of tools. BuildDocumentTabStripTemplate registers each named part in the supplied name
 * scope, which is what lets bindings with paths starting with "#" find their source. The create
 * button's visibility and the flyout's items both bind to ToolsMenu on the data context, and the
 * button's data templates render each menu item model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using Avalonia.Media;
using elvezo.Theme;
using elvezo.Model.Menu;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using elvezo.ISimpleAudio;
using Avalonia.Platform;
using Microsoft.Extensions.Logging;
using FluentAvalonia.Styling;
using elvezo.Delegate;
using elvezo.Model.Tools;
using System.IO;
using System.IO.Compression;
using System;
using Newtonsoft.Json;
using elvezo.Controls.Navigator;
using elvezo.Model;
using Bass.Net;
using elvezo.ViewModels.Task;
using elvezo.ViewModels;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using elvezo.Model.Tools.RCCar;
using elvezo.Model.Screen;
using elvezo.ViewModels.ScreenPreview;
using elvezo.ViewModels.Dialog;
using elvezo.ViewModels.TaskView.HelperTaskView;
using Avalonia.Controls.TreeDataGrid;
using Dock.Model.Controls;
using elvezo.Model.Docks;
using Avalonia.Animation;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Dock.Avalonia.Converters;
using Dock.Model.Core;
using Dock.Settings;
using ShapePath = Avalonia.Controls.Shapes.Path;
using DockSide = Avalonia.Controls.Dock;

namespace elvezo;

public partial class App : Application
{
    /// <summary>
    /// Avalonia calls this once at startup; it only hands the instance to the XAML loader.
    /// </summary>
    public override void Initialize()
    {
        // Loads the markup that accompanies App into this instance.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Returns the root Panel. Every named part is registered in scope under the same string as its
    /// Name, so keep the two identical when renaming.
    /// </summary>
    internal static Control BuildDocumentTabStripTemplate(TemplatedControl templatedParent, INameScope scope)
    {
        // A single weak reference to the scope is shared by the five margin bindings below;
        // Binding.NameScope takes this weak form rather than the scope itself.
        var nameScopeReference = new WeakReference<INameScope>(scope);

        var panel = new Panel { Name = "PART_Panel" };
        scope.Register("PART_Panel", panel);

        var borderLeftFill = new Border { Name = "PART_BorderLeftFill" };
        scope.Register("PART_BorderLeftFill", borderLeftFill);
        // The fill border ignores hit testing, so pointer input reaches the elements beneath it
        // rather than stopping here.
        borderLeftFill.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        panel.Children.Add(borderLeftFill);

        var borderRightFill = new Border { Name = "PART_BorderRightFill" };
        scope.Register("PART_BorderRightFill", borderRightFill);
        borderRightFill.SetValue(InputElement.IsHitTestVisibleProperty, false, BindingPriority.Template);
        panel.Children.Add(borderRightFill);

        var borderFill = new Border { Name = "PART_BorderFill" };
        scope.Register("PART_BorderFill", borderFill);
        // These Dock attached properties mark the fill area as a drop area and dock target that
        // shows only the indicator for a Left dock operation.
        borderFill.SetValue(DockProperties.IsDropAreaProperty, true, BindingPriority.Template);
        borderFill.SetValue(DockProperties.IsDockTargetProperty, true, BindingPriority.Template);
        borderFill.SetValue(DockProperties.ShowDockIndicatorOnlyProperty, true, BindingPriority.Template);
        borderFill.SetValue(DockProperties.IndicatorDockOperationProperty, DockOperation.Left, BindingPriority.Template);
        // The converter gets the presenter's width, height, visibility and both alignments in the
        // order they are added below, so reordering the bindings changes what each converter input
        // means.
        var fillMargin = new MultiBinding { Converter = BorderFillMarginConverter.Instance };
        // "#PART_ItemsPresenter" resolves by name through the scope reference; it works because
        // the presenter is registered further down.
        fillMargin.Bindings.Add(new Binding("#PART_ItemsPresenter.Bounds.Width") { NameScope = nameScopeReference });
        fillMargin.Bindings.Add(new Binding("#PART_ItemsPresenter.Bounds.Height") { NameScope = nameScopeReference });
        fillMargin.Bindings.Add(new Binding("#PART_ItemsPresenter.IsVisible") { NameScope = nameScopeReference });
        fillMargin.Bindings.Add(new Binding("#PART_ItemsPresenter.VerticalAlignment") { NameScope = nameScopeReference });
        fillMargin.Bindings.Add(new Binding("#PART_ItemsPresenter.HorizontalAlignment") { NameScope = nameScopeReference });
        borderFill.Bind(Layoutable.MarginProperty, fillMargin);
        panel.Children.Add(borderFill);

        // The horizontal stack puts the tabs first and the create button's grid after them.
        var stackPanel = new StackPanel();
        stackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        panel.Children.Add(stackPanel);

        var border = new Border { Name = "PART_Border" };
        scope.Register("PART_Border", border);
        // These TemplateBindings forward the templated control's background, brush, thickness,
        // corner radius and padding to the border, so styling the tab strip styles this border.
        border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
        border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
        border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
        border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
        border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
        border.SetValue(DockPanel.DockProperty, DockSide.Left, BindingPriority.Template);
        stackPanel.Children.Add(border);

        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        scope.Register("PART_ItemsPresenter", itemsPresenter);
        // The items panel comes from the ItemsControl, so the owning control decides how the tabs
        // are laid out.
        itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
        border.Child = itemsPresenter;

        var grid = new Grid();
        stackPanel.Children.Add(grid);

        var buttonCreate = new Button { Name = "PART_ButtonCreate" };
        scope.Register("PART_ButtonCreate", buttonCreate);
        buttonCreate.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
        // With no "#" prefix this binding resolves against the data context, and the button's
        // visibility follows the number of entries in ToolsMenu.
        buttonCreate.Bind(Visual.IsVisibleProperty, new Binding("ToolsMenu.Count"));
        // At 22 by 24 units, the Viewbox below scales the icon geometry to fit the button.
        buttonCreate.SetValue(Layoutable.HeightProperty, 22d, BindingPriority.Template);
        buttonCreate.SetValue(Layoutable.WidthProperty, 24d, BindingPriority.Template);
        grid.Children.Add(buttonCreate);

        var createIcon = new ShapePath();
        createIcon.SetValue(ShapePath.DataProperty, Geometry.Parse("M27.7,13.7h-9.3V4.3C18.3,3,17.3,2,16,2s-2.3,1-2.3,2.3v9.3H4.3C3,13.7,2,14.7,2,16s1,2.3,2.3,2.3h9.3v9.3c0,1.3,1,2.3,2.3,2.3s2.3-1,2.3-2.3v-9.3h9.3c1.3,0,2.3-1,2.3-2.3S29,13.7,27.7,13.7z"), BindingPriority.Template);
        // A dynamic resource keeps the icon colour in step when the accent brush resource changes.
        createIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));
        buttonCreate.SetValue(ContentControl.ContentProperty, new Viewbox { Child = createIcon }, BindingPriority.Template);

        // Avalonia uses the first template whose type matches. If these models derive from
        // MenuItemModel, its template has to stay last or it would capture them all.
        buttonCreate.DataTemplates.Add(new FuncDataTemplate(typeof(MenuItemSeparatorModel), BuildMenuItemSeparatorTemplate));
        buttonCreate.DataTemplates.Add(new FuncDataTemplate(typeof(MenuSubItemModel), BuildMenuSubItemTemplate));
        buttonCreate.DataTemplates.Add(new FuncDataTemplate(typeof(CheckMenuItemModel), BuildCheckMenuItemTemplate));
        buttonCreate.DataTemplates.Add(new FuncDataTemplate(typeof(RadioMenuItemModel), BuildRadioMenuItemTemplate));
        buttonCreate.DataTemplates.Add(new FuncDataTemplate(typeof(MenuItemModel), BuildMenuItemTemplate));

        // The flyout opens below the button, aligned to its right edge, and takes its items from
        // the same ToolsMenu collection as the visibility binding.
        var toolsFlyout = new FluentAvalonia.UI.Controls.FAMenuFlyout();
        toolsFlyout.SetValue(PopupFlyoutBase.PlacementProperty, PlacementMode.BottomEdgeAlignedRight, BindingPriority.Template);
        toolsFlyout.SetValue(PopupFlyoutBase.ShowModeProperty, FlyoutShowMode.Standard, BindingPriority.Template);
        toolsFlyout.Bind(FluentAvalonia.UI.Controls.FAMenuFlyout.ItemsSourceProperty, new Binding("ToolsMenu"));
        buttonCreate.SetValue(Button.FlyoutProperty, toolsFlyout, BindingPriority.Template);

        // These styles sit on the button itself, so they apply only to it and to Buttons inside
        // it, not to the rest of the tab strip.
        var buttonStyle = new Style(x => x.OfType<Button>());
        buttonStyle.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
        buttonStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4, 0, 4)));
        // The button rests at 0.7 opacity; the pointer-over styles raise it to 1 and the pressed
        // style drops it back to 0.7.
        buttonStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
        buttonStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)));
        buttonStyle.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        buttonCreate.Styles.Add(buttonStyle);

        var contentPresenterStyle = new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        // Clearing the inner presenter's transitions makes background and opacity changes take
        // effect at once instead of animating.
        contentPresenterStyle.Setters.Add(new Setter(Animatable.TransitionsProperty, null));
        buttonCreate.Styles.Add(contentPresenterStyle);

        // On hover the presenter's background stays transparent, so only the opacity change
        // signals the hover.
        var pointerOverPresenterStyle = new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        pointerOverPresenterStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        pointerOverPresenterStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        buttonCreate.Styles.Add(pointerOverPresenterStyle);

        var pointerOverStyle = new Style(x => x.OfType<Button>().Class(":pointerover"));
        pointerOverStyle.Setters.Add(new Setter(Visual.OpacityProperty, 1d));
        buttonCreate.Styles.Add(pointerOverStyle);

        var pressedPresenterStyle = new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        pressedPresenterStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
        pressedPresenterStyle.Setters.Add(new Setter(Visual.OpacityProperty, 0.7));
        buttonCreate.Styles.Add(pressedPresenterStyle);

        // A disabled button shows the theme's disabled background, looked up dynamically like the
        // icon fill.
        var disabledPresenterStyle = new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        disabledPresenterStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled")));
        buttonCreate.Styles.Add(disabledPresenterStyle);

        // The caller gets only the root panel; the other parts are reachable through scope.
        return panel;
    }
}
