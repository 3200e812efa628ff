/*
 * Code-behind for a view that attaches right-click flyouts to a row of panel buttons. When the
 * view loads, it reads the PeekTreeViewModel from DataContext and, only if its Version is above 1,
 * builds one "Create … Tab" item per panel key, stored in a dictionary. It also builds a flyout
 * for each button that pairs that item with a "Float … Panel" item, and both items call view-model
 * commands with the panel key as parameter. UpdateContextMenuItem later switches a stored item's
 * label between "Create" and "Show", and the first labels come from whether the view model's
 * NodeTrees already holds that key.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using FluentAvalonia.UI.Controls;
using elvezo.ViewModels.Tools;
using elvezo.Theme;
using elvezo.Model.Interface;
using System.Reflection.Metadata;

namespace elvezo.Views.Tools;

public partial class PeekTreeView : UserControl
{
    /// <summary>
    /// Resolved by name from the XAML in the constructor; FindControl yields null if no control has
    /// that name.
    /// </summary>
    Grid _grdRoot;
    Button _btnMoreOption;

    /// <summary>
    /// Keyed by panel name. The same item object also appears inside that button's flyout, so
    /// relabelling it through this dictionary changes what the flyout shows.
    /// </summary>
    Dictionary<string, MenuFlyoutItem> _contextMenuList = new Dictionary<string, MenuFlyoutItem>();

    /// <summary>
    /// Reassigned at the end of every constructor call, so it refers to the most recently created
    /// view.
    /// </summary>
    public static PeekTreeView Instance;

    public PeekTreeView()
    {
        InitializeComponent();

        // The XAML's root grid.
        _grdRoot = this.FindControl<Grid>("grdRoot");
        _btnMoreOption = this.FindControl<Button>("btnMoreOption");
        // The handler is attached only when the named button exists in the XAML.
        if (_btnMoreOption != null)
        {
            _btnMoreOption.Click += _btnMoreOption_Click;
        }

        Instance = this;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Runs at load time rather than in the constructor; if DataContext is not yet a
        // PeekTreeViewModel, CreateContextFlyout builds nothing.
        CreateContextFlyout();
    }


    
    /// <summary>
    /// 設定パネル内のNodeTitleのContextFlyoutとMoreButton（またはContextMenu）を作成
    /// </summary>
    public void CreateContextFlyout()
    {
        var dtx = this.DataContext as PeekTreeViewModel;

        // Any other DataContext type leaves the buttons without flyouts and the dictionary
        // untouched.
        if (dtx == null) return;
        // Version is compared as an int; values of 1 or lower skip all flyout creation.
        if ((int)dtx.Version <= 1) return;

        //MoreMenu（設定パネル）内のNodeTitle用ContextMenuを作成
        _contextMenuList.Clear();

        // The dictionary is cleared just above, so calling this method again rebuilds it; without
        // the clear, Add would throw ArgumentException on the duplicate key. Every label starts
        // with "Create", and each CommandParameter equals its dictionary key.
        _contextMenuList.Add("Imports", new MenuFlyoutItem() { Text = $"Create 'Imports' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Imports" });
        _contextMenuList.Add("Groups", new MenuFlyoutItem() { Text = $"Create 'Groups' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Groups" });
        _contextMenuList.Add("CloudPacks", new MenuFlyoutItem() { Text = $"Create 'CloudPacks' Tab", Command = dtx.NewPanelCommand, CommandParameter = "CloudPacks" });
        _contextMenuList.Add("UCS", new MenuFlyoutItem() { Text = $"Create 'UCS' Tab", Command = dtx.NewPanelCommand, CommandParameter = "UCS" });
        _contextMenuList.Add("Collections", new MenuFlyoutItem() { Text = $"Create 'Collections' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Collections" });
        // The key and parameter are "FavoriteSearches" while the label says "Favorites"; the key,
        // not the text, is what the commands receive and what NodeTrees is checked against.
        _contextMenuList.Add("FavoriteSearches", new MenuFlyoutItem() { Text = $"Create 'Favorites' Tab", Command = dtx.NewPanelCommand, CommandParameter = "FavoriteSearches" });
        _contextMenuList.Add("RecentSearches", new MenuFlyoutItem() { Text = $"Create 'Recents' Tab", Command = dtx.NewPanelCommand, CommandParameter = "RecentSearches" });
        _contextMenuList.Add("History", new MenuFlyoutItem() { Text = $"Create 'History' Tab", Command = dtx.NewPanelCommand, CommandParameter = "History" });
        _contextMenuList.Add("Paths", new MenuFlyoutItem() { Text = $"Create 'Paths' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Paths" });
        _contextMenuList.Add("Xfers", new MenuFlyoutItem() { Text = $"Create 'Xfers' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Xfers" });
        _contextMenuList.Add("Wwise", new MenuFlyoutItem() { Text = $"Create 'Wwise' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Wwise" });
        _contextMenuList.Add("Modules", new MenuFlyoutItem() { Text = $"Create 'Modules' Tab", Command = dtx.NewPanelCommand, CommandParameter = "Modules" });


        //3.x ボタンにContextMenuを付与

        FAMenuFlyout menuImport = new FAMenuFlyout();
        // Each flyout holds the shared dictionary item plus a new Float item that is not stored
        // anywhere, so UpdateContextMenuItem never relabels the Float items.
        menuImport.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Imports"],
            new MenuFlyoutItem() { Text = $"Float 'Import' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Imports" }
        };
        // btnImport and the other buttons below are named XAML controls; a rebuild replaces their
        // ContextFlyout with a new flyout each time.
        btnImport.ContextFlyout = menuImport;


        FAMenuFlyout menuGroups = new FAMenuFlyout();
        menuGroups.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Groups"],
            new MenuFlyoutItem() { Text = $"Float 'Groups' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Groups" }
        };
        btnGroup.ContextFlyout = menuGroups;


        FAMenuFlyout menuCloudPacks = new FAMenuFlyout();
        menuCloudPacks.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["CloudPacks"],
            new MenuFlyoutItem() { Text = $"Float 'CloudPacks' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "CloudPacks" }
        };
        btnCloudPack.ContextFlyout = menuCloudPacks;


        // The "UCS" key is attached to btnCategory through a flyout named menuCategories.
        FAMenuFlyout menuCategories = new FAMenuFlyout();
        menuCategories.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["UCS"],
            new MenuFlyoutItem() { Text = $"Float 'UCS' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "UCS" }
        };
        btnCategory.ContextFlyout = menuCategories;


        FAMenuFlyout menuCollections = new FAMenuFlyout();
        menuCollections.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Collections"],
            new MenuFlyoutItem() { Text = $"Float 'Collections' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Collections" }
        };
        btnCollection.ContextFlyout = menuCollections;


        FAMenuFlyout menuFavorites = new FAMenuFlyout();
        menuFavorites.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["FavoriteSearches"],
            new MenuFlyoutItem() { Text = $"Float 'Favorites' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "FavoriteSearches" }
        };
        btnFavorite.ContextFlyout = menuFavorites;


        FAMenuFlyout menuRecents = new FAMenuFlyout();
        menuRecents.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["RecentSearches"],
            new MenuFlyoutItem() { Text = $"Float 'Recents' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "RecentSearches" }
        };
        btnRecent.ContextFlyout = menuRecents;


        FAMenuFlyout menuHistory = new FAMenuFlyout();
        menuHistory.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["History"],
            new MenuFlyoutItem() { Text = $"Float 'History' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "History" }
        };
        btnHistory.ContextFlyout = menuHistory;


        FAMenuFlyout menuPaths = new FAMenuFlyout();
        menuPaths.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Paths"],
            new MenuFlyoutItem() { Text = $"Float 'Paths' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Paths" }
        };
        btnPath.ContextFlyout = menuPaths;


        FAMenuFlyout menuXfers = new FAMenuFlyout();
        menuXfers.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Xfers"],
            new MenuFlyoutItem() { Text = $"Float 'Xfers' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Xfers" }
        };
        btnXfer.ContextFlyout = menuXfers;


        FAMenuFlyout menuWwise = new FAMenuFlyout();
        menuWwise.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Wwise"],
            new MenuFlyoutItem() { Text = $"Float 'Wwise' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Wwise" }
        };
        btnWwise.ContextFlyout = menuWwise;


        FAMenuFlyout menuModules = new FAMenuFlyout();
        menuModules.ItemsSource = new List<MenuFlyoutItem>
        {
            _contextMenuList["Modules"],
            new MenuFlyoutItem() { Text = $"Float 'Modules' Panel", Command = dtx.FloatPanelCommand, CommandParameter = "Modules" }
        };
        btnModule.ContextFlyout = menuModules;



        // Sets the first labels. For example, if NodeTrees contains "Paths", "Create 'Paths' Tab"
        // becomes "Show 'Paths' Tab"; otherwise the label contains no "Show", so replacing "Show"
        // with "Create" leaves it unchanged.
        foreach (var key in _contextMenuList.Keys)
        {
            UpdateContextMenuItem(key, dtx.NodeTrees.ContainsKey(key));
        }
    }

    /// <summary>
    /// Unknown keys are ignored. The label is switched by plain string replacement, so repeating
    /// the same isShow value has no further effect: a "Show …" label holds no "Create" to replace.
    /// isShow defaults to true.
    /// </summary>
    public void UpdateContextMenuItem(string key, bool isShow = true)
    {
        if (_contextMenuList.ContainsKey(key))
        {
            // Replace changes every occurrence, and the generated labels contain the word "Create"
            // only once.
            if (isShow)
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Create", "Show");
            else
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Show", "Create");
        }
    }



    private void _btnMoreOption_Click(object sender, RoutedEventArgs e)
    {

    }



    private void _moreOptionPanel_Closed(object sender, EventArgs e)
    {

    }


    private void _moreOptionPanel_Opened(object? sender, EventArgs e)
    {

    }


    /// <summary>
    /// Walks from the opened flyout to the Button it was shown for, then to that button's
    /// DataContext as IChildItemBase, and sets IsVisibleMoreOption to true. It does nothing if the
    /// sender is not a MenuFlyout or the target is not a Button.
    /// </summary>
    private void MoreOptionMenu_Opened(object sender, EventArgs e)
    {
        var mnu = sender as MenuFlyout;
        if (mnu != null)
        {
            var btn = mnu.Target as Button;
            if (btn != null)
            {
                var bakvm = btn.DataContext as IChildItemBase;
                bakvm.IsVisibleMoreOption = true;
            }
        }
    }


    /// <summary>
    /// Follows the same chain from the closed flyout to its target Button and that button's
    /// DataContext, as the Opened handler does.
    /// </summary>
    private void MoreOptionMenu_Closed(object sender, EventArgs e)
    {
        var mnu = sender as MenuFlyout;
        if (mnu != null)
        {
            var btn = mnu.Target as Button;
            if (btn != null)
            {
                var bakvm = btn.DataContext as IChildItemBase;
            }
        }
    }

}
