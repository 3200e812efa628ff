using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using ThemeAutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
  /// <summary>
  /// Builds the coloured title badge of a result.
  /// </summary>
  private Control BuildTitleCell()
  {
    // The view's resources are searched before the application's. If neither holds the key, or the
    // value found is not an IValueConverter, the converter is null and the colour bindings below
    // run without one.
    var converter = (this.FindResource("ColorToBrushConverters")
                     ?? Application.Current?.FindResource("ColorToBrushConverters")) as IValueConverter;

    // The border and the text share one grid cell. The border is added first, so it is drawn
    // behind the text.
    var grid = new Grid { Margin = new Thickness(2, 2, 2, 2) };

    var border = new Border
    {
      BorderThickness = new Thickness(0, 0, 0, 0),
      CornerRadius = new CornerRadius(5, 5, 5, 5)
    };
    // The resource observable updates the brush whenever the theme resource changes.
    border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("AccentFillColorDefaultBrush"));
    // "Color" and "ForegroundColor" are read from the row's data context.
    border.Bind(Border.BackgroundProperty, new Binding("Color") { Converter = converter });
    grid.Children.Add(border);

    var textBlock = new TextBlock
    {
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(4, 1, 4, 1),
      Padding = new Thickness(0, 0, 0, 0)
    };
    textBlock.Bind(TextBlock.ForegroundProperty, new Binding("ForegroundColor") { Converter = converter });
    // A "#" path binds to the control named FontSizeSlider, looked up in the name scope the cell
    // is placed in. OneWay keeps the cell from writing back to the slider.
    textBlock.Bind(TextBlock.FontSizeProperty, new Binding("#FontSizeSlider.Value") { Mode = BindingMode.OneWay });
    textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
    grid.Children.Add(textBlock);

    return grid;
  }

  /// <summary>
  /// Builds the read-only library cell.
  /// </summary>
  private Control BuildLibraryCell() => BuildTextCell("library");

  /// <summary>
  /// Builds the editable library cell.
  /// </summary>
  private Control BuildLibraryEditor() => BuildEditorCell("library");

  /// <summary>
  /// Builds the read-only location cell.
  /// </summary>
  private Control BuildLocationCell() => BuildTextCell("location");

  /// <summary>
  /// Builds the editable location cell.
  /// </summary>
  private Control BuildLocationEditor() => BuildEditorCell("location");

  /// <summary>
  /// Builds the read-only project name cell.
  /// </summary>
  private Control BuildProjectNameCell() => BuildTextCell("project_name");

  /// <summary>
  /// Builds the editable project name cell.
  /// </summary>
  private Control BuildProjectNameEditor() => BuildEditorCell("project_name");

  /// <summary>
  /// Builds a text cell bound to the given path, following the line count and font size sliders.
  /// </summary>
  /// <param name="path">
  /// The binding path of the shown value.
  /// </param>
  private Control BuildTextCell(string path)
  {
    var textBlock = new TextBlock { Margin = new Thickness(14, 0, 0, 0) };
    textBlock.Bind(TextBlock.TextProperty, new Binding(path));
    // Follows MaxLinesSlider one way, resolved by name like the font size binding.
    textBlock.Bind(TextBlock.MaxLinesProperty, ElementBinding("#MaxLinesSlider.Value", BindingMode.OneWay));
    textBlock.Bind(TextBlock.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
    return textBlock;
  }

  /// <summary>
  /// Builds an auto-complete editor bound to the given path, following the font size slider.
  /// </summary>
  /// <param name="path">
  /// The binding path of the edited value.
  /// </param>
  private Control BuildEditorCell(string path)
  {
    var autoCompleteBox = new ThemeAutoCompleteBox
    {
      Margin = new Thickness(10, 0, 0, 0),
      Padding = new Thickness(2, 0, 2, 0),
      IsAutoComplete = true,
      IsAutoSuggest = false
    };
    autoCompleteBox.Bind(ThemeAutoCompleteBox.TextProperty, new Binding(path));
    autoCompleteBox.Bind(TemplatedControl.FontSizeProperty, ElementBinding("#FontSizeSlider.Value", BindingMode.OneWay));
    autoCompleteBox.HorizontalAlignment = HorizontalAlignment.Stretch;
    autoCompleteBox.VerticalAlignment = VerticalAlignment.Stretch;
    ScrollViewer.SetVerticalScrollBarVisibility(autoCompleteBox, ScrollBarVisibility.Disabled);
    return autoCompleteBox;
  }
}
