/*
 * Hosts the generator tool panel and connects it to the shared GeneratorViewModel instance. On
 * load it subscribes to FilesGenerated and starts loading voices. On unload it unsubscribes and
 * saves settings, and losing focus also saves them. Generated paths go to the taglist, with a tab
 * switch, only when AddToTaglist is set. Voice entries use a template built in code, which depends
 * on the converters registered first.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using elvezo.Converters;
using elvezo.ViewModels;
using elvezo.ViewModels.Documents;
using elvezo.ViewModels.Tools;
using System.Collections.Generic;

namespace elvezo.Views.Tools;

public partial class GeneratorView : GlobalUserControl
{
    public GeneratorView()
    {
        // The converters are registered before the markup is loaded, which looks them up.
        AddConverterResources();
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        LostFocus += OnLostFocus;
        // The data argument is ignored; the built controls bind by path to each voice item's
        // DataContext.
        this.FindControl<ComboBox>("cmbVoices").ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildVoiceItem());
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Pairs with OnLoaded, so a detached panel no longer receives generated files.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (GeneratorViewModel.Instance == null) return;
        GeneratorViewModel.Instance.FilesGenerated -= OnFilesGenerated;
        GeneratorViewModel.Instance.SaveSettings();
    }

    /// <summary>The shown panel takes the generated files and reads the service's voice list.</summary>
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (GeneratorViewModel.Instance == null) return;
        // Removing before adding keeps a single subscription when Loaded is raised more than once.
        GeneratorViewModel.Instance.FilesGenerated -= OnFilesGenerated;
        GeneratorViewModel.Instance.FilesGenerated += OnFilesGenerated;
        // Not awaited, so the handler returns at once and the list fills in later.
        _ = GeneratorViewModel.Instance.LoadVoicesAsync();
    }

    private void OnLostFocus(object? sender, RoutedEventArgs e) => GeneratorViewModel.Instance?.SaveSettings();

    public void OnFilesGenerated(IEnumerable<string> generatedFilePaths)
    {
        // Add the files to the taglist
        if (GeneratorViewModel.Instance.AddToTaglist)
        {
            // Without a taglist instance the files are not added, yet the tab still switches.
            TaglistViewModel.Instance?.AddGeneratedFilesToTaglist(generatedFilePaths);
            if (MainWindowViewModel.Instance != null)
                MainWindowViewModel.Instance.TabState = elvezo.Model.Enum.TabStateEnum.TagList; // Switch to the tab so the user can see the added files
        }
    }

    private void AddConverterResources()
    {
        Resources["EnumToBooleanConverter"] = new EnumToBooleanConverter();
        Resources["GenerationTypeToWatermarkConverter"] = new GenerationTypeToWatermarkConverter();
        Resources["VoiceLabelConverter"] = new VoiceLabelConverter();
    }

    private Control BuildVoiceItem()
    {
        // The width matches the two columns, 100 + 60 = 160 pixels, so every item lines up.
        var grid = new Grid { Width = 160d };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100d, GridUnitType.Pixel) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60d, GridUnitType.Pixel) });

        var tip = new StackPanel();
        tip.Children.Add(BuildLabelLine("Accent: ", "Labels.Accent"));
        tip.Children.Add(BuildLabelLine("Age: ", "Labels.Age"));
        tip.Children.Add(BuildLabelLine("Gender: ", "Labels.Gender"));
        tip.Children.Add(BuildLabelLine("Description: ", "Labels.Description"));
        ToolTip.SetTip(grid, tip);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var accent = new TextBlock();
        Grid.SetColumn(accent, 1);
        var accentRun = new Run();
        accentRun.Bind(Run.TextProperty, new Binding("Labels.Accent")
        {
            Converter = this.FindResource("VoiceLabelConverter") as IValueConverter
        });
        accent.Inlines?.Add(accentRun);
        grid.Children.Add(accent);

        return grid;
    }

    private static TextBlock BuildLabelLine(string caption, string path)
    {
        var line = new TextBlock();
        // Each tooltip line is a bold caption, a literal space, then a run bound to the path.
        line.Inlines?.Add(new Run { Text = caption, FontWeight = FontWeight.SemiBold });
        line.Inlines?.Add(" ");
        var value = new Run();
        value.Bind(Run.TextProperty, new Binding(path));
        line.Inlines?.Add(value);
        return line;
    }
}
