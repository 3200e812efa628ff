/*
 * Builds a right-click flyout for each of twelve toolbar buttons, but only when the view model's
 * version is above STANDARD. Each flyout offers to create or show a tab and to float a panel for
 * one node tree kind. The constructor looks up named controls, hooks the more-option button and
 * publishes the view through a static field. OnLoaded then calls CreateContextFlyout, which needs
 * DataContext to already hold a NodeTreeViewModel. The create/show items are kept in a dictionary
 * by key so UpdateContextMenuItem can later retitle them in place, while the MoreOptionMenu
 * handlers toggle IsVisibleMoreOption on the item bound to a flyout's target button.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using FluentAvalonia.UI.Controls;
using elvezo.ViewModels;
using elvezo.ViewModels.Tools;
using elvezo.Views.NodeTree;

namespace elvezo.Views.Tools;

public partial class NodeTreeView : UserControl
{
    #region [Variables]
    private Grid _grdRoot;
    private Button _btnMoreOption;

    /// <summary>
    /// Holds the most recently constructed view, so other code can reach it without a reference;
    /// each new construction replaces the previous value.
    /// </summary>
    public static NodeTreeView Instance;
    /// <summary>
    /// Maps a panel key to its create/show item, with keys equal to the CommandParameter strings
    /// and to the NodeTrees keys checked at the end of CreateContextFlyout. The same item objects
    /// sit inside the flyouts, so retitling an entry here changes the visible menu text.
    /// </summary>
    private Dictionary<string, MenuFlyoutItem> _contextMenuList = new();
    #endregion
    public NodeTreeView()
    {
        InitializeComponent();

        // FindControl yields null when no control has that name; only the button result is
        // null-checked before use.
        _grdRoot = this.FindControl<Grid>("grdRoot");
        _btnMoreOption = this.FindControl<Button>("btnMoreOption");
        if (_btnMoreOption != null) _btnMoreOption.Click += _btnMoreOption_Click;
        // Assigned last, so Instance is set only after the controls have been looked up.
        Instance = this;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Building the flyouts here rather than in the constructor lets DataContext be assigned
        // first; if it is still not a NodeTreeViewModel, nothing is built.
        CreateContextFlyout();
    }

    public void CreateContextFlyout()
    {
        NodeTreeViewModel vm = DataContext as NodeTreeViewModel;
        if (vm == null) return;

        // Versions at or below STANDARD return here, leaving whatever ContextFlyout values the
        // buttons already had.
        if (vm.Version <= VersionGroup.STANDARD) return;

        // Clearing first lets this method run more than once without Add throwing
        // ArgumentException on a duplicate key.
        _contextMenuList.Clear();


        // Every entry starts with "Create" wording; the loop at the end switches it to "Show"
        // where that tree already exists.
        _contextMenuList.Add("Imports", new MenuFlyoutItem() { Text = "Create 'Imports' Tab", Command = vm.NewPanelCommand, CommandParameter = "Imports"});
        _contextMenuList.Add("Groups", new MenuFlyoutItem() { Text = "Create 'Groups' Tab", Command = vm.NewPanelCommand, CommandParameter = "Groups" });
        _contextMenuList.Add("CloudPacks", new MenuFlyoutItem() { Text = "Create 'CloudPacks' Tab", Command = vm.NewPanelCommand, CommandParameter = "CloudPacks" });
        _contextMenuList.Add("UCS", new MenuFlyoutItem() { Text = "Create 'UCS' Tab", Command = vm.NewPanelCommand, CommandParameter = "UCS" });
        _contextMenuList.Add("Collections", new MenuFlyoutItem() { Text = "Create 'Collections' Tab", Command = vm.NewPanelCommand, CommandParameter = "Collections" });
        _contextMenuList.Add("FavoriteSearches", new MenuFlyoutItem() { Text = "Create 'Favorites' Tab", Command = vm.NewPanelCommand, CommandParameter = "FavoriteSearches" });
        _contextMenuList.Add("RecentSearches", new MenuFlyoutItem() { Text = "Create 'Recents' Tab", Command = vm.NewPanelCommand, CommandParameter = "RecentSearches" });
        _contextMenuList.Add("History", new MenuFlyoutItem() { Text = "Create 'History' Tab", Command = vm.NewPanelCommand, CommandParameter = "History" });
        _contextMenuList.Add("Paths", new MenuFlyoutItem() { Text = "Create 'Paths' Tab", Command = vm.NewPanelCommand, CommandParameter = "Paths" });
        _contextMenuList.Add("Xfers", new MenuFlyoutItem() { Text = "Create 'Xfers' Tab", Command = vm.NewPanelCommand, CommandParameter = "Xfers" });
        _contextMenuList.Add("Wwise", new MenuFlyoutItem() { Text = "Create 'Wwise' Tab", Command = vm.NewPanelCommand, CommandParameter = "Wwise" });
        _contextMenuList.Add("Modules", new MenuFlyoutItem() { Text = "Create 'Modules' Tab", Command = vm.NewPanelCommand, CommandParameter = "Modules" });

        // Each flyout pairs the shared create/show item with a newly made float item, which passes
        // the same key to FloatPanelCommand.
        FAMenuFlyout flyout_0 = new FAMenuFlyout();
        flyout_0.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Imports"],
            new MenuFlyoutItem() { Text = "Float 'Import' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Imports"},
        };
        btnImport.ContextFlyout = flyout_0;

        FAMenuFlyout flyout_1 = new FAMenuFlyout();
        flyout_1.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Groups"],
            new MenuFlyoutItem() { Text = "Float 'Groups' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Groups"},
        };
        btnGroup.ContextFlyout = flyout_1;

        FAMenuFlyout flyout_2 = new FAMenuFlyout();
        flyout_2.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["CloudPacks"],
            new MenuFlyoutItem() { Text = "Float 'CloudPacks' Panel", Command = vm.FloatPanelCommand, CommandParameter = "CloudPacks"},
        };
        btnCloudPack.ContextFlyout = flyout_2;

        FAMenuFlyout flyout_3 = new FAMenuFlyout();
        flyout_3.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["UCS"],
            new MenuFlyoutItem() { Text = "Float 'UCS' Panel", Command = vm.FloatPanelCommand, CommandParameter = "UCS"},
        };
        // Button names do not always match the keys, for example btnCategory carries the "UCS"
        // entries.
        btnCategory.ContextFlyout = flyout_3;

        FAMenuFlyout flyout_4 = new FAMenuFlyout();
        flyout_4.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Collections"],
            new MenuFlyoutItem() { Text = "Float 'Collections' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Collections"},
        };
        btnCollection.ContextFlyout = flyout_4;

        FAMenuFlyout flyout_5 = new FAMenuFlyout();
        flyout_5.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["FavoriteSearches"],
            new MenuFlyoutItem() { Text = "Float 'Favorites' Panel", Command = vm.FloatPanelCommand, CommandParameter = "FavoriteSearches"},
        };
        btnFavorite.ContextFlyout = flyout_5;

        FAMenuFlyout flyout_6 = new FAMenuFlyout();
        flyout_6.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["RecentSearches"],
            new MenuFlyoutItem() { Text = "Float 'Recents' Panel", Command = vm.FloatPanelCommand, CommandParameter = "RecentSearches"},
        };
        // btnRecent uses the "RecentSearches" key, while its menu text says "Recents".
        btnRecent.ContextFlyout = flyout_6;

        FAMenuFlyout flyout_7 = new FAMenuFlyout();
        flyout_7.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["History"],
            new MenuFlyoutItem() { Text = "Float 'History' Panel", Command = vm.FloatPanelCommand, CommandParameter = "History"},
        };
        btnHistory.ContextFlyout = flyout_7;

        FAMenuFlyout flyout_8 = new FAMenuFlyout();
        flyout_8.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Paths"],
            new MenuFlyoutItem() { Text = "Float 'Paths' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Paths"},
        };
        btnPath.ContextFlyout = flyout_8;

        FAMenuFlyout flyout_9 = new FAMenuFlyout();
        flyout_9.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Xfers"],
            new MenuFlyoutItem() { Text = "Float 'Xfers' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Xfers"},
        };
        btnXfer.ContextFlyout = flyout_9;

        FAMenuFlyout flyout_10 = new FAMenuFlyout();
        flyout_10.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Wwise"],
            new MenuFlyoutItem() { Text = "Float 'Wwise' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Wwise"},
        };
        btnWwise.ContextFlyout = flyout_10;

        FAMenuFlyout flyout_11 = new FAMenuFlyout();
        flyout_11.ItemsSource = new List<MenuFlyoutItem>()
        {
            _contextMenuList["Modules"],
            new MenuFlyoutItem() { Text = "Float 'Modules' Panel", Command = vm.FloatPanelCommand, CommandParameter = "Modules"},
        };
        btnModule.ContextFlyout = flyout_11;

        // Example: if NodeTrees contains only "Groups", that entry becomes "Show 'Groups' Tab" and
        // the other eleven keep their "Create" text.
        foreach (string key in _contextMenuList.Keys)
        {
            UpdateContextMenuItem(key, vm.NodeTrees.ContainsKey(key));
        }
    }

    /// <summary>
    /// Retitles by plain substring replacement, and isShow defaults to true. An unknown key is
    /// ignored without error. Replacing a word that is absent leaves the text unchanged, so
    /// repeated calls with the same flag are harmless.
    /// </summary>
    public void UpdateContextMenuItem(string key, bool isShow = true)
    {
        if (_contextMenuList.ContainsKey(key))
        {
            if (isShow)
            {
                // Replace changes every occurrence, which here means the single leading "Create"
                // in each entry.
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Create", "Show");
            }
            else
            {
                // Turns "Show 'X' Tab" back into "Create 'X' Tab" when the matching tree is
                // absent.
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Show", "Create");
            }
        }
    }

    private void _btnMoreOption_Click(object sender, RoutedEventArgs e)
    {

    }
    private void _moreOptionPanel_Closed(object sender, EventArgs e)
    {
    }

    private void _moreOptionPanel_Opened(object sender, EventArgs e)
    {

    }

    private void MoreOptionMenu_Opened(object sender, EventArgs e)
    {
        // Only a MenuFlyout sender is handled; any other sender type is ignored.
        MenuFlyout flyout = sender as MenuFlyout;
        if (flyout != null)
        {
            // The item is found through the button the flyout was opened on, not through the
            // flyout itself.
            Button btn = flyout.Target as Button;
            if (btn != null)
            {
                // The item comes from the button's DataContext; other contexts are ignored.
                elvezo.Model.Interface.IChildItemBase item = btn.DataContext as elvezo.Model.Interface.IChildItemBase;
                if (item != null)
                    item.IsVisibleMoreOption = true;
            }
        }
    }
    private void MoreOptionMenu_Closed(object sender, EventArgs e)
    {
        // Mirrors MoreOptionMenu_Opened, taking the same path from the flyout to its target button
        // and then to that button's bound item.
        MenuFlyout flyout = sender as MenuFlyout;
        if (flyout != null)
        {
            Button btn = flyout.Target as Button;
            if (btn != null)
            {
                elvezo.Model.Interface.IChildItemBase item = btn.DataContext as elvezo.Model.Interface.IChildItemBase;
                // Setting the flag back to false hides the more-option element once the menu
                // closes, so an Opened/Closed pair leaves the item as it was.
                if (item != null)
                    item.IsVisibleMoreOption = false;
            }
        }
    }
}
