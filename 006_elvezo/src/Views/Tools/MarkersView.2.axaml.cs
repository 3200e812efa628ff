/*
 * Loads the markers tool view's markup, publishes the latest instance through a static field, and
 * looks up its named grid controls.
 */
using elvezo.Controls;
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;

namespace elvezo.Views.Tools;

public partial class MarkersView : GlobalUserControl
{
    /// <summary>
    /// Each construction overwrites this, so it holds the most recent view and stays null until one
    /// is built.
    /// </summary>
    public static MarkersView Instance;

    private bool IsSizeCursor;
    private bool IsPointerPressed;
    private double cursorPos;
    private double oldHeight;
    private double firstRowHeight;

    public MarkersView()
    {
        InitializeComponent();
        Instance = this;

        // These lookups must follow InitializeComponent, since the named controls exist only after
        // the markup loads.
        markerGrid = this.Find<BHDataGrid>("markerGrid");
        markerView = this.Find<Grid>("markerView");

        this.Initialized += OnInitialized;

    }

    private void OnInitialized(object? sender, EventArgs e)
    {

    }

}
