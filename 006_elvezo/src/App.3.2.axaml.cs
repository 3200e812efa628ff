/*
 * Builds, in code, the controls that the app's item templates produce: an icon-only snapshot
 * button and menu flyout separators and sub-menus. The snapshot button binds its command, tooltip
 * and visibility to its data context and shows an SVG icon. Its own styles replace its template
 * with a panel around one named content presenter, and its state styles reach that presenter by
 * name, so the name constant ties the selectors to the template builder. Sub-items bind text,
 * children and icon to the data context, passing the icon through an application resource
 * converter.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using MenuFlyoutSeparator = FluentAvalonia.UI.Controls.MenuFlyoutSeparator;
using MenuFlyoutSubItem = FluentAvalonia.UI.Controls.MenuFlyoutSubItem;

namespace elvezo
{
    public partial class App : Application
    {
        private static class ItemTemplates
        {
            /// <summary>
            /// Used both to register the presenter in the template and in every state selector, so
            /// the two always stay in step.
            /// </summary>
            private const string ContentPresenterName = "PART_ContentPresenter";

            public static Button BuildSnapshotButton()
            {
                var button = new Button();
                button.Bind(Button.CommandProperty, new Binding("Command"));
                // Template priority sits below a local value, so a tooltip assigned directly on
                // the button still replaces this binding.
                button.Bind(ToolTip.TipProperty, new Binding("ToolTip") { Priority = BindingPriority.Template });
                button.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

                var icon = new Image
                {
                    Source = new SvgImage
                    {
                        Source = SvgSource.Load("/Assets/BHSnapshot.svg", new Uri("avares://elvezo/App.axaml"))
                    }
                };
                // Also at template priority, so setting Content locally on the button replaces the
                // icon.
                button.SetValue(ContentControl.ContentProperty, icon, BindingPriority.Template);

                // Styles in the button's own collection apply to the button and its template
                // children. This one gives the resting look: a borderless 20 by 20 square at 0.6
                // opacity with a transparent background and the custom template.
                button.Styles.Add(new Style(x => x.OfType<Button>())
                {
                    Setters =
                    {
                        new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                        new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                        new Setter(Visual.OpacityProperty, 0.6),
                        new Setter(Layoutable.MarginProperty, new Thickness(0)),
                        new Setter(Layoutable.WidthProperty, 20d),
                        new Setter(Layoutable.HeightProperty, 20d),
                        new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                        new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                        new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<Button>(BuildSnapshotButtonTemplate))
                    }
                });

                // Clears any transitions that other styles attach to a presenter of this name, so
                // opacity changes on hover and press take effect at once.
                button.Styles.Add(new Style(x => x.OfType<Button>().Template().OfType<ContentPresenter>().Name(ContentPresenterName))
                {
                    Setters =
                    {
                        new Setter(Animatable.TransitionsProperty, null)
                    }
                });

                // Hover sets the presenter to full opacity and keeps the background transparent,
                // so the icon brightens instead of showing a filled hover background.
                button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>().Name(ContentPresenterName))
                {
                    Setters =
                    {
                        new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                        new Setter(Visual.OpacityProperty, 1d)
                    }
                });

                // Pressed uses 0.8 opacity, which sits between the resting 0.6 and the hover value
                // of 1.
                button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>().Name(ContentPresenterName))
                {
                    Setters =
                    {
                        new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent)),
                        new Setter(Visual.OpacityProperty, 0.8)
                    }
                });

                // The disabled background is a dynamic resource, so it is looked up from the
                // resources in scope and follows them when they change.
                button.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>().Name(ContentPresenterName))
                {
                    Setters =
                    {
                        new Setter(ContentPresenter.BackgroundProperty, new DynamicResourceExtension("ButtonBackgroundDisabled"))
                    }
                });

                return button;
            }

            /// <summary>
            /// The template has only a panel and a presenter, with no border, so the border
            /// thickness set by the style has nothing to draw.
            /// </summary>
            private static Control BuildSnapshotButtonTemplate(Button button, INameScope scope)
            {
                var panel = new Panel();
                var presenter = new ContentPresenter { Name = ContentPresenterName };
                panel.Children.Add(presenter);
                // Registering the presenter in the name scope lets the template and its name
                // lookups resolve it under the shared name.
                scope.Register(ContentPresenterName, presenter);

                // Template bindings pass the button's values, such as zero padding and a
                // transparent background, down to the presenter.
                presenter.Bind(Visual.OpacityProperty, new TemplateBinding(Visual.OpacityProperty));
                presenter.Bind(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
                presenter.Bind(ContentPresenter.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
                presenter.Bind(ContentPresenter.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));

                return panel;
            }

            public static MenuFlyoutSeparator BuildMenuSeparator()
            {
                return new MenuFlyoutSeparator();
            }

            public static MenuFlyoutSubItem BuildMenuSubItem()
            {
                var item = new MenuFlyoutSubItem();
                item.Bind(MenuFlyoutSubItem.ItemsSourceProperty, new Binding("Items"));
                item.Bind(MenuFlyoutSubItem.TextProperty, new Binding("Text"));
                // The converter is looked up once, when the item is built. If there is no current
                // application or the resource is missing or not a converter, the cast gives null
                // and the icon value is bound unconverted.
                item.Bind(MenuFlyoutSubItem.IconSourceProperty, new Binding("Icon")
                {
                    Converter = Application.Current?.FindResource("ImageSourceConverter") as IValueConverter
                });
                return item;
            }
        }
    }
}
