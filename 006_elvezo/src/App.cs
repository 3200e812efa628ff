/*
 * Builds a control template in code: a grid whose left cell hosts the owner's items presenter and
 * whose right cell holds a horizontal panel with a bound list of panel items and an icon button
 * that opens a bound menu flyout. Build_35 creates every part, names the key ones and registers
 * them in the name scope it takes from the incoming service provider. Build_36 supplies the
 * horizontal panel used to lay out the panel items. TemplateServiceProvider wraps the outer
 * provider so that nested item templates and markup extensions get their own name scope and target
 * while other services pass through. Each control is added to its parent and configured between
 * BeginInit and EndInit, and the parents are ended after their children.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg;
using elvezo.Model.Menu;
using FluentAvalonia.UI.Controls;

namespace elvezo;

public partial class App : Application
{
    private partial class XamlClosure_1
    {
        /// <summary>
        /// The provider must supply an INameScope, because parts are registered into it with no
        /// null check and a missing scope throws on the first Register call.
        /// </summary>
        public static object Build_35(IServiceProvider serviceProvider)
        {
            INameScope nameScope = (INameScope)serviceProvider.GetService(typeof(INameScope));

            Grid layoutGrid = new Grid();
            layoutGrid.BeginInit();
            layoutGrid.SetValue(Panel.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu), BindingPriority.Template);
            layoutGrid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            };
            layoutGrid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            };
            layoutGrid.SetValue(Visual.ClipToBoundsProperty, false, BindingPriority.Template);
            // Setting the name and registering it under the same PART_ string lets the templated
            // control find this part by name lookup in the template's scope.
            layoutGrid.Name = "PART_LayoutGrid";
            nameScope.Register("PART_LayoutGrid", layoutGrid);

            ItemsPresenter itemsPresenter = new ItemsPresenter();
            itemsPresenter.BeginInit();
            layoutGrid.Children.Add(itemsPresenter);
            itemsPresenter.Name = "PART_ItemsPresenter";
            nameScope.Register("PART_ItemsPresenter", itemsPresenter);
            itemsPresenter.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
            itemsPresenter.SetValue(Grid.ColumnProperty, 0, BindingPriority.Template);
            // TemplateBinding forwards the owning ItemsControl's ItemsPanel, so the presenter lays
            // out items with whatever panel the owner sets rather than one fixed here.
            itemsPresenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty), null);
            itemsPresenter.EndInit();

            StackPanel rightPanel = new StackPanel();
            rightPanel.BeginInit();
            layoutGrid.Children.Add(rightPanel);
            rightPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            rightPanel.Name = "PART_RightPanel";
            nameScope.Register("PART_RightPanel", rightPanel);
            rightPanel.SetValue(Grid.RowProperty, 0, BindingPriority.Template);
            // Both children sit in row 0; column 1 is Auto-sized, so the right panel takes only
            // its own width and the presenter in the Star column gets the rest.
            rightPanel.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            rightPanel.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);

            ItemsControl panelItems = new ItemsControl();
            panelItems.BeginInit();
            rightPanel.Children.Add(panelItems);
            // The path resolves against the inherited DataContext, so PanelItems must exist on
            // whatever object the templated control carries.
            panelItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("PanelItems"), null);
            // The panel template calls Build_36 each time it is applied, so every use gets a fresh
            // StackPanel instead of a shared instance.
            panelItems.SetValue(ItemsControl.ItemsPanelProperty,
                new FuncTemplate<Panel>(() => (Panel)Build_36(serviceProvider)),
                BindingPriority.Template);
            // Each generated item gets a provider carrying that item's scope and no target, so
            // name lookups inside Build_37 stay local to the item while other services fall
            // through to the outer provider.
            panelItems.SetValue(ItemsControl.ItemTemplateProperty,
                new FuncDataTemplate<object>((item, scope) => (Control)Build_37(new TemplateServiceProvider(serviceProvider, scope, null, null))),
                BindingPriority.Template);
            panelItems.EndInit();

            Button createButton = new Button();
            createButton.BeginInit();
            rightPanel.Children.Add(createButton);
            createButton.Name = "PART_ButtonCreate";
            nameScope.Register("PART_ButtonCreate", createButton);
            // The provider passed here names the button and its Content property as the target, so
            // GetService can hand the SVG extension an IProvideValueTarget describing where the
            // image goes.
            object createIcon = new SvgImageExtension("/Assets/BHMoreSimple.svg")
                .ProvideValue(new TemplateServiceProvider(serviceProvider, nameScope, createButton, ContentControl.ContentProperty));
            createButton.SetValue(ContentControl.ContentProperty, createIcon, BindingPriority.Template);

            // Templates are tried in the order added and the first whose data type matches is
            // used, so specific menu models must stay ahead of the broader MenuItemModel entry.
            createButton.DataTemplates.Add(new FuncDataTemplate<MenuItemSeparatorModel>(
                (item, scope) => (Control)Build_39(new TemplateServiceProvider(serviceProvider, scope, null, null))));
            createButton.DataTemplates.Add(new FuncDataTemplate<MenuSubItemModel>(
                (item, scope) => (Control)Build_40(new TemplateServiceProvider(serviceProvider, scope, null, null))));
            createButton.DataTemplates.Add(new FuncDataTemplate<CheckMenuItemModel>(
                (item, scope) => (Control)Build_41(new TemplateServiceProvider(serviceProvider, scope, null, null))));
            createButton.DataTemplates.Add(new FuncDataTemplate<RadioMenuItemModel>(
                (item, scope) => (Control)Build_42(new TemplateServiceProvider(serviceProvider, scope, null, null))));
            createButton.DataTemplates.Add(new FuncDataTemplate<MenuItemModel>(
                (item, scope) => (Control)Build_43(new TemplateServiceProvider(serviceProvider, scope, null, null))));

            FAMenuFlyout createMenu = new FAMenuFlyout();
            createMenu.SetValue(PopupFlyoutBase.PlacementProperty, PlacementMode.BottomEdgeAlignedRight, BindingPriority.Template);
            createMenu.SetValue(PopupFlyoutBase.ShowModeProperty, FlyoutShowMode.Standard, BindingPriority.Template);
            // The button is passed as the binding anchor so MenuItems resolves relative to it,
            // since the flyout is a separate popup rather than a child of the layout tree.
            createMenu.Bind(FAMenuFlyout.ItemsSourceProperty, new Binding("MenuItems"), createButton);
            createButton.SetValue(Button.FlyoutProperty, createMenu, BindingPriority.Template);

            // Resting look: no border or margin and opacity 0.6, which the pointer-over and
            // pressed styles below raise.
            createButton.Styles.Add(new Style(x => x.OfType<Button>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 4, 0, 4)),
                    new Setter(Visual.OpacityProperty, 0.6),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu))
                }
            });
            // Clearing transitions on the content presenter makes the hover, pressed and disabled
            // changes below apply at once instead of animating.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(Animatable.TransitionsProperty, null)
                }
            });
            // While the pointer is over the button, opacity rises from 0.6 to 1.0; the pressed
            // state below drops it to 0.8, giving feedback with no visible background change.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Visual.OpacityProperty, 1.0)
                }
            });
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Visual.OpacityProperty, 0.8)
                }
            });
            // The disabled background is looked up by resource key at runtime, so it follows
            // whichever theme supplies ButtonBackgroundDisabled.
            createButton.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled"))
                }
            });
            // Initialization ends inner to outer (button, right panel, grid) so each parent
            // finishes only after its children are fully set up.
            createButton.EndInit();

            rightPanel.EndInit();
            layoutGrid.EndInit();
            return layoutGrid;
        }

        /// <summary>
        /// Ignores its provider; returns a new horizontal StackPanel with a spacing of 4 between
        /// consecutive panel items.
        /// </summary>
        public static object Build_36(IServiceProvider serviceProvider)
        {
            StackPanel itemsPanel = new StackPanel();
            itemsPanel.BeginInit();
            itemsPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            itemsPanel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
            itemsPanel.EndInit();
            return itemsPanel;
        }

        /// <summary>
        /// Layers a name scope and a value target over a parent provider; instances are built per
        /// item template or per markup extension call.
        /// </summary>
        private sealed class TemplateServiceProvider : IServiceProvider, IProvideValueTarget
        {
            private readonly IServiceProvider _parent;
            private readonly INameScope _nameScope;

            public TemplateServiceProvider(IServiceProvider parent, INameScope nameScope, object targetObject, object targetProperty)
            {
                _parent = parent;
                _nameScope = nameScope;
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            /// <summary>
            /// A name scope is returned only if one was given, and this object is returned as
            /// IProvideValueTarget only when TargetProperty is set. Any other request goes to the
            /// parent, and the result is null when there is no parent, so the per-item providers
            /// built with a null target pass value-target requests to the outer provider.
            /// </summary>
            public object GetService(Type serviceType)
            {
                if (serviceType == typeof(INameScope) && _nameScope != null)
                {
                    return _nameScope;
                }

                if (serviceType == typeof(IProvideValueTarget) && TargetProperty != null)
                {
                    return this;
                }

                return _parent?.GetService(serviceType);
            }
        }
    }
}
