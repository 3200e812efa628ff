/*
 * Builds right-click menus for the section buttons of a node tree panel and keeps their wording in
 * step with which panels exist. Once the view is loaded, CreateContextFlyout reads the
 * NodeTreeViewModel from DataContext, makes one menu item per panel key wired to NewPanelCommand,
 * and hangs each item on its button's flyout. It then adds float items to ten of those flyouts and
 * labels each panel item by whether vm.NodeTrees holds its key. UpdateContextMenuItem is public,
 * reachable through the static Instance, and flips a label between Create and Show. The
 * MoreOptionMenu handlers set a flag on the item bound to whichever button opened the menu.
 */
using elvezo.Converters;
using elvezo.Model.Interface;
using elvezo.ViewModels.Tools;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Immutable;
using FluentAvalonia.UI.Controls;
using System;
using System.Collections.Generic;

namespace elvezo.Views.Tools;

public partial class NodeTreeView : UserControl
{
    private Grid _grdRoot;
    private Button _btnMoreOption;

    /// <summary>
    /// Assigned in the constructor and never cleared, so it points at whichever NodeTreeView was
    /// constructed last.
    /// </summary>
    static public NodeTreeView Instance;

    /// <summary>
    /// Maps a panel key to its Create/Show item; the same key is the CommandParameter passed to
    /// NewPanelCommand. CreateContextFlyout rebuilds it from scratch on each successful call.
    /// </summary>
    private Dictionary<string, MenuFlyoutItem> _contextMenuList = new();

    public NodeTreeView()
    {
        InitializeComponent();

        // FindControl returns null when no control of that name exists, which is why the button is
        // null-checked before Click is hooked.
        _grdRoot = this.FindControl<Grid>("grdRoot");
        _btnMoreOption = this.FindControl<Button>("btnMoreOption");
        if (_btnMoreOption != null)
        {
            _btnMoreOption.Click += _btnMoreOption_Click;
        }

        Instance = this;
    }

    // ガベージ関係で毎回削除してから作るようにしてる
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        CreateContextFlyout();
    }

    public void CreateContextFlyout()
    {
        // Without a NodeTreeViewModel, or at Standard version or below, no flyouts are built, and
        // the dictionary keeps whatever an earlier call left in it (empty on first load).
        if (this.DataContext is not NodeTreeViewModel vm) return;
        if (vm.Version <= elvezo.Model.Enum.VersionControl.Standard) return;

        // Clearing first is required because Dictionary.Add throws on a duplicate key, so a second
        // load would fail without it.
        _contextMenuList.Clear();
        _contextMenuList.Add("Imports", new MenuFlyoutItem()
        {
            Text = "Create 'Imports' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Imports",
        });
        _contextMenuList.Add("Groups", new MenuFlyoutItem()
        {
            Text = "Create 'Groups' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Groups",
        });
        _contextMenuList.Add("CloudPacks", new MenuFlyoutItem()
        {
            Text = "Create 'CloudPacks' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "CloudPacks",
        });
        _contextMenuList.Add("UCS", new MenuFlyoutItem()
        {
            Text = "Create 'UCS' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "UCS",
        });
        _contextMenuList.Add("Collections", new MenuFlyoutItem()
        {
            Text = "Create 'Collections' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Collections",
        });
        _contextMenuList.Add("FavoriteSearches", new MenuFlyoutItem()
        {
            Text = "Create 'Favorites' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "FavoriteSearches",
        });
        _contextMenuList.Add("RecentSearches", new MenuFlyoutItem()
        {
            Text = "Create 'Recents' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "RecentSearches",
        });
        _contextMenuList.Add("History", new MenuFlyoutItem()
        {
            Text = "Create 'History' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "History",
        });
        _contextMenuList.Add("Paths", new MenuFlyoutItem()
        {
            Text = "Create 'Paths' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Paths",
        });
        _contextMenuList.Add("Xfers", new MenuFlyoutItem()
        {
            Text = "Create 'Xfers' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Xfers",
        });
        _contextMenuList.Add("Wwise", new MenuFlyoutItem()
        {
            Text = "Create 'Wwise' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Wwise",
        });
        _contextMenuList.Add("Modules", new MenuFlyoutItem()
        {
            Text = "Create 'Modules' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Modules",
        });
        _contextMenuList.Add("Stores", new MenuFlyoutItem()
        {
            Text = "Create 'Stores' Tab",
            Command = vm.NewPanelCommand,
            CommandParameter = "Stores",
        });

        // Each button gets a new flyout whose ItemsSource is a List<MenuFlyoutItem>. The float
        // loop below casts ItemsSource back to that type, so these assignments must run first and
        // must stay lists.
        btnImport.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Imports"],
            }
        };
        btnGroup.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Groups"],
            }
        };
        btnCloudPack.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["CloudPacks"],
            }
        };
        btnCategory.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["UCS"],
            }
        };
        btnCollection.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Collections"],
            }
        };
        btnFavorite.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["FavoriteSearches"],
            }
        };
        btnRecent.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["RecentSearches"],
            }
        };
        btnHistory.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["History"],
            }
        };
        btnPath.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Paths"],
            }
        };
        btnXfer.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Xfers"],
            }
        };
        btnWwise.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Wwise"],
            }
        };
        btnModule.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Modules"],
            }
        };
        btnStore.ContextFlyout = new FAMenuFlyout()
        {
            ItemsSource = new List<MenuFlyoutItem>()
            {
                _contextMenuList["Stores"],
            }
        };
        // Each section's flyout also floats its panel in a window of its own (as NodeTreeView.2 lists them).
        foreach (var (button, key, name) in new (Button, string, string)[] { (btnImport, "Imports", "Import"), (btnGroup, "Groups", "Groups"),
            (btnCloudPack, "CloudPacks", "CloudPacks"), (btnCategory, "UCS", "UCS"), (btnCollection, "Collections", "Collections"),
            (btnFavorite, "FavoriteSearches", "Favorites"), (btnRecent, "RecentSearches", "Recents"), (btnHistory, "History", "History"),
            (btnPath, "Paths", "Paths"), (btnXfer, "Xfers", "Xfers") })
            ((List<MenuFlyoutItem>)((FAMenuFlyout)button.ContextFlyout).ItemsSource).Add(new MenuFlyoutItem { Text = $"Float '{name}' Panel", Command = vm.FloatPanelCommand, CommandParameter = key });
        // A key present in vm.NodeTrees gets the "Show" wording, an absent one the "Create" wording.
        foreach (var key in _contextMenuList.Keys)
        {
            // For example, with "UCS" present in NodeTrees, "Create 'UCS' Tab" becomes "Show 'UCS'
            // Tab". Float items are not in the dictionary, so their text is never changed here.
            UpdateContextMenuItem(key, vm.NodeTrees.ContainsKey(key));
        }
    }

    public void UpdateContextMenuItem(string key, bool isShow = true)
    {
        // Null or unknown keys are ignored, so calling this before any flyouts have been built
        // does nothing.
        if (key != null && _contextMenuList.ContainsKey(key))
        {
            if (isShow)
            {
                // Replace swaps only the verb, and an item that already reads Show has no "Create"
                // left to replace, so repeated calls leave the text unchanged.
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Create", "Show");
            }
            else
            {
                // For example, this turns "Show 'Paths' Tab" back into "Create 'Paths' Tab".
                _contextMenuList[key].Text = _contextMenuList[key].Text.Replace("Show", "Create");
            }
        }
    }

    #region

    private void _btnMoreOption_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void _moreOptionPanel_Closed(object? sender, EventArgs e)
    {
    }
    private void _moreOptionPanel_Opened(object? sender, EventArgs e)
    {
    }

    #endregion

    private void MoreOptionMenu_Opened(object? sender, EventArgs e)
    {
        // Opened and Closed work as a pair: IsVisibleMoreOption stays true only between them, on
        // the view model bound to the button the flyout is attached to. A sender that is not a
        // MenuFlyout on a Button with an IChildItemBase DataContext is silently ignored.
        var menu = sender as MenuFlyout;
        if (menu != null && menu.Target is Button btn)
        {
            if (btn.DataContext is IChildItemBase vm)
            {
                vm.IsVisibleMoreOption = true;
            }
        }
    }
    private void MoreOptionMenu_Closed(object? sender, EventArgs e)
    {
        // Mirrors the Opened handler and uses the same checks, so the flag is reset on the same
        // view model that Opened set.
        var menu = sender as MenuFlyout;
        if (menu != null && menu.Target is Button btn)
        {
            if (btn.DataContext is IChildItemBase vm)
            {
                vm.IsVisibleMoreOption = false;
            }
        }
    }
}
