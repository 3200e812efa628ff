/*
 * Loads the application's XAML, adds a code-built control template for ButtonSpinner, and at
 * startup reads Json/Local/Settings.json into a MyContract to decide which window opens.
 * Initialize runs first and only sets up styles. OnFrameworkInitializationCompleted then picks the
 * window. MainWindow, with a fresh MainWindowViewModel, opens only when the contract deserializes,
 * has a Licence, and Licence.Truth is true. Any other outcome on a desktop lifetime opens an
 * ActivateWindow instead. Windows are only assigned when the lifetime is a classic desktop one.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core.Plugins;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using elvezo.Model;
using elvezo.ViewModels;
using elvezo.Views;
using Newtonsoft.Json;

namespace elvezo;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // The ButtonSpinner style is appended after the XAML styles have loaded, so it applies to
        // every ButtonSpinner in the app.
        Styles.Add(new Style(x => x.OfType<ButtonSpinner>())
        {
            Setters = { new Setter(TemplatedControl.TemplateProperty, CreateButtonSpinnerTemplate()) }
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // The settings keep null and default values instead of ignoring them.
        var settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Include,
            DefaultValueHandling = DefaultValueHandling.Include
        };

        // The path is relative, so it resolves against the process's current working directory.
        // File.ReadAllText throws if the file is missing, before any window is chosen.
        MyContract myContract = JsonConvert.DeserializeObject<MyContract>(File.ReadAllText(@"Json/Local/Settings.json"),settings);

        // A null contract, for example from a file holding just the JSON literal null, falls back
        // to ActivateWindow.
        if (myContract == null)
        {
            Console.WriteLine("Deserialization failed. JSON content might be invalid.");
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime failedLifetime)
                failedLifetime.MainWindow = new ActivateWindow();
            base.OnFrameworkInitializationCompleted();
        }
        else
        {
            var desktopLifetime = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

            if (desktopLifetime != null)
            {
                // Avoid duplicate validations from both Avalonia and the data annotations.
                DisableAvaloniaDataAnnotationValidation();


                // The dark theme is set only when a Licence object exists, whichever window
                // follows. With no Licence, ActivateWindow opens under the default theme variant.
                if (myContract.Licence != null)
                {
                    Current.RequestedThemeVariant = ThemeVariant.Dark;
                    if (myContract.Licence.Truth)
                    {
                        desktopLifetime.MainWindow = new MainWindow()
                        {
                            DataContext = new MainWindowViewModel(),
                        };
                    }
                    else
                    {
                        desktopLifetime.MainWindow = new ActivateWindow();
                    }
                }
                else
                    desktopLifetime.MainWindow = new ActivateWindow();
                base.OnFrameworkInitializationCompleted();
            }
        }

    }

    /// <summary>
    /// Removes every DataAnnotationsValidationPlugin from the global BindingPlugins.DataValidators
    /// list, which affects all bindings in the process.
    /// </summary>
    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Get an array of plugins to remove
        var dataValidationPluginsToRemove =
            BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

        // remove each entry found
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // The matches were copied with ToArray first, because removing items from the live
            // collection while enumerating it would throw.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Builds the ButtonSpinner visual tree in code: a Border wraps a two-column Grid. The Auto
    /// column holds a two-row grid of repeat buttons, increase on top and decrease below. The star
    /// column holds a ContentPresenter that takes the remaining width.
    /// </summary>
    private static FuncControlTemplate<ButtonSpinner> CreateButtonSpinnerTemplate()
    {
        return new FuncControlTemplate<ButtonSpinner>((spinner, nameScope) =>
        {
            // The PART_ names are registered in the template's name scope so the control can find
            // its parts by these names. Focusable false keeps keyboard focus on the content rather
            // than the buttons.
            var increaseButton = new RepeatButton
            {
                Name = "PART_IncreaseButton",
                Opacity = 0.7,
                BorderThickness = new Thickness(0),
                Focusable = false
            }.RegisterInNameScope(nameScope);
            Grid.SetRow(increaseButton, 0);

            var decreaseButton = new RepeatButton
            {
                Name = "PART_DecreaseButton",
                Opacity = 0.7,
                BorderThickness = new Thickness(0),
                Focusable = false
            }.RegisterInNameScope(nameScope);
            Grid.SetRow(decreaseButton, 1);

            var buttonGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("*,*")
            };
            Grid.SetColumn(buttonGrid, 0);
            // When ShowButtonSpinner is false the button grid is hidden, and the Auto column
            // collapses to zero width.
            buttonGrid.Bind(Visual.IsVisibleProperty, new TemplateBinding(ButtonSpinner.ShowButtonSpinnerProperty));
            buttonGrid.Children.Add(increaseButton);
            buttonGrid.Children.Add(decreaseButton);

            var contentPresenter = new ContentPresenter
            {
                Name = "PART_ContentPresenter"
            }.RegisterInNameScope(nameScope);
            Grid.SetColumn(contentPresenter, 1);
            // These template bindings forward the spinner's content, template, alignment and
            // padding to the presenter, so values set on the control reach its content.
            contentPresenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            contentPresenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            contentPresenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            contentPresenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
            contentPresenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

            var layoutGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            layoutGrid.Children.Add(buttonGrid);
            layoutGrid.Children.Add(contentPresenter);

            var border = new Border
            {
                Child = layoutGrid
            };
            border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            // The control's Padding feeds both this Border's Margin and the presenter's Padding
            // above, so one value spaces both the outside and the inside.
            border.Bind(Layoutable.MarginProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            border.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(Layoutable.HorizontalAlignmentProperty));
            border.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(Layoutable.VerticalAlignmentProperty));

            return border;
        });
    }
}
