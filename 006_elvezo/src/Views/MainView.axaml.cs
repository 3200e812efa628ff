/*
 * Builds the main window's whole control tree in code, with no markup loaded at run time. The root
 * is a four-row grid holding a title bar that only shows on Windows, a toolbar, a dock area inside
 * a right-hand SplitView whose pane lists news, and a status bar. Controls bind to view-model
 * property paths through the inherited DataContext. Every named control is registered in one
 * NameScope, which is attached to the view and completed last, and the name-based bindings for the
 * popup anchor and the pointer trigger resolve through that scope. Dark overlays bound to
 * PanelOpen cover each region while the side pane is open.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Svg.Skia;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactivity;
using Dock.Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using FluentAvalonia.UI.Controls.Primitives;
using elvezo.Helper;
using elvezo.MenuBinding;
using elvezo.Views.Tools;
using System.Linq;
using Avalonia.Markup.Xaml.Templates;

namespace elvezo.Views;

public partial class MainView : UserControl
{
    private static readonly Uri AssetsBaseUri = new Uri("avares://elvezo/Views/MainView.axaml");

    /// <summary>
    /// Constructing the view creates all its controls, styles, bindings and behaviors at once
    /// through InitializeComponent.
    /// </summary>
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Adds a style that gives Buttons with class "hyperlink" a template built per control by
    /// BuildHyperlinkTemplate, with a transparent background and no border. It then lays out the
    /// root rows Auto,Auto,*,46. The title bar sets no row, so it falls into row 0; the toolbar
    /// goes in row 1, the main content in row 2 and a 46-pixel status bar in row 3. The status
    /// bar's DataContext is rebound to Layout.ActiveDockable, so InfoStripView follows whichever
    /// dockable is active. The scope is completed only after every builder has registered its
    /// names.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Styles.Add(new Style(x => x.OfType<Button>().Class("hyperlink"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate((control, scope) => BuildHyperlinkTemplate(control, scope))),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0))
            }
        });

        var grdRoot = new Grid
        {
            Name = "grdRoot",
            RowDefinitions = new RowDefinitions("Auto,Auto,*,46")
        };
        nameScope.Register("grdRoot", grdRoot);
        grdRoot.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBase"));
        Content = grdRoot;

        grdRoot.Children.Add(BuildTitleBar(nameScope));
        grdRoot.Children.Add(BuildToolBar(nameScope));
        grdRoot.Children.Add(BuildMainContent(nameScope));

        var statusBar = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        statusBar.Bind(DataContextProperty, new Binding("Layout.ActiveDockable"));
        Grid.SetRow(statusBar, 3);
        statusBar.Children.Add(new InfoStripView
        {
            Margin = new Thickness(6, 0, 6, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        });
        grdRoot.Children.Add(statusBar);

        var statusBarOverlay = CreatePanelOverlay();
        Grid.SetRow(statusBarOverlay, 3);
        grdRoot.Children.Add(statusBarOverlay);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Lays out the title bar in three columns: the icon, the title text, and the menu, which takes
    /// the remaining star width and aligns right. It is hidden on any system other than Windows but
    /// is still built and registered.
    /// </summary>
    private Grid BuildTitleBar(INameScope nameScope)
    {
        var titleBarHost = new Grid
        {
            Name = "TitleBarHost",
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            IsVisible = OperatingSystem.IsWindows()
        };
        nameScope.Register("TitleBarHost", titleBarHost);

        // The icon gets no Source in this method. It and the title text are not hit-test visible,
        // so pointer hits skip them and land on titleBarHost.
        var windowIcon = new Image
        {
            Margin = new Thickness(12, 4, 12, 4),
            IsHitTestVisible = false,
            Width = 18,
            Height = 18,
            Name = "WindowIcon"
        };
        DockPanel.SetDock(windowIcon, Avalonia.Controls.Dock.Left);
        nameScope.Register("WindowIcon", windowIcon);
        titleBarHost.Children.Add(windowIcon);

        var titleText = new TextBlock
        {
            Text = "",
            FontSize = 12,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 1);
        titleBarHost.Children.Add(titleText);

        // Top-level items come from MenuItems. The 180-pixel right margin keeps the menu's right
        // edge that far from the column's edge. The menu cannot take keyboard focus.
        var menu = new Menu();
        menu.Bind(ItemsControl.ItemsSourceProperty, new Binding("MenuItems"));
        menu.Margin = new Thickness(0, 0, 180, 0);
        Grid.SetColumn(menu, 2);
        menu.Focusable = false;
        menu.VerticalAlignment = VerticalAlignment.Top;
        menu.HorizontalAlignment = HorizontalAlignment.Right;
        Interaction.GetBehaviors(menu).Add(new HideWhenNativeMenuExportedBehavior());
        menu.Styles.Add(new Style(x => x.OfType<AccessText>())
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        // Each generated MenuItem has its data item as DataContext. Because the same style also
        // reaches nested containers, which are fed from Children, submenus of any depth are built
        // the same way. The gesture passes through the GestureConvert converter. The icon binding
        // has no path, so MenuIconConverter receives the whole item. Both converters are looked up
        // once, while the view is being constructed.
        menu.Styles.Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters =
            {
                new Setter(MenuItem.CommandProperty, new Binding("Command")),
                new Setter(ItemsControl.ItemsSourceProperty, new Binding("Children")),
                new Setter(InputElement.IsEnabledProperty, new Binding("IsEnabled")),
                new Setter(MenuItem.InputGestureProperty, new Binding("Gesture")
                {
                    Converter = (IValueConverter?)FindStaticResource("GestureConvert")
                }),
                new Setter(MenuItem.IconProperty, new Binding
                {
                    Converter = (IValueConverter?)FindStaticResource("MenuIconConverter"),
                    ConverterParameter = new Binding()
                }),
                new Setter(MenuItem.HeaderProperty, new Binding("Label")),
                new Setter(ToolTip.TipProperty, new Binding("ToolTip"))
            }
        });
        titleBarHost.Children.Add(menu);

        // Added last so it draws above the icon, the text and the menu across all three columns
        // when PanelOpen is true.
        var titleBarOverlay = CreatePanelOverlay();
        Grid.SetColumnSpan(titleBarOverlay, 3);
        titleBarHost.Children.Add(titleBarOverlay);

        return titleBarHost;
    }

    /// <summary>
    /// Toolbar in row 1 with columns Auto,*,Auto: the database switcher on the left, the drag area
    /// in the middle and the buttons on the right. The overlay is added last so it covers the other
    /// three.
    /// </summary>
    private Grid BuildToolBar(INameScope nameScope)
    {
        var toolBar = new Grid();
        Grid.SetRow(toolBar, 1);
        toolBar.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

        toolBar.Children.Add(BuildDatabaseSwitcher(nameScope));

        // Given a background so the empty middle stretch is hit-testable. An Avalonia panel with a
        // null background does not receive pointer input. The control is registered under the name
        // DragBarHost.
        var dragBarHost = new Grid { Name = "DragBarHost" };
        nameScope.Register("DragBarHost", dragBarHost);
        dragBarHost.Bind(Panel.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorBase"));
        Grid.SetColumn(dragBarHost, 1);
        toolBar.Children.Add(dragBarHost);

        toolBar.Children.Add(BuildToolBarButtons(nameScope));

        var toolBarOverlay = CreatePanelOverlay();
        Grid.SetColumnSpan(toolBarOverlay, 3);
        toolBar.Children.Add(toolBarOverlay);

        return toolBar;
    }

    /// <summary>
    /// The top margin is 26 on macOS. Windows and every other system get the same (0,0,3,0).
    /// </summary>
    private StackPanel BuildDatabaseSwitcher(INameScope nameScope)
    {
        var databasePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = OperatingSystem.IsWindows()
                ? new Thickness(0, 0, 3, 0)
                : OperatingSystem.IsMacOS() ? new Thickness(0, 26, 3, 0) : new Thickness(0, 0, 3, 0)
        };

        // Items come from HotSwapDBList. The selection is two-way with SelectedHotSwapDB, so
        // picking an entry writes it back to the model. SelectedIndex 0 is set locally after the
        // bindings. The width is fixed at 160, and each entry is drawn by
        // BuildHotSwapItemTemplate.
        var cmbDBHotSwap = new ComboBox
        {
            Margin = new Thickness(15, 0, 10, 0),
            Name = "cmbDBHotSwap"
        };
        nameScope.Register("cmbDBHotSwap", cmbDBHotSwap);
        cmbDBHotSwap.Focusable = false;
        cmbDBHotSwap.HorizontalContentAlignment = HorizontalAlignment.Center;
        cmbDBHotSwap.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedHotSwapDB") { Mode = BindingMode.TwoWay });
        cmbDBHotSwap.Bind(ItemsControl.ItemsSourceProperty, new Binding("HotSwapDBList"));
        cmbDBHotSwap.SelectedIndex = 0;
        cmbDBHotSwap.Width = 160;
        cmbDBHotSwap.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildHotSwapItemTemplate(item, scope));
        // Each dropdown row takes its data item as DataContext. An entry whose IsChecked is false
        // stays in HotSwapDBList, but its row is hidden.
        cmbDBHotSwap.Styles.Add(new Style(x => x.OfType<ComboBoxItem>())
        {
            Setters =
            {
                new Setter(Visual.IsVisibleProperty, new Binding("IsChecked"))
            }
        });
        databasePanel.Children.Add(cmbDBHotSwap);

        // A 35×35 cell with a negative margin that pulls it 10 pixels left toward the combo box
        // and 5 pixels up. It is shown only while the selected database's IsRemoteDB is true.
        var syncStatus = new Grid
        {
            Width = 35,
            Height = 35,
            Margin = new Thickness(-10, -5, 0, 0)
        };
        syncStatus.Bind(Visual.IsVisibleProperty, new Binding("SelectedHotSwapDB.IsRemoteDB"));

        // btnSync and btnOffline share this one cell. Their visibility binds to IsLiveDSServer and
        // its "!" negation, so for a boolean value exactly one of them shows. Both run
        // SyncCommand.
        var btnSync = new Button
        {
            Width = 35,
            Height = 35,
            BorderBrush = Brushes.Transparent,
            Padding = new Thickness(6),
            Content = CreateSvgContent("/Assets/BHSync.svg")
        };
        btnSync.Bind(Button.CommandProperty, new Binding("SyncCommand"));
        btnSync.Classes.Add("img");
        btnSync.Opacity = 0.7;
        btnSync.Focusable = false;
        btnSync.Bind(Visual.IsVisibleProperty, new Binding("IsLiveDSServer"));
        btnSync.Background = Brushes.Transparent;
        ToolTip.SetTip(btnSync, "Refresh NodeTree and Check (S)erver Database.");
        syncStatus.Children.Add(btnSync);

        // At 30 pixels against the cell's 35, this button is centred vertically, while the
        // 35-pixel sync button fills the cell.
        var btnOffline = new Button
        {
            Width = 30,
            Height = 30,
            BorderBrush = Brushes.Transparent,
            Padding = new Thickness(6),
            Content = CreateSvgContent("/Assets/InfoBar/BHWarning.svg")
        };
        btnOffline.Bind(Button.CommandProperty, new Binding("SyncCommand"));
        btnOffline.Classes.Add("img");
        btnOffline.Opacity = 0.7;
        btnOffline.VerticalAlignment = VerticalAlignment.Center;
        btnOffline.Focusable = false;
        btnOffline.Bind(Visual.IsVisibleProperty, new Binding("!IsLiveDSServer"));
        btnOffline.Background = Brushes.Transparent;
        ToolTip.SetTip(btnOffline, "The Database Server is currently offline, but changes you make will still sync when it comes back online.");
        syncStatus.Children.Add(btnOffline);

        databasePanel.Children.Add(syncStatus);

        return databasePanel;
    }

    /// <summary>
    /// Right-aligned buttons in toolbar column 2, added left to right in this order: title info,
    /// exit layout editing, demo version, the sidebar toggles, news and the account area. The top
    /// margin is 0 on Windows, 10 on macOS and default zero thickness on any other system.
    /// </summary>
    private StackPanel BuildToolBarButtons(INameScope nameScope)
    {
        var buttonsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = OperatingSystem.IsWindows()
                ? new Thickness(0, 0, 3, 0)
                : OperatingSystem.IsMacOS() ? new Thickness(0, 10, 3, 0) : default
        };
        Grid.SetColumn(buttonsPanel, 2);

        // Registered as grdWaveform, which is the name the trigger below looks up. The host is
        // shown while IsVisibleStart is true. A pointer press on it hands the PointerPressed event
        // args to BetaLableDownCommand.
        var titleInfoHost = new Grid { Name = "grdWaveform", Margin = new Thickness(20, 0, 3, 0) };
        nameScope.Register("grdWaveform", titleInfoHost);
        titleInfoHost.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleStart"));
        var pointerPressedTrigger = new EventTriggerBehavior { EventName = "PointerPressed" };
        // The trigger listens to the control named grdWaveform, which is titleInfoHost, found
        // through this view's scope. It fires nothing if no control carries that name.
        pointerPressedTrigger.Bind(EventTriggerBehavior.SourceObjectProperty, new Binding("#grdWaveform")
        {
            NameScope = new WeakReference<INameScope>(nameScope)
        });
        pointerPressedTrigger.Actions.Add(CreateCommandAction("BetaLableDownCommand", true));
        Interaction.GetBehaviors(titleInfoHost).Add(pointerPressedTrigger);

        // The text comes from TitleInfo. A -5 top margin lifts it above the vertical centre.
        var titleInfo = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFFE0CFAC),
            Opacity = 0.8,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Margin = new Thickness(0, -5, 0, 0)
        };
        titleInfo.Bind(TextBlock.TextProperty, new Binding("TitleInfo"));
        titleInfoHost.Children.Add(titleInfo);
        buttonsPanel.Children.Add(titleInfoHost);

        // Shown while IsVisibleCancelEditPanelLayout is true and runs
        // CancelEditPanelLayoutCommand. The accent background is a dynamic resource, so it follows
        // theme changes.
        var btnExitLayoutEditing = new Button
        {
            Height = 32,
            Opacity = 0.8,
            Foreground = Brushes.White
        };
        btnExitLayoutEditing.Bind(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("SystemAccentColor"));
        btnExitLayoutEditing.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleCancelEditPanelLayout"));
        btnExitLayoutEditing.Bind(Button.CommandProperty, new Binding("CancelEditPanelLayoutCommand"));
        ToolTip.SetTip(btnExitLayoutEditing, "Exit Layout Editing");
        btnExitLayoutEditing.Content = "Exit Layout Editing";
        btnExitLayoutEditing.Margin = new Thickness(0, 0, 10, 0);
        buttonsPanel.Children.Add(btnExitLayoutEditing);

        // The three fixed items map to indexes in the order they are added: IdxDemoVersion 0 is
        // "Ultra Trial", 1 is "Standard Trial" and 2 is "Lite Trial". The box is shown only while
        // IsVisibleDemoVersion is true.
        var cmbDemoVersion = new ComboBox { Name = "cmbDemoVersion" };
        nameScope.Register("cmbDemoVersion", cmbDemoVersion);
        cmbDemoVersion.Margin = new Thickness(5, 0, 10, 0);
        cmbDemoVersion.HorizontalContentAlignment = HorizontalAlignment.Center;
        cmbDemoVersion.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("IdxDemoVersion"));
        cmbDemoVersion.Width = 136;
        cmbDemoVersion.Focusable = false;
        cmbDemoVersion.Foreground = new ImmutableSolidColorBrush(0xFFE0CFAC);
        cmbDemoVersion.IsEnabled = true;
        cmbDemoVersion.FontSize = 13;
        cmbDemoVersion.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleDemoVersion"));
        cmbDemoVersion.Items.Add(new ComboBoxItem { Content = "Ultra Trial", HorizontalContentAlignment = HorizontalAlignment.Center });
        cmbDemoVersion.Items.Add(new ComboBoxItem { Content = "Standard Trial", HorizontalContentAlignment = HorizontalAlignment.Center });
        cmbDemoVersion.Items.Add(new ComboBoxItem { Content = "Lite Trial", HorizontalContentAlignment = HorizontalAlignment.Center });
        buttonsPanel.Children.Add(cmbDemoVersion);

        // Both sidebar toggles pass the string "False", not a boolean, as CommandParameter to
        // their own commands. The right toggle's -8 left margin tucks it against the left toggle.
        var btnLeftSidebar = new Button();
        btnLeftSidebar.Classes.Add("img");
        btnLeftSidebar.Height = 32;
        btnLeftSidebar.Background = Brushes.Transparent;
        btnLeftSidebar.BorderThickness = new Thickness(0);
        btnLeftSidebar.Opacity = 0.7;
        btnLeftSidebar.Bind(Button.CommandProperty, new Binding("ShowHideLeftSidebarCommand"));
        btnLeftSidebar.CommandParameter = "False";
        ToolTip.SetTip(btnLeftSidebar, "Hide/Show Left SideBar (E)");
        btnLeftSidebar.Content = CreateSvgContent("/Assets/BHSiderbarLeft.svg");
        btnLeftSidebar.Margin = new Thickness(0);
        buttonsPanel.Children.Add(btnLeftSidebar);

        var btnRightSidebar = new Button();
        btnRightSidebar.Classes.Add("img");
        btnRightSidebar.Margin = new Thickness(-8, 0, 0, 0);
        btnRightSidebar.Height = 32;
        btnRightSidebar.Opacity = 0.7;
        btnRightSidebar.Bind(Button.CommandProperty, new Binding("ShowHideRightSidebarCommand"));
        btnRightSidebar.CommandParameter = "False";
        btnRightSidebar.Background = Brushes.Transparent;
        btnRightSidebar.BorderThickness = new Thickness(0);
        ToolTip.SetTip(btnRightSidebar, "Hide/Show Right SideBar (P)");
        btnRightSidebar.Content = CreateSvgContent("/Assets/BHSiderbarRight.svg");
        buttonsPanel.Children.Add(btnRightSidebar);

        // The account area receives the scope because it registers btnSignInOut and the popup that
        // anchors to it. The news button registers no names.
        buttonsPanel.Children.Add(BuildNewsButton());
        buttonsPanel.Children.Add(BuildAccountArea(nameScope));

        return buttonsPanel;
    }

    /// <summary>
    /// The whole news group is shown only while IsVisibleRSSButton is true. Its -8 left margin
    /// tucks it against the right sidebar toggle.
    /// </summary>
    private StackPanel BuildNewsButton()
    {
        var newsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(-8, 0, 0, 0)
        };
        newsPanel.Bind(Visual.IsVisibleProperty, new Binding("IsVisibleRSSButton"));

        var btnRss = new Button();
        btnRss.Classes.Add("img");
        btnRss.Height = 32;
        btnRss.Opacity = 0.7;
        btnRss.Bind(Button.CommandProperty, new Binding("ShowHideRssCommand"));
        btnRss.CommandParameter = "False";
        btnRss.BorderThickness = new Thickness(0);
        btnRss.Background = Brushes.Transparent;
        ToolTip.SetTip(btnRss, "Show Latest News");
        btnRss.Content = CreateSvgContent("/Assets/StartScreen/BHRSS.svg");
        newsPanel.Children.Add(btnRss);

        // A Canvas measures to zero size, so the badge adds no width to the toolbar. SetLeft -22
        // shifts the 16×16 Viewbox left, over the RSS icon.
        var badgeCanvas = new Canvas();
        var badgeBox = new Viewbox
        {
            Width = 16,
            Height = 16
        };
        Canvas.SetLeft(badgeBox, -22);

        var badgeGrid = new Grid { Margin = new Thickness(2) };

        // The path draws two radius-12 arcs, from (0,12) to (24,12) and back, which make a 24-unit
        // circle. With the grid's 2-unit margin the content is 28 units square, so the uniform
        // Viewbox scales it by 16/28, about 0.57. The circle then shows at roughly 13.7 pixels and
        // the 16-point count at about 9.
        var badgeCircle = new Path
        {
            Data = Geometry.Parse("M0,12a12,12 0 1,1 24,0a12,12 0 1,1 -24,0"),
            StrokeJoin = PenLineJoin.Round
        };
        // The fill comes from BadgeBackground. The stroke thickness is 0, so the stroke brush
        // draws nothing. The circle and the count both hide unless ShowBadge is true.
        badgeCircle.Bind(Shape.FillProperty, new Binding("BadgeBackground"));
        badgeCircle.Stroke = new ImmutableSolidColorBrush(0xFFE0C09A);
        badgeCircle.StrokeThickness = 0;
        badgeCircle.Bind(Visual.IsVisibleProperty, new Binding("ShowBadge"));
        badgeGrid.Children.Add(badgeCircle);

        var unreadCount = new TextBlock();
        unreadCount.Bind(TextBlock.TextProperty, new Binding("UnreadNum") { Mode = BindingMode.TwoWay });
        unreadCount.Margin = new Thickness(0);
        unreadCount.Foreground = Brushes.Black;
        unreadCount.FontSize = 16;
        unreadCount.FontWeight = FontWeight.SemiBold;
        unreadCount.HorizontalAlignment = HorizontalAlignment.Center;
        unreadCount.VerticalAlignment = VerticalAlignment.Center;
        unreadCount.Bind(Visual.IsVisibleProperty, new Binding("ShowBadge"));
        badgeGrid.Children.Add(unreadCount);

        badgeBox.Child = badgeGrid;
        badgeCanvas.Children.Add(badgeBox);
        newsPanel.Children.Add(badgeCanvas);

        return newsPanel;
    }

    /// <summary>
    /// The sign-in button and its popup share one grid cell. The avatar is a 22-pixel accent circle
    /// with UserShortName centred on it, plus an 8-pixel dot at the bottom right that shows while
    /// IsEnded is true.
    /// </summary>
    private Grid BuildAccountArea(INameScope nameScope)
    {
        var accountHost = new Grid();

        var btnSignInOut = new Button();
        btnSignInOut.Classes.Add("img");
        btnSignInOut.Height = 32;
        btnSignInOut.Name = "btnSignInOut";
        nameScope.Register("btnSignInOut", btnSignInOut);
        btnSignInOut.Bind(Button.CommandProperty, new Binding("ShowUserInfoPanelCommand"));
        btnSignInOut.Background = Brushes.Transparent;
        btnSignInOut.BorderThickness = new Thickness(0);
        btnSignInOut.HorizontalContentAlignment = HorizontalAlignment.Center;
        btnSignInOut.VerticalContentAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(btnSignInOut, "License Info");

        var avatar = new Grid();

        var avatarCircle = new Ellipse();
        avatarCircle.Bind(Shape.FillProperty, new DynamicResourceExtension("SystemAccentColor"));
        avatarCircle.Width = 22;
        avatarCircle.Height = 22;
        avatarCircle.Margin = new Thickness(2);
        avatarCircle.HorizontalAlignment = HorizontalAlignment.Center;
        avatarCircle.VerticalAlignment = VerticalAlignment.Center;
        avatar.Children.Add(avatarCircle);

        var userShortName = new TextBlock();
        userShortName.Bind(TextBlock.TextProperty, new Binding("UserShortName"));
        userShortName.Foreground = Brushes.White;
        userShortName.Opacity = 0.7;
        userShortName.HorizontalAlignment = HorizontalAlignment.Center;
        userShortName.VerticalAlignment = VerticalAlignment.Center;
        userShortName.FontSize = 11;
        userShortName.Padding = new Thickness(0);
        avatar.Children.Add(userShortName);

        var endedIndicator = new Ellipse
        {
            Fill = new ImmutableSolidColorBrush(0xFFF0B36B),
            Width = 8,
            Height = 8
        };
        endedIndicator.Bind(Visual.IsVisibleProperty, new Binding("IsEnded"));
        endedIndicator.HorizontalAlignment = HorizontalAlignment.Right;
        endedIndicator.VerticalAlignment = VerticalAlignment.Bottom;
        avatar.Children.Add(endedIndicator);

        btnSignInOut.Content = avatar;
        accountHost.Children.Add(btnSignInOut);

        accountHost.Children.Add(BuildLoginInfoPopup(nameScope));

        return accountHost;
    }

    /// <summary>
    /// IsOpen is two-way with IsVisibleUserInfoPanel, so when a click outside light-dismisses the
    /// popup, false is written back to the model. OverlayDismissEventPassThrough lets that same
    /// click also reach the control beneath. The popup is placed at the anchor's bottom-left
    /// corner, grows toward the bottom-left and is then shifted 42 right and 32 up.
    /// </summary>
    private Popup BuildLoginInfoPopup(INameScope nameScope)
    {
        var popup = new Popup();
        popup.Bind(Popup.IsOpenProperty, new Binding("IsVisibleUserInfoPanel") { Mode = BindingMode.TwoWay });
        popup.Name = "popupLoginInfoPanel";
        nameScope.Register("popupLoginInfoPanel", popup);
        popup.HorizontalOffset = 42;
        popup.VerticalOffset = -32;
        popup.Placement = PlacementMode.AnchorAndGravity;
        popup.PlacementAnchor = PopupAnchor.BottomLeft;
        popup.PlacementGravity = PopupGravity.BottomLeft;
        popup.IsLightDismissEnabled = true;
        popup.OverlayDismissEventPassThrough = true;
        popup.WindowManagerAddShadowHint = true;
        // The anchor is found by name in this view's scope, held through a weak reference.
        // btnSignInOut is registered in BuildAccountArea before this builder runs.
        popup.Bind(Popup.PlacementTargetProperty, new Binding
        {
            ElementName = "btnSignInOut",
            NameScope = new WeakReference<INameScope>(nameScope)
        });

        var panelBorder = new Border();
        panelBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("ContentDialogBorderBrush"));
        panelBorder.BorderThickness = new Thickness(1);
        panelBorder.CornerRadius = new CornerRadius(6);
        panelBorder.Bind(Border.BackgroundProperty, new DynamicResourceExtension("SolidBackgroundFillColorPrimary"));
        panelBorder.BoxShadow = BoxShadows.Parse("0 8 32 0 #66000000");
        panelBorder.VerticalAlignment = VerticalAlignment.Top;
        panelBorder.HorizontalAlignment = HorizontalAlignment.Right;

        // Nine rows, with the third fixed at 30 pixels. Column widths are 55 for the icons, Auto
        // for the text and 120 for the action buttons. The user details fill rows 0 to 2 and the
        // licence details rows 3 to 8.
        var infoGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,30,Auto,Auto,Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("55,Auto,120"),
            Margin = new Thickness(10)
        };

        var signInImage = new Image
        {
            VerticalAlignment = VerticalAlignment.Top,
            Height = 32,
            Opacity = 0.4,
            Source = LoadSvg("/Assets/BHSignIn.svg")
        };
        Grid.SetRowSpan(signInImage, 3);
        infoGrid.Children.Add(signInImage);

        var userFullName = new TextBlock();
        userFullName.Bind(TextBlock.TextProperty, new Binding("UserFullName"));
        userFullName.FontSize = 16;
        userFullName.Margin = new Thickness(4, 0, 0, 0);
        Grid.SetColumn(userFullName, 1);
        Grid.SetRow(userFullName, 0);
        infoGrid.Children.Add(userFullName);

        var userId = new TextBlock();
        userId.Bind(TextBlock.TextProperty, new Binding("UserId"));
        userId.FontSize = 12;
        userId.Opacity = 0.6;
        userId.HorizontalAlignment = HorizontalAlignment.Right;
        userId.VerticalAlignment = VerticalAlignment.Center;
        userId.Margin = new Thickness(0, 0, 4, 0);
        Grid.SetColumn(userId, 2);
        Grid.SetRow(userId, 0);
        infoGrid.Children.Add(userId);

        // Hidden by a local value. Its text binding still updates.
        var userName = new TextBlock();
        userName.Bind(TextBlock.TextProperty, new Binding("UserName"));
        userName.IsVisible = false;
        userName.Margin = new Thickness(10, 4, 0, 0);
        Grid.SetColumn(userName, 1);
        userName.Opacity = 0.7;
        Grid.SetRow(userName, 1);
        infoGrid.Children.Add(userName);

        var userEmail = new TextBlock { Margin = new Thickness(10, 4, 0, 0) };
        Grid.SetColumn(userEmail, 1);
        Grid.SetRow(userEmail, 2);
        userEmail.Opacity = 0.7;
        userEmail.Bind(TextBlock.TextProperty, new Binding("UserEmail"));
        infoGrid.Children.Add(userEmail);

        // The unlock area in column 2, row 3, shows only while IsTrialVersion is false. The button
        // inside is also gated by VersionConverter, which receives Version and the parameter
        // "lite|stand". Both conditions must allow it for the button to be seen.
        var unlockHost = new Grid { Margin = new Thickness(0) };
        Grid.SetColumn(unlockHost, 2);
        Grid.SetRow(unlockHost, 3);
        unlockHost.Bind(Visual.IsVisibleProperty, new Binding("!IsTrialVersion"));

        var btnUnlock = new Button
        {
            Content = "Unlock",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 32,
            Padding = new Thickness(4, 2, 4, 2)
        };
        btnUnlock.Bind(Button.CommandProperty, new Binding("GoToUnlockButtonCommand"));
        btnUnlock.Bind(Visual.IsVisibleProperty, new Binding("Version")
        {
            Converter = (IValueConverter?)FindStaticResource("VersionConverter"),
            ConverterParameter = "lite|stand"
        });
        unlockHost.Children.Add(btnUnlock);
        infoGrid.Children.Add(unlockHost);

        // All four purchase buttons share row 6, column 2, and run the same command. Which of them
        // appear depends only on their own visibility flags. The first three are highlighted and
        // "Extend" keeps the default look.
        infoGrid.Children.Add(CreatePurchaseButton("Upgrade Now!", "IsVisibleUpgradeNow", true));
        infoGrid.Children.Add(CreatePurchaseButton("Buy Now!", "IsVisibleBuyNow", true));
        infoGrid.Children.Add(CreatePurchaseButton("Extend Now!", "IsVisibleExtendNow", true));
        infoGrid.Children.Add(CreatePurchaseButton("Extend", "IsVisibleExtend", false));

        // The licence icon spans rows 3 to 6 in column 0, level with the licence title and labels.
        var licenseImage = new Image { Source = LoadSvg("/Assets/StartScreen/BHLicense.svg") };
        licenseImage.Height = 32;
        licenseImage.Opacity = 0.4;
        licenseImage.Margin = new Thickness(0, 10, 0, 0);
        licenseImage.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(licenseImage, 3);
        Grid.SetRowSpan(licenseImage, 4);
        infoGrid.Children.Add(licenseImage);

        var licenseTitle = new TextBlock();
        licenseTitle.Bind(TextBlock.TextProperty, new Binding("LicenseLabel1"));
        licenseTitle.FontSize = 16;
        licenseTitle.Margin = new Thickness(4, 10, 0, 4);
        Grid.SetRow(licenseTitle, 3);
        Grid.SetColumn(licenseTitle, 1);
        infoGrid.Children.Add(licenseTitle);

        // The keys do not follow the row order: LicenseLabel5 goes in row 4, then LicenseLabel2,
        // LicenseLabel3 and LicenseLabel4 in rows 5 to 7.
        infoGrid.Children.Add(CreateLicenseLabel("LicenseLabel5", 4));
        infoGrid.Children.Add(CreateLicenseLabel("LicenseLabel2", 5));
        infoGrid.Children.Add(CreateLicenseLabel("LicenseLabel3", 6));
        infoGrid.Children.Add(CreateLicenseLabel("LicenseLabel4", 7));

        // The caption comes from LicenseInfoButtonText. The button sits left-aligned in row 8,
        // with 20 pixels of space above it.
        var btnViewLicenses = new Button();
        btnViewLicenses.Bind(ContentControl.ContentProperty, new Binding("LicenseInfoButtonText"));
        btnViewLicenses.HorizontalAlignment = HorizontalAlignment.Left;
        btnViewLicenses.Bind(Button.CommandProperty, new Binding("ViewLicenseButtonCommand"));
        Grid.SetColumn(btnViewLicenses, 1);
        Grid.SetRow(btnViewLicenses, 8);
        btnViewLicenses.Margin = new Thickness(0, 20, 0, 10);
        ToolTip.SetTip(btnViewLicenses, "View Licenses Panel");
        infoGrid.Children.Add(btnViewLicenses);

        panelBorder.Child = infoGrid;
        popup.Child = panelBorder;

        return popup;
    }

    /// <summary>
    /// Main area in row 2. The SplitView's pane opens on the right at 400 pixels in Overlay mode,
    /// so it floats over the dock area without resizing it. Its open state binds to PanelOpen, the
    /// same flag that shows the dimming overlays over the title bar, toolbar, dock area and status
    /// bar.
    /// </summary>
    private Grid BuildMainContent(INameScope nameScope)
    {
        var contentHost = new Grid();
        Grid.SetRow(contentHost, 2);

        var splitView = new SplitView { Name = "SplitView" };
        nameScope.Register("SplitView", splitView);
        splitView.Bind(SplitView.IsPaneOpenProperty, new Binding("PanelOpen"));
        splitView.DisplayMode = SplitViewDisplayMode.Overlay;
        splitView.PanePlacement = SplitViewPanePlacement.Right;
        splitView.OpenPaneLength = 400;
        // When the pane starts to close, the PaneClosing event args are handed to
        // PaneClosingCommand.
        Interaction.GetBehaviors(splitView).Add(CreateCommandTrigger("PaneClosing", "PaneClosingCommand", true));

        splitView.Pane = BuildNewsPane();

        var dockHost = new Grid();

        // Named DockControl and bound to Layout. The status bar's Layout.ActiveDockable binding
        // reads from that same Layout value.
        var dockControl = new DockControl { Name = "DockControl" };
        nameScope.Register("DockControl", dockControl);
        dockControl.HorizontalAlignment = HorizontalAlignment.Stretch;
        dockControl.VerticalAlignment = VerticalAlignment.Stretch;
        dockControl.Bind(DockControl.LayoutProperty, new Binding("Layout"));
        dockControl.Margin = new Thickness(4);
        dockHost.Children.Add(dockControl);

        // Added after the dock control so it draws over the docked content. The SplitView pane
        // itself stays above it.
        dockHost.Children.Add(CreatePanelOverlay());

        splitView.Content = dockHost;
        contentHost.Children.Add(splitView);

        return contentHost;
    }

    /// <summary>
    /// The news pane has a 40-pixel header row, with the list taking the rest of the height.
    /// </summary>
    private Border BuildNewsPane()
    {
        var newsBorder = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1)
        };
        newsBorder.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("MenuFlyoutSeparatorBackground"));

        var newsGrid = new Grid();
        newsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40, GridUnitType.Pixel) });
        newsGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // A transparent background makes the whole header hit-testable. Its children overlap in
        // one cell: the title at the left, a close button that starts hidden, and the three-dot
        // button at the right.
        var header = new Panel { Background = Brushes.Transparent };
        Grid.SetRow(header, 0);

        var newsTitle = new TextBlock { Text = "Latest Updates" };
        newsTitle.Classes.Add("clsMainTitle");
        newsTitle.Margin = new Thickness(16, 5, 0, 0);
        newsTitle.FontSize = 20;
        newsTitle.Opacity = 0.8;
        header.Children.Add(newsTitle);

        var btnClose = new Button
        {
            Height = 30,
            Margin = new Thickness(15, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = "Close",
            IsVisible = false
        };
        // A Click on the close button runs ShowHideRssCommand without passing the event args.
        Interaction.GetBehaviors(btnClose).Add(CreateCommandTrigger("Click", "ShowHideRssCommand", false));
        header.Children.Add(btnClose);

        // Shown while ShowThreeDot is true. It opens a flyout below itself, and when that flyout
        // closes, the Closed event args go to RSSMenuClosedCommand.
        var btnNewsMenu = new Button
        {
            Height = 20,
            Margin = new Thickness(0, 0, 15, 0)
        };
        btnNewsMenu.Bind(Visual.IsVisibleProperty, new Binding("ShowThreeDot"));
        btnNewsMenu.HorizontalAlignment = HorizontalAlignment.Right;
        btnNewsMenu.BorderThickness = new Thickness(0);
        btnNewsMenu.BorderBrush = Brushes.Transparent;
        btnNewsMenu.Background = Brushes.Transparent;
        btnNewsMenu.Padding = new Thickness(0);
        btnNewsMenu.Content = new Image
        {
            Source = LoadSvg("/Assets/BHThreeDotsVertical.svg"),
            Opacity = 0.45
        };

        var newsMenu = new FAMenuFlyout
        {
            Placement = PlacementMode.Bottom,
            ShowMode = FlyoutShowMode.Standard
        };
        Interaction.GetBehaviors(newsMenu).Add(CreateCommandTrigger("Closed", "RSSMenuClosedCommand", true));

        var markAllRead = new MenuFlyoutItem { Text = "Mark all as Read" };
        markAllRead.Bind(MenuFlyoutItem.CommandProperty, new Binding("MarkAllAsReadCommand"));
        newsMenu.Items.Add(markAllRead);

        var markAllUnread = new MenuFlyoutItem { Text = "Mark all as Unread" };
        markAllUnread.Bind(MenuFlyoutItem.CommandProperty, new Binding("MarkAllAsUnReadCommand"));
        newsMenu.Items.Add(markAllUnread);

        btnNewsMenu.Flyout = newsMenu;
        header.Children.Add(btnNewsMenu);

        newsGrid.Children.Add(header);

        // The error text and the list share row 1. The ScrollViewer is added later, so it draws
        // above the text.
        var connectError = new TextBlock();
        Grid.SetRow(connectError, 1);
        connectError.Bind(Visual.IsVisibleProperty, new Binding("ShowConnectError"));
        connectError.Text = "The Internet was not Connected at Launch";
        connectError.Margin = new Thickness(16, 5, 0, 0);
        connectError.FontSize = 16;
        connectError.Foreground = new ImmutableSolidColorBrush(0xFFF7DA9B);
        newsGrid.Children.Add(connectError);

        // Disabling horizontal scrolling makes the viewer give its content only the viewport
        // width, so news items fit the 400-pixel pane.
        var newsScroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Grid.SetRow(newsScroller, 1);

        // The list binds to Children of the DataContext that the pane inherits.
        // BuildNewsItemsPanel supplies the items panel and BuildNewsItemTemplate builds each item.
        var newsItems = new ItemsControl();
        newsItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Children"));
        newsItems.ItemsPanel = new FuncTemplate<Panel?>(() => BuildNewsItemsPanel());
        newsItems.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildNewsItemTemplate(item, scope));
        newsScroller.Content = newsItems;
        newsGrid.Children.Add(newsScroller);

        newsBorder.Child = newsGrid;

        return newsBorder;
    }

    /// <summary>
    /// Returns a new Border on every call, because a control can have only one parent. It shows
    /// only while PanelOpen is true, as a dark fill at 0.6 opacity. Callers add it last so it
    /// covers the siblings in its cell or span.
    /// </summary>
    private static Border CreatePanelOverlay()
    {
        var overlay = new Border();
        overlay.Bind(Visual.IsVisibleProperty, new Binding("PanelOpen"));
        overlay.Background = new ImmutableSolidColorBrush(0xFF101010);
        overlay.Opacity = 0.6;
        return overlay;
    }

    /// <summary>
    /// Every purchase button goes in column 2, row 6, and runs GoToMLPButtonCommand. Only the
    /// visibility path and the look differ: CreatePurchaseButton("Extend", "IsVisibleExtend",
    /// false) skips the filled background and white text.
    /// </summary>
    private static Button CreatePurchaseButton(string text, string visibilityPath, bool highlighted)
    {
        var button = new Button
        {
            Content = text,
            Margin = new Thickness(0),
            Height = 32,
            Padding = new Thickness(4, 2, 4, 2),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(button, 2);
        Grid.SetRow(button, 6);
        if (highlighted)
        {
            button.Background = new ImmutableSolidColorBrush(0xFFA0906A);
            button.Foreground = Brushes.White;
        }
        button.Bind(Button.CommandProperty, new Binding("GoToMLPButtonCommand"));
        button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        return button;
    }

    /// <summary>
    /// The text binds to the given path, the foreground to the shared LicenseForeground, and the
    /// label goes in column 1 of the given row.
    /// </summary>
    private static TextBlock CreateLicenseLabel(string textPath, int row)
    {
        var label = new TextBlock();
        label.Bind(TextBlock.TextProperty, new Binding(textPath));
        label.Bind(TextBlock.ForegroundProperty, new Binding("LicenseForeground"));
        label.Margin = new Thickness(10, 4, 0, 0);
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 1);
        return label;
    }

    /// <summary>
    /// Builds a trigger that fires on the named event and runs one command action bound to
    /// commandPath.
    /// </summary>
    private static EventTriggerBehavior CreateCommandTrigger(string eventName, string commandPath, bool passEventArgs)
    {
        var trigger = new EventTriggerBehavior { EventName = eventName };
        trigger.Actions.Add(CreateCommandAction(commandPath, passEventArgs));
        return trigger;
    }

    /// <summary>
    /// With passEventArgs true, the raised event's args become the command parameter. With false,
    /// the command gets no event args.
    /// </summary>
    private static InvokeCommandAction CreateCommandAction(string commandPath, bool passEventArgs)
    {
        var action = new InvokeCommandAction();
        action.Bind(InvokeCommandAction.CommandProperty, new Binding(commandPath));
        action.PassEventArgsToCommand = passEventArgs;
        return action;
    }

    /// <summary>
    /// Reads the SVG at the given path, resolved against AssetsBaseUri. Each call creates a new
    /// SvgImage.
    /// </summary>
    private static SvgImage LoadSvg(string path) =>
        new SvgImage { Source = SvgSource.Load(path, AssetsBaseUri) };

    /// <summary>
    /// Wraps a freshly loaded SVG in its own Image, so each button gets a separate control as its
    /// content.
    /// </summary>
    private static Image CreateSvgContent(string path) =>
        new Image { Source = LoadSvg(path) };

    /// <summary>
    /// Tries this view's own resource lookup first, then falls back to the application's resources.
    /// The result is used as read at build time and not re-evaluated when resources change.
    /// </summary>
    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);
}
