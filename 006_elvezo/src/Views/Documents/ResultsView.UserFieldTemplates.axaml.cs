/*
 * Builds, in code, the Avalonia controls the results grid uses for the user field columns and for
 * the column chooser list. Each template property returns a new FuncDataTemplate on every read.
 * Each control it produces binds to a named property of its data context. Font size, and the line
 * limit for display cells, follow the FontSizeSlider and MaxLinesSlider elements, which are found
 * through this view's name scope.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using elvezo.Database;
using elvezo.Theme.UI;
using elvezo.Theme.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using UserControl = Avalonia.Controls.UserControl;
using AutoCompleteBox = elvezo.Theme.UI.Controls.AutoCompleteBox;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
  /// <summary>
  /// Every read of these properties creates a fresh template instance.
  /// </summary>
  private IDataTemplate User6EditingTemplate => new FuncDataTemplate<object>((_, _) => CreateUserFieldEditor("user6"));

  private IDataTemplate User7CellTemplate => new FuncDataTemplate<object>((_, _) => CreateUserFieldDisplay("user7"));

  private IDataTemplate User7EditingTemplate => new FuncDataTemplate<object>((_, _) => CreateUserFieldEditor("user7"));

  private IDataTemplate User8CellTemplate => new FuncDataTemplate<object>((_, _) => CreateUserFieldDisplay("user8"));

  private IDataTemplate User8EditingTemplate => new FuncDataTemplate<object>((_, _) => CreateUserFieldEditor("user8"));

  /// <summary>
  /// A vertical WrapPanel stacks the column toggles top to bottom and starts a new column when it
  /// runs out of height.
  /// </summary>
  private ITemplate<Panel?> ColumnListItemsPanel => new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Vertical });

  private IDataTemplate ColumnListItemTemplate => new FuncDataTemplate<object>((_, _) => CreateColumnToggle());

  private Binding CreateSliderBinding(string sliderName)
  {
    // The view's name scope is passed in so the ElementName lookup resolves inside this view, and
    // OneWay keeps the generated controls from writing back to the slider.
    return new Binding("Value")
    {
      ElementName = sliderName,
      Mode = BindingMode.OneWay,
      NameScope = new WeakReference<INameScope?>(Avalonia.Controls.NameScope.GetNameScope(this))
    };
  }

  private Control CreateUserFieldEditor(string fieldName)
  {
    var box = new AutoCompleteBox
    {
      Margin = new Thickness(10, 0, 0, 0),
      Padding = new Thickness(2, 0, 2, 0),
      IsAutoComplete = true,
      IsAutoSuggest = false,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      VerticalAlignment = VerticalAlignment.Stretch
    };
    box.Bind(AutoCompleteBox.TextProperty, new Binding(fieldName));
    box.Bind(TemplatedControl.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
    ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Disabled);
    return box;
  }

  private Control CreateUserFieldDisplay(string fieldName)
  {
    var text = new TextBlock { Margin = new Thickness(14, 0, 0, 0) };
    text.Bind(TextBlock.TextProperty, new Binding(fieldName));
    text.Bind(TextBlock.MaxLinesProperty, CreateSliderBinding("MaxLinesSlider"));
    text.Bind(TextBlock.FontSizeProperty, CreateSliderBinding("FontSizeSlider"));
    return text;
  }

  private Control CreateColumnToggle()
  {
    var check = new CheckBox();
    check.Bind(ContentControl.ContentProperty, new Binding("Name"));
    // IsChecked binds two-way by default in Avalonia, so ticking the box writes IsVisible back to
    // the column item.
    check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible"));
    return check;
  }
}
