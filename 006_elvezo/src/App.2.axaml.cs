/*
 * Builds in code the template for a menu bar: a grid with the item presenter on the left and, on
 * the right, the default menu items plus a button that opens a flyout menu. Build_35 assembles the
 * tree and registers its named parts in the template's name scope, while Build_36 and the other
 * numbered builders supply panels and item visuals when asked. Bindings resolve against a data
 * context exposing DefaultMenu and Menus.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg;
using elvezo.Database.Service;
using elvezo.Editor;
using elvezo.Model.Menu;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Setting = elvezo.Model.Setting.Setting;
using elvezo.Helper.Log;
using elvezo.Helper.List;
using elvezo.Helper.Theme;

namespace elvezo;

public partial class App : Application
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// Each call creates new controls, so two controls using this template never share one
        /// tree.
        /// </summary>
        public static object Build_35(IServiceProvider sp)
        {
            // Every PART_ name below is registered in this scope so the templated control can find
            // its parts by name once the template is applied.
            var nameScope = (INameScope)sp.GetService(typeof(INameScope));

            // The "*" column gives the items presenter whatever width remains after the Auto
            // column sizes the right panel to its content. The zero-alpha brush leaves the
            // background invisible but still hit-testable, which a null background would not be.
            var layoutGrid = new Grid
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ClipToBounds = false,
                Name = "PART_LayoutGrid"
            };
            nameScope.Register("PART_LayoutGrid", layoutGrid);

            var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
            layoutGrid.Children.Add(itemsPresenter);
            nameScope.Register("PART_ItemsPresenter", itemsPresenter);
            Grid.SetRow(itemsPresenter, 0);
            Grid.SetColumn(itemsPresenter, 0);
            // This takes the panel from the ItemsControl that owns the template, so it only has an
            // effect when this tree is used as that control's template.
            itemsPresenter[!ItemsPresenter.ItemsPanelProperty] = new TemplateBinding(ItemsControl.ItemsPanelProperty);

            var rightPanel = new StackPanel();
            layoutGrid.Children.Add(rightPanel);
            rightPanel.Orientation = Orientation.Horizontal;
            rightPanel.Name = "PART_RightPanel";
            nameScope.Register("PART_RightPanel", rightPanel);
            Grid.SetRow(rightPanel, 0);
            Grid.SetColumn(rightPanel, 1);
            rightPanel.HorizontalAlignment = HorizontalAlignment.Stretch;

            var defaultMenu = new ItemsControl();
            rightPanel.Children.Add(defaultMenu);
            // This resolves against the inherited data context, as does the flyout's Menus binding
            // below.
            defaultMenu[!ItemsControl.ItemsSourceProperty] = new Binding(nameof(ShellViewModel.DefaultMenu));
            // Because these are templates, each application runs the builders again and gets new
            // controls.
            defaultMenu.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_36(sp));
            defaultMenu.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_37(sp));

            var buttonCreate = new Button();
            rightPanel.Children.Add(buttonCreate);
            buttonCreate.Name = "PART_ButtonCreate";
            nameScope.Register("PART_ButtonCreate", buttonCreate);
            buttonCreate.Content = new Image { Source = new SvgImageExtension("/Assets/BHMoreSimple.svg").ProvideValue(sp) as Avalonia.Media.IImage };
            // Avalonia uses the first template whose type matches, and a typed FuncDataTemplate
            // also matches subclasses. For that reason the general MenuItemModel template comes
            // last; if it were moved earlier, it would take over any of the other models that
            // derive from it.
            buttonCreate.DataTemplates.Add(new FuncDataTemplate<MenuItemSeparatorModel>((_, _) => (Control)Build_39(sp)));
            buttonCreate.DataTemplates.Add(new FuncDataTemplate<MenuSubItemModel>((_, _) => (Control)Build_40(sp)));
            buttonCreate.DataTemplates.Add(new FuncDataTemplate<CheckMenuItemModel>((_, _) => (Control)Build_41(sp)));
            buttonCreate.DataTemplates.Add(new FuncDataTemplate<RadioMenuItemModel>((_, _) => (Control)Build_42(sp)));
            buttonCreate.DataTemplates.Add(new FuncDataTemplate<MenuItemModel>((_, _) => (Control)Build_43(sp)));

            var menuFlyout = new FAMenuFlyout
            {
                Placement = PlacementMode.BottomEdgeAlignedRight,
                ShowMode = FlyoutShowMode.Standard
            };
            // Passing the button as anchor makes the binding use the button's data context, since
            // the flyout is not in the visual tree.
            menuFlyout.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding(nameof(ShellViewModel.Menus)), buttonCreate);
            buttonCreate.Flyout = menuFlyout;

            // The base look has no border, a transparent background and 0.6 opacity, so the icon
            // stays dimmed until the pointer is over it.
            buttonCreate.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d, 4d, 0d, 4d)),
                    new Setter(Visual.OpacityProperty, 0.6),
                    new Setter(Layoutable.MarginProperty, new Thickness(0d, 0d, 0d, 0d)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu))
                }
            });
            // Clearing the presenter's transitions makes the state changes below apply at once
            // instead of animating.
            buttonCreate.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, null)
                }
            });
            // Hovering raises the opacity to 1, and pressing sets it to 0.8. The background stays
            // transparent in both states, so no highlight fill appears.
            buttonCreate.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            buttonCreate.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Visual.OpacityProperty, 0.8)
                }
            });
            // This background is resolved as a dynamic resource at runtime, so it follows resource
            // changes.
            buttonCreate.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled"))
                }
            });

            return layoutGrid;
        }

        /// <summary>
        /// This is the items panel for the default menu: a horizontal stack with 4 units between
        /// items. It returns a new panel on each call because a panel can have only one parent.
        /// </summary>
        public static object Build_36(IServiceProvider sp)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d
            };
        }
    }
}
