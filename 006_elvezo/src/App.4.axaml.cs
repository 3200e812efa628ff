/*
 * Builds one control template for a dock tab strip in code rather than from markup, returning a
 * Panel that layers three fill borders under a horizontal row made of the items presenter and a
 * create button. All named parts go into one name scope, so the fill border's margin binding can
 * find the items presenter by name and follow its size, visibility and alignment. The create
 * button opens a flyout menu whose items come from the data context's ToolsMenu, and data
 * templates registered on the button turn each menu model type into its control.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using elvezo.Model.Menu;
using Dock.Avalonia.Converters;
using Dock.Model.Core;
using Dock.Settings;
using FluentAvalonia.UI.Controls;
using System;

namespace elvezo;

public partial class App : Avalonia.Application
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// Builds the tab strip template: drop target fill areas, the items
        /// presenter and the create button with its tools menu.
        /// </summary>
        public static object Build_45(IServiceProvider serviceProvider)
        {
            // Takes the name scope from the service provider, or makes a new one if none is given,
            // so that every later Register call and each "#PART_..." element binding share one
            // scope within this tree.
            INameScope nameScope = serviceProvider.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

            var panel = new Panel { Name = "PART_Panel" };
            nameScope.Register("PART_Panel", panel);

            // The side fills are not hit-testable, so pointer input passes through them to the
            // controls stacked above.
            var borderLeftFill = new Border { Name = "PART_BorderLeftFill", IsHitTestVisible = false };
            nameScope.Register("PART_BorderLeftFill", borderLeftFill);
            panel.Children.Add(borderLeftFill);

            var borderRightFill = new Border { Name = "PART_BorderRightFill", IsHitTestVisible = false };
            nameScope.Register("PART_BorderRightFill", borderRightFill);
            panel.Children.Add(borderRightFill);

            // Only this fill takes hit tests. It is marked as a drop area and dock target that
            // shows just the indicator for a left dock operation.
            var borderFill = new Border { Name = "PART_BorderFill" };
            nameScope.Register("PART_BorderFill", borderFill);
            borderFill.SetValue(DockProperties.IsDropAreaProperty, true);
            borderFill.SetValue(DockProperties.IsDockTargetProperty, true);
            borderFill.SetValue(DockProperties.ShowDockIndicatorOnlyProperty, true);
            borderFill.SetValue(DockProperties.IndicatorDockOperationProperty, DockOperation.Left);

            // The converter receives the presenter's width, height, visibility and both alignments
            // in this order, and its result becomes this border's margin; the margin is recomputed
            // whenever any of the five inputs changes.
            var fillMargin = new MultiBinding { Converter = BorderFillMarginConverter.Instance };
            fillMargin.Bindings.Add(ElementBinding("#PART_ItemsPresenter.Bounds.Width", nameScope));
            fillMargin.Bindings.Add(ElementBinding("#PART_ItemsPresenter.Bounds.Height", nameScope));
            fillMargin.Bindings.Add(ElementBinding("#PART_ItemsPresenter.IsVisible", nameScope));
            fillMargin.Bindings.Add(ElementBinding("#PART_ItemsPresenter.VerticalAlignment", nameScope));
            fillMargin.Bindings.Add(ElementBinding("#PART_ItemsPresenter.HorizontalAlignment", nameScope));
            borderFill.Bind(Layoutable.MarginProperty, fillMargin);
            panel.Children.Add(borderFill);

            // Added to the panel last, so the tab row draws above the three fills.
            var stackPanel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(stackPanel);

            var border = new Border { Name = "PART_Border" };
            nameScope.Register("PART_Border", border);
            // These template bindings pass the templated control's background, border, corner
            // radius and padding through to the border around the presenter.
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            DockPanel.SetDock(border, Avalonia.Controls.Dock.Left);

            var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
            nameScope.Register("PART_ItemsPresenter", itemsPresenter);
            // The items panel comes from the templated ItemsControl, so the layout of the tabs is
            // chosen there and not here.
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            border.Child = itemsPresenter;
            stackPanel.Children.Add(border);

            var buttonGrid = new Grid();
            stackPanel.Children.Add(buttonGrid);

            var createButton = new Button
            {
                Name = "PART_ButtonCreate",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = 22d,
                Width = 24d
            };
            nameScope.Register("PART_ButtonCreate", createButton);
            buttonGrid.Children.Add(createButton);
            // Button visibility follows the Count of the ToolsMenu collection on the data context.
            createButton.Bind(Visual.IsVisibleProperty, new Binding("ToolsMenu.Count"));

            var plusIcon = new Path
            {
                Data = Geometry.Parse("M27.7,13.7h-9.3V4.3C18.3,3,17.3,2,16,2s-2.3,1-2.3,2.3v9.3H4.3C3,13.7,2,14.7,2,16s1,2.3,2.3,2.3h9.3v9.3c0,1.3,1,2.3,2.3,2.3s2.3-1,2.3-2.3v-9.3h9.3c1.3,0,2.3-1,2.3-2.3S29,13.7,27.7,13.7z")
            };
            // The fill is a dynamic resource, so the icon changes colour when the resource is
            // replaced, as on a theme switch.
            plusIcon.Bind(Shape.FillProperty, new DynamicResourceExtension("AccentFillColorDefaultBrush"));
            // The Viewbox scales the plus path to the room left inside the button: 22 high minus 4
            // top and 4 bottom padding leaves 14 for the icon.
            createButton.Content = new Viewbox { Child = plusIcon };

            // Data templates are tried in the order added and the first whose type matches wins,
            // so the general MenuItemModel template goes last and does not win over the more
            // specific model types. Each builder gets the same service provider.
            createButton.DataTemplates.Add(new FuncDataTemplate(typeof(MenuItemSeparatorModel), (_, _) => (Control)Build_46(serviceProvider)));
            createButton.DataTemplates.Add(new FuncDataTemplate(typeof(MenuSubItemModel), (_, _) => (Control)Build_47(serviceProvider)));
            createButton.DataTemplates.Add(new FuncDataTemplate(typeof(CheckMenuItemModel), (_, _) => (Control)Build_48(serviceProvider)));
            createButton.DataTemplates.Add(new FuncDataTemplate(typeof(RadioMenuItemModel), (_, _) => (Control)Build_49(serviceProvider)));
            createButton.DataTemplates.Add(new FuncDataTemplate(typeof(MenuItemModel), (_, _) => (Control)Build_50(serviceProvider)));

            var toolsFlyout = new FAMenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                ShowMode = FlyoutShowMode.Standard
            };
            // The flyout's items are the same ToolsMenu collection that controls the button's
            // visibility.
            toolsFlyout.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding("ToolsMenu"));
            createButton.Flyout = toolsFlyout;

            // Base look: no border, no margin, transparent background and opacity 0.7, so the icon
            // stays muted until the pointer is over it.
            createButton.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 4d, 0d, 4d)),
                    new Setter(Visual.OpacityProperty, 0.7),
                    new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent)
                }
            });
            // Clearing the content presenter's transitions makes the state changes below take
            // effect at once, with no animation.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, null)
                }
            });
            // On hover the presenter's background is forced transparent and opacity goes to 1. The
            // matching button-level rule that follows lifts the button's own 0.7 opacity too.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            // Pressing brings opacity back to 0.7 with a transparent background, so the press
            // shows as a dimming of the icon.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                    new Setter(Visual.OpacityProperty, 0.7)
                }
            });
            // When disabled, the presenter's background comes from the dynamic resource
            // "ButtonBackgroundDisabled".
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled"))
                }
            });

            // The panel is the root of the built template; the named parts stay reachable through
            // the name scope.
            return panel;
        }

        /// <summary>
        /// Binds a path such as "#PART_ItemsPresenter.Bounds.Width", where the leading # names an
        /// element that is looked up in the given scope. The scope is held by a weak reference, so
        /// the binding does not keep it alive.
        /// </summary>
        private static Binding ElementBinding(string path, INameScope nameScope) =>
            new Binding(path) { NameScope = new WeakReference<INameScope?>(nameScope) };
    }
}
