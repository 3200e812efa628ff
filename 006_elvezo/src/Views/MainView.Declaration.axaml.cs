using Avalonia;
using Avalonia.Controls;
using System.ComponentModel.DataAnnotations;
using Avalonia.Media.Immutable;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace elvezo.Views;

/// <summary>
/// Represents the main view of the application, designed to manage and display the primary content area.
/// </summary>
public partial class MainView : UserControl
{
}
