/*
 * Builds the options screen: a navigation pane listing settings pages and a frame that shows the
 * chosen page. The constructor wires the pane events and fills the menu according to the product
 * edition and licence. It then restores whether the pane was closed and, 300 ms later, opens the
 * tab saved from the last session, sending some tabs to General on lower editions. Choosing a menu
 * item navigates the frame and records the tab in the shared options, and every frame navigation
 * selects the matching menu item and copies its label into the header. GetTypeFrom and GetEnumFrom
 * translate between saved tab values and page types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reactive.Concurrency;
using System.Threading;
using System.Timers;
using Avalonia.Controls;
using FluentAvalonia.UI.Controls;
using elvezo.Models;
using elvezo.Models.Options;
using elvezo.Views.Options;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Media.Animation;
using FluentAvalonia.UI.Navigation;
using Avalonia.Platform;
using Avalonia.Media;
using elvezo.Model.Enum;
using elvezo.ViewModels;
using elvezo.License;

namespace elvezo.Views.Documents;

public partial class OptionsView : UserControl
{
    /// <summary>
    /// One transition object is reused for every navigation in this view, so all page changes slide
    /// in from the top.
    /// </summary>
    private readonly FluentAvalonia.UI.Media.Animation.SlideNavigationTransitionInfo _anim = new()
    {
        Effect = FluentAvalonia.UI.Media.Animation.SlideNavigationTransitionEffect.FromTop,
    };
    /// <summary>
    /// Each constructor call overwrites this, so it refers to the most recently created options
    /// view.
    /// </summary>
    public static OptionsView Instance;
    private NavigationView _navView;
    private Frame _frame;
    /// <summary>
    /// Public, and replaced by a new item on every menu build, so a reference taken before
    /// RefreshNavigationMenuItems points to an item that is no longer in the menu.
    /// </summary>
    public NavigationViewItem TargetAppItem;
    private PathIconSource _pathIconTarget;
    public OptionsView()
    {
        // InitializeComponent has to run first because the Find calls below look up the named
        // controls it creates. Both lookups are null-checked, so a missing control leaves that
        // part unwired instead of throwing.
        InitializeComponent();
        Instance = this;
        // The MainOption object is captured once here, but the timer callback reads
        // LastOpenedOptionTab only when it runs, so it sees the value at that moment rather than
        // at construction.
        var option = elvezoOptions.Instance.MainOption;
        _navView = this.Find<NavigationView>("NavView");
        if (_navView != null)
        {
            // The handlers are attached before the menu is filled and before the saved pane state
            // is applied.
            _navView.BackRequested += NavView_BackRequested;
            _navView.ItemInvoked += NavView_ItemInvoked;
            _navView.SelectionChanged += NavView_SelChanged;
            _navView.PaneClosed += NavView_PaneClosed;
            _navView.PaneOpened += NavView_PaneOpened;
            AddNavigationViewMenuItems();
            // Reads the flag that NavView_PaneOpened and NavView_PaneClosed persist. Only closing
            // is applied here; when the flag is false the pane keeps the state the NavigationView
            // starts with.
            if (elvezoOptions.Instance.MainOption.IsPaneClosedInOptionView) _navView.IsPaneOpen = false;
        }

        _frame = this.Find<Frame>("FrameView");
        if (_frame != null)
        {
            // With the stack disabled, the frame keeps no history of visited pages, so switching
            // between tabs does not pile up back entries.
            _frame.IsNavigationStackEnabled = false;
            // OnFrameNavigated keeps the menu selection in step with whatever page the frame
            // shows, including pages opened by OptionNavigate and by the startup timer.
            _frame.Navigated += OnFrameNavigated;
            // One-shot timer: AutoReset false makes it fire once, 300 ms after it is started at
            // the end of this block, to open the saved tab.
            var t = new System.Timers.Timer
            {
                AutoReset = false,
                Interval = 300,
            };
            t.Elapsed += (ss, ee) =>
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the navigation is
                // scheduled onto the UI thread through ReactiveUI's main-thread scheduler before
                // the frame is touched.
                ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
                {
                    // A saved General tab opens directly on every edition.
                    if (option.LastOpenedOptionTab == OptionTabs.General)
                    {
                        _frame.Navigate(typeof(GeneralOptionView), null, _anim);
                        return;
                    }
                    else if (MainWindowViewModel.Instance.Version <= VersionControl.Standard)
                    {
                        // At or below Standard, a saved ReMapping, Personalize or Thesaurus tab
                        // opens General instead, and any other saved tab opens its own page
                        // through GetTypeFrom. The <=, == and > checks on Version depend on the
                        // numeric order of the VersionControl members.
                        if (option.LastOpenedOptionTab == OptionTabs.ReMapping
                            || option.LastOpenedOptionTab == OptionTabs.Personalize
                            || option.LastOpenedOptionTab == OptionTabs.Thesaurus)
                        {
                            _frame.Navigate(typeof(GeneralOptionView), null, _anim);
                            return;
                        }
                        else _frame.Navigate(GetTypeFrom(option.LastOpenedOptionTab), null, _anim);
                    }
                    else if (MainWindowViewModel.Instance.Version == VersionControl.Professional)
                    {
                        // On Professional only a saved Thesaurus tab falls back to General; any
                        // other edition opens the saved tab unchanged. Example: a saved Thesaurus
                        // tab opens General on Standard and on Professional, and
                        // ThesaurusOptionView on Extended.
                        if(option.LastOpenedOptionTab == OptionTabs.Thesaurus)
                        {
                            _frame.Navigate(typeof(GeneralOptionView), null, _anim);
                            return;
                        }
                        else _frame.Navigate(GetTypeFrom(option.LastOpenedOptionTab), null, _anim);
                    }
                    else _frame.Navigate(GetTypeFrom(option.LastOpenedOptionTab), null, _anim);
                });
                return;
            };
            t.Start();
        }
    }

    /// <summary>
    /// NavView_PaneOpened and NavView_PaneClosed write the pane state into the shared options, and
    /// the constructor reads it back for the next view.
    /// </summary>
    private void NavView_PaneOpened(NavigationView sender, EventArgs args)
    {
        elvezoOptions.Instance.MainOption.IsPaneClosedInOptionView = false;
    }

    private void NavView_PaneClosed(NavigationView sender, EventArgs args)
    {
        elvezoOptions.Instance.MainOption.IsPaneClosedInOptionView = true;
    }

    /// <summary>
    /// Unlike a menu click, this does not update LastOpenedOptionTab, so a page opened this way is
    /// not reopened next time. The menu selection still follows through OnFrameNavigated.
    /// </summary>
    public void OptionNavigate(Type type)
    {
        _frame.Navigate(type, null, _anim);
    }

    private void NavView_SelChanged(object sender, NavigationViewSelectionChangedEventArgs e)
    {

    }

    private void OnFrameNavigated(object sender, NavigationEventArgs e)
    {
        // Get the corresponding NavigationViewItem based on e.SourcePageType and
        // update the selected item
        var nvi = GetNVIFromPageSourceType(_navView.MenuItemsSource, e.SourcePageType);
        // If the page type has no menu item, for example a tab left out for the current edition or
        // licence, the selection and the header stay as they were.
        if (nvi != null)
        {
            _navView.SelectedItem = nvi;
            // The header text is taken from the item's Content, so opening GeneralOptionView shows
            // "General".
            _navView.AlwaysShowHeader = false;
            _navView.Header = nvi.Content;
        }
    }

    /// <summary>
    /// Depth-first search that returns the first item whose Tag equals the page type, or null when
    /// none does.
    /// </summary>
    private NavigationViewItem GetNVIFromPageSourceType(IEnumerable items, Type t)
    {
        foreach (var obj in items)
        {
            if (obj is not NavigationViewItem nvi)
                continue;

            // Check for child items in case it's a group
            if (nvi.MenuItems != null && nvi.MenuItemsSource.Count() > 0)
            {
                // A group that has children is matched only through those children. If none of
                // them matches, the loop moves on without testing the group's own Tag.
                var n = GetNVIFromPageSourceType(nvi.MenuItemsSource, t);
                if (n == null)
                    continue;

                return n;
            }

            // Tags are compared by exact Type equality, so a subclass of a page does not match the
            // item tagged with its base type.
            if (nvi.Tag is Type type && type == t)
            {
                return nvi;
            }
        }

        return null;
    }

    /// <summary>
    /// Rebuilds the menu from scratch so that it reflects the current edition and licence. Before
    /// the NavigationView has been found it does nothing.
    /// </summary>
    public void RefreshNavigationMenuItems()
    {
        if (_navView == null) return;

        AddNavigationViewMenuItems();
    }

    /// <summary>
    /// Creates every item in display order in a new list and replaces MenuItemsSource at the end,
    /// so each call discards the previous items. _navView must be non-null, and both callers check
    /// this.
    /// </summary>
    private void AddNavigationViewMenuItems()
    {
        List<NavigationViewItemBase>
            items = new List<NavigationViewItemBase>();

        // Each built-in icon is a vector path parsed from inline path markup into a
        // PathIconSource. The items near the end load SVG assets through GetSvgIconSource instead.
        var svgMetadata = Avalonia.Media.Geometry.Parse("M64,126c34.2,0,62-27.8,62-62S98.2,2,64,2S2,29.8,2,64S29.8,126,64,126z M16,88.7l25.2-0.2c2.8,10.1,7.5,19.9,13.9,28.7   C38,114.4,23.7,103.5,16,88.7z M47.6,47H79c2.3,11,2.3,22.3,0.2,33.3l-31.6,0.2C45.3,69.4,45.3,58,47.6,47z M63.3,114.9   c-6.3-8.1-10.9-17-13.7-26.4l27.5-0.2C74.2,97.7,69.6,106.7,63.3,114.9z M71.3,117.5c6.6-9,11.3-18.9,14.1-29.3l26.9-0.2   C104.5,103.7,89.3,115,71.3,117.5z M118,64c0,5.6-0.9,11-2.4,16l-28.3,0.2c2-11,1.9-22.2-0.2-33.2h28.1C117,52.3,118,58.1,118,64z    M111.8,39H85.2c-2.9-10-7.5-19.7-13.9-28.5C89,12.9,103.9,23.8,111.8,39z M76.9,39H49.7c2.9-9.2,7.4-17.9,13.6-25.9   C69.5,21.1,74,29.8,76.9,39z M55.1,10.8C48.8,19.5,44.2,29,41.4,39H16.2C23.9,24.3,38.1,13.6,55.1,10.8z M39.5,47   c-2.1,11.1-2.1,22.4-0.1,33.5l-26.7,0.2C10.9,75.4,10,69.8,10,64c0-5.9,1-11.7,2.8-17H39.5z");

        // Every item stores its page class in Tag. NavView_ItemInvoked navigates to that type and
        // GetNVIFromPageSourceType matches on it, so Tag must be the exact page class.
        NavigationViewItem itemGeneral = new NavigationViewItem
        {
            Content = "General",
            IconSource = new PathIconSource { Data = svgMetadata },
            Tag = typeof(GeneralOptionView),
            Opacity = 0.8,
        };
        items.Add(itemGeneral);

        var svgMetadata3 = Avalonia.Media.Geometry.Parse("M19.05,29.91A2.63,2.63,0,0,1,16.52,28l-3.28-12L11,23.19a2.63,2.63,0,0,1-4.91.28L4.66,20.31,3.6,22.42A1.91,1.91,0,1,1,.18,20.71l2.19-4.38a2.63,2.63,0,0,1,4.75.11L8.27,19l2.54-8.12a2.61,2.61,0,0,1,2.51-1.84h.05A2.61,2.61,0,0,1,15.85,11L19,22.47,22.43,8.1a2.63,2.63,0,0,1,5-.31l2,5.46a1.91,1.91,0,1,1-3.58,1.34l-.68-1.8L21.61,27.9a2.63,2.63,0,0,1-2.51,2Z");

        NavigationViewItem itemTransfers = new NavigationViewItem
        {
            Content = "Transfers",
            IconSource = new PathIconSource { Data = svgMetadata3 },
            Tag = typeof(TransfersOptionView),
            Opacity = 0.8,
        };
        items.Add(itemTransfers);

        // Kept in a field as well as being used as the icon of TargetAppItem.
        _pathIconTarget = new FluentAvalonia.UI.Controls.PathIconSource
        {
            Data = Avalonia.Media.Geometry.Parse(
                "M91.71,42.44h-9.74c-1.84-16.57-15.05-29.67-31.51-31.51V1.19c0-.65-.54-1.19-1.19-1.19h-5.63c-.65,0-1.19,.54-1.19,1.19V10.94c-16.57,1.84-29.67,14.94-31.51,31.51H1.19c-.65,0-1.19,.54-1.19,1.19v5.63c0,.65,.54,1.19,1.19,1.19H10.94c1.84,16.57,14.94,29.67,31.51,31.51v9.74c0,.65,.54,1.19,1.19,1.19h5.63c.65,0,1.19-.54,1.19-1.19v-9.74c16.46-1.84,29.67-14.94,31.51-31.51h9.74c.65,0,1.19-.54,1.19-1.19v-5.63c0-.65-.54-1.19-1.19-1.19Zm-45.26,32.05c-15.48,0-28.04-12.56-28.04-28.04s12.56-28.04,28.04-28.04,28.04,12.56,28.04,28.04-12.56,28.04-28.04,28.04Zm0-44.61c9.1,0,16.57,7.47,16.57,16.57s-7.47,16.57-16.57,16.57-16.57-7.47-16.57-16.57,7.47-16.57,16.57-16.57Z"),
        };

        TargetAppItem = new NavigationViewItem
        {
            Content = "Target Apps",
            IconSource = _pathIconTarget,
            Tag = typeof(TargetAppsOptionView),
            Opacity = 0.8,
        };

        items.Add(TargetAppItem);

        var svgMetadata4 = Avalonia.Media.Geometry.Parse("M21.36,10.8c0,1.87-.73,3.68-2.04,5.01-.35,.35-.91,.34-1.26-.01-.34-.34-.34-.89-.01-1.24,2.03-2.09,2.03-5.43,0-7.52-.34-.36-.32-.93,.04-1.27,.35-.33,.89-.33,1.24,.01,1.31,1.34,2.04,3.14,2.04,5.01Zm-.28-8.71c-.36-.33-.93-.31-1.26,.06-.33,.36-.31,.91,.04,1.25,4.07,3.68,4.4,9.98,.74,14.07-.23,.26-.48,.51-.74,.74-.35,.35-.36,.91-.01,1.27,.33,.34,.87,.36,1.23,.04,4.78-4.35,5.150-11.78,.82-16.59-.26-.29-.53-.56-.82-.83h0Zm-5.06-.31V19.82c-.01,1-.82,1.79-1.81,1.78-.35,0-.7-.11-.99-.31l-7.27-5.12H2.67c-1.47,0-2.67-1.2-2.67-2.69v-5.37c0-1.48,1.2-2.69,2.67-2.69h3.28L13.22,.31c.82-.56,1.93-.35,2.49,.47,.2,.29,.31,.64,.31,.99ZM5.34,7.22H2.67c-.49,0-.89,.4-.89,.9v5.37c0,.49,.4,.9,.89,.9h2.67V7.22Zm8.91,12.61V1.78L7.12,6.79V14.81l7.12,5.01h0Z".Replace("5.150-", "5.15-"));

        var itemAudioEngine = new NavigationViewItem
        {
            Content = "Audio Engine",
            IconSource = new PathIconSource { Data = svgMetadata4 },
            Tag = typeof(AudioOptionView),
            Opacity = 0.8,
        };
        items.Add(itemAudioEngine);

        var svgWavefor = Avalonia.Media.Geometry.Parse("M0,9H1.14c.63,0,1.41-.47,1.77-1.07l1.01-2.7c.35-.59,.86-.56,1.14,.08l2.39,8.37c.28,.63,.7,.62,.93-.03L12.07,1.23c.23-.65,.59-.64,.8,.02l4.91,15.49c.21,.66,.58,.67,.83,.03l2.52-6.61c.25-.65,.95-1.17,1.58-1.17h1.14");

        NavigationViewItem itemWaveform = new NavigationViewItem
        {
            Content = "Waveform",
            IconSource = new PathIconSource { Data = svgWavefor },
            Tag = typeof(WaveformOptionView),
            Opacity = 0.8,
        };
        items.Add(itemWaveform);

        var svgMetadata6 = Avalonia.Media.Geometry.Parse("M8,7c3.9,0,8-1.1,8-3.5S11.9,0,8,0,0,1.1,0,3.5v.2H0V14.5c0,2.4,4.1,3.5,8,3.5v-2c-3.8,0-5.9-1.1-6-1.5v-3c1.6,.7,3.8,1.1,6,1.1v-2c-3.8,0-5.9-1.1-6-1.5v-3.2c1.6,.8,3.8,1.1,6,1.1Zm0-5c3.8,0,5.9,1.1,6,1.5-.1,.4-2.2,1.5-6,1.5S2.1,3.9,2,3.5c.1-.4,2.2-1.5,6-1.5Zm10.86,11c-.5-.1-.9-.5-1.1-1h0c-.2-.5-.2-1,.1-1.5l.4-.6-1-1-.7,.3c-.5,.3-1,.3-1.5,.1h0c-.5-.2-.9-.6-1-1.1l-.2-.7h-1.4l-.2,.7c-.1,.5-.5,.9-1,1.1h0c-.5,.2-1,.2-1.5-.1l-.7-.4-1,1,.4,.6c.3,.5,.3,1,.1,1.5h0c-.2,.5-.6,.9-1.1,1l-.7,.2v1.4l.7,.2c.5,.1,.9,.5,1.1,1h0c.2,.5,.2,1-.1,1.5l-.4,.6,1,1,.6-.4c.5-.3,1-.3,1.5-.1h0c.5,.2,.9,.6,1,1.1l.2,.7h1.4l.2-.7c.1-.5,.5-.9,1-1.1h0c.5-.2,1-.2,1.5,.1l.6,.4,1-1-.2-.5c-.3-.5-.3-1-.1-1.5h0c.2-.5,.6-.9,1.1-1l.7-.2v-1.4l-.7-.2Zm-5.7,3c-1.2,0-2.1-1-2.1-2.1s1-2.1,2.1-2.1,2.1,1,2.1,2.1-.9,2.1-2.1,2.1Z");

        NavigationViewItem itemManageDatabase = new()
        {
            Content = "Manage Databases",
            IconSource = new PathIconSource { Data = svgMetadata6 },
            Tag = typeof(ManageDatabaseOptionView),
            Opacity = 0.8,
        };
        items.Add(itemManageDatabase);

        var svgMetadata5 = Avalonia.Media.Geometry.Parse("M0,124.9V23.9C0,7.6,7.7,0,24.1,0H226c15.2,0,23.7,8.4,23.7,23.8,.1,67,.1,134,0,201,0,15.8-9.2,24.9-25.1,24.9-67,.1-134,.1-201,0C8.3,249.7,0,241.2,0,225.8c0-33.6,0-67.3,0-100.9ZM448.7,0h101c15,0,23.3,8.1,23.3,23V226.7c0,14.1-8.6,23-22.7,23-67.6,.1-135.2,.1-202.8,0-14.7,0-24.2-9.3-24.2-23.9-.1-67.6-.1-135.2,0-202.8C323.3,8.3,332,0,346.9,0c33.9,0,67.9,0,101.8,0ZM0,449v-101.9c0-15.4,8.3-23.9,23.6-23.9,67-.1,134-.1,201,0,15.9,0,25.1,9.1,25.1,24.8,.1,67,.1,134,0,201,0,15.4-8.5,23.9-23.6,23.9H23.3c-15,0-23.2-8.2-23.3-23v-100.9Zm584.2,9.5c1.5,69.8-59.8,131-135.4,129-66.1-1.7-123.7-60.3-123.6-128.9,.1-70.3,58.7-128.8,129.2-128.3,71.4,.5,130.6,59.1,129.8,128.2Z");

        NavigationViewItem itemMetaData = new()
        {
            Content = "UCS/Chunks",
            IconSource = new PathIconSource { Data = svgMetadata5 },
            Tag = typeof(MetadataOptionView),
            Opacity = 0.8,
        };
        // Edition gates in this method: UCS/Chunks from Professional up, Auto Complete and
        // Remapping above Standard, and Thesaurus only on Extended. The other built-in items are
        // added on every edition.
        if (MainWindowViewModel.Instance.Version >= VersionControl.Professional)
            items.Add(itemMetaData);

        var svgMetadata7 = Avalonia.Media.Geometry.Parse("M7,13.27h3.81L19.51,4.58c1.05-1.05,1.06-2.76,0-3.82h0c-1.07-1.02-2.75-1.02-3.82,0L7,9.46v3.81Zm2-3L17.11,2.17c.26-.28,.7-.29,.98-.02l.02,.02h0c.28,.25,.29,.68,.04,.96-.01,.01-.03,.03-.04,.04L10,11.27h-1v-1Zm9,7.07c0,.51-.42,.93-.93,.93H2.93c-.51,0-.93-.42-.93-.93h0V3.2c0-.51,.42-.93,.93-.93H13V.27H2.93C1.31,.27,0,1.59,0,3.2v14.14c0,1.62,1.31,2.93,2.93,2.93h14.14c1.62,0,2.93-1.310,2.93-2.93h0V8.27h-2v9.07Z".Replace("1.310,", "1.31,"));

        NavigationViewItem itemAutoTrim = new()
        {
            Content = "Auto Complete",
            IconSource = new PathIconSource { Data = svgMetadata7 },
            Tag = typeof(AutoCompleteOptionView),
            Opacity = 0.8,
        };
        if (MainWindowViewModel.Instance.Version > VersionControl.Standard)
            items.Add(itemAutoTrim);

        var svgThesaurus = Avalonia.Media.Geometry.Parse("M8,3c.2,0,.4,0,.6,.1,.1,.1,.2,.2,.2,.3,.1,.2,.1,.4,.1,.6s.1,.5,.3,.6c.2,.2,.4,.2,.7,.2h.5c.1,0,.3,0,.4-.1,.1-.1,.2-.1,.3-.2s.2-.2,.2-.3,.1-.3,.1-.4l-.1-2.9c0-.3-.1-.5-.3-.7s-.4-.2-.6-.2H1.1C.8,0,.6,.1,.4,.3,.2,.5,.1,.7,.1,1l-.1,2.9c0,.1,0,.3,.1,.4,0,.1,.1,.2,.2,.3s.1,.2,.3,.2c.1,.1,.3,.1,.4,.1h.4c.3,0,.5-.1,.7-.3,.2-.2,.3-.4,.3-.7,0-.2,.1-.5,.2-.7,0,0,.1-.1,.2-.1,.2,0,.5-.1,.7-.1h.3v6.6h-.5c-.3,0-.5,.1-.7,.3s-.3,.4-.3,.7v.5c0,.3,.1,.5,.3,.7s.4,.3,.7,.3H7.9c.1,0,.3,0,.4-.1,.1-.1,.2-.1,.3-.2,.1-.1,.2-.2,.2-.3,.1-.1,.1-.3,.1-.4v-.5c0-.3-.1-.5-.3-.7s-.4-.3-.7-.3h-.4V3h.5Zm-1.4,7.3c.1,.1,.3,.2,.4,.3,.2,.1,.3,.1,.5,.1h.4v.5H3.3v-.5h.4c.2,0,.4,0,.5-.1,.2-.2,.4-.3,.5-.4,.2-.4,.2-.8,.2-1.2V2h-1.3c-.4,0-.7,0-1.1,.1-.3,.2-.6,.4-.8,.6-.2,.4-.3,.8-.3,1.2h-.4l.1-2.9H10.4l.1,2.9h-.5c0-.3-.1-.7-.2-1-.2-.3-.5-.5-.8-.7-.3-.1-.7-.2-1-.2h-1.6v7c0,.4,0,.9,.2,1.3Z");

        NavigationViewItem itemThesaurus = new()
        {
            Content = "Thesaurus",
            IconSource = new PathIconSource { Data = svgThesaurus },
            Tag = typeof(ThesaurusOptionView),
            Opacity = 0.8,
        };
        // Only Extended lists Thesaurus, which matches the startup code sending a saved Thesaurus
        // tab to General on Professional and below.
        if (MainWindowViewModel.Instance.Version == VersionControl.Extended)
            items.Add(itemThesaurus);

        var svgMetadata8 = Avalonia.Media.Geometry.Parse("M124.51,490.05c-17.66-5.21-71.15-20.48-87.05-39.02-21.54-25.07-31.34-57.56-26.93-89.34,2.91-21.28,13.51-50.94,46.61-77.25,.71-.53,.97-1.41,.79-2.3-.71-2.65-1.24-5.39-1.59-8.12-.97-6.71-3.35-24.37,5.74-43.52,6.53-13.6,17.13-24.54,31.6-32.49,5.03-2.83,10.06-4.86,14.83-6.44,1.06-.35,1.68-1.41,1.5-2.47-2.47-14.13-4.06-33.64,.53-55.09,4.24-19.86,12.98-38.31,26.13-54.82,15.45-19.51,36.81-36.46,63.92-50.41,13.33-6.89,32.93-12.54,58.44-17.13l1.06-.18c.35,0,.88-.09,1.41-.18,30.1-3.71,58.27-1.68,83.69,6.09,22.25,6.8,41.85,17.83,58.18,32.93,16.07,14.83,28.96,33.46,38.4,55.71,.44,.97,1.41,1.5,2.38,1.32,23.31-3.62,66.12-6,100.29,16.86,22.69,15.1,37.52,38.23,44.41,68.95,.26,1.06,1.15,1.77,2.12,1.77,26.4,.35,76.54,5.91,115.47,39.2,31.52,26.93,48.64,66.03,51.11,116v4.41c-.35,9.53-2.65,34.52-17.04,61.44-18.27,34.25-48.55,58.8-90.05,73.1l-2.38,.79c-.26,.09-.44,.09-.71,.09H119.74m.71-33.81H641.49c.26,0,.53-.09,.79-.18,31.6-11.56,54.56-30.37,68.24-55.97,11.21-20.92,12.8-40.52,13.07-46.44v-2.12c-2.03-40.08-15.18-70.89-39.11-91.37-42.82-36.81-107.35-30.9-107.97-30.81l-14.39,1.5c-1.24,.09-2.3-.79-2.47-1.94l-1.77-14.39c-3.35-28.96-14.21-49.79-32.22-61.8-35.49-23.75-88.9-9.09-89.43-9l-13.51,3.8c-1.15,.35-2.38-.35-2.65-1.41l-4.5-13.24c-29.57-88.72-106.73-92.96-149.99-87.58-.44,.09-.79,.09-1.15,.18h-.09c-21.28,3.71-38.31,8.56-48.2,13.68-63.39,32.75-86.52,79.89-69.04,140.01l.35,1.24,5.3,18.36c.44,1.41-.62,2.74-2.12,2.74l-19.16,.35c-5.21,.09-13.07,1.24-21.36,5.83-3.35,1.94-12.36,6.89-17.48,17.57-4.77,9.98-3.35,19.69-2.74,24.28,.79,5.74,2.56,10.51,3.88,13.42l5.21,11.39c.44,.97,.09,2.21-.79,2.74l-10.42,6.97c-25.34,16.95-40.52,38.58-43.79,62.5-3,21.81,4.15,45.29,19.16,62.68,12.45,14.65,43.96,24.1,56.76,27.01h.53Z");

        NavigationViewItem itemCPM = new()
        {
            Content = "CloudPacks",
            IconSource = new PathIconSource { Data = svgMetadata8 },
            Tag = typeof(CPMOptionView),
            Opacity = 0.8,
        };
        items.Add(itemCPM);

        var svgMetadata1 = Geometry.Parse("M81,9H41.57C40.23,3.84,35.58,0,30,0s-10.23,3.84-11.57,9H3c-1.66,0-3,1.34-3,3s1.34,3,3,3h15.43c1.34,5.16,6,9,11.57,9s10.23-3.84,11.57-9h39.43c1.66,0,3-1.34,3-3s-1.34-3-3-3ZM30,18c-3.31,0-6-2.690-6-6s2.69-6,6-6,6,2.69,6,6-2.69,6-6,6Zm51,51H41.57c-1.34-5.16-6-9-11.57-9s-10.23,3.84-11.57,9H3c-1.66,0-3,1.34-3,3s1.34,3,3,3h15.43c1.34,5.16,6,9,11.57,9s10.23-3.84,11.57-9h39.43c1.66,0,3-1.34,3-3s-1.34-3-3-3Zm-51,9c-3.31,0-6-2.69-6-6s2.69-6,6-6,6,2.69,6,6-2.69,6-6,6Zm51-39h-15.43c-1.34-5.16-6-9-11.57-9s-10.23,3.84-11.57,9H3c-1.66,0-3,1.34-3,3s1.34,3,3,3H42.43c1.34,5.16,6,9,11.57,9s10.23-3.84,11.57-9h15.43c1.66,0,3-1.34,3-3s-1.34-3-3-3Zm-27,9c-3.31,0-6-2.69-6-6s2.69-6,6-6,6,2.69,6,6-2.69,6-6,6Z".Replace("2.690-", "2.69-"));

        NavigationViewItem itemPersonalize = new()
        {
            Content = "Personalize",
            IconSource = new PathIconSource { Data = svgMetadata1 },
            Tag = typeof(PersonalizeOptionView),
            Opacity = 0.8,
        };
        items.Add(itemPersonalize);

        var svgMetadata2 = Avalonia.Media.Geometry.Parse("M64.7,381.2c-21.6,0-43.1,0-64.7,.1v-3.1c.5,.1,1,.1,1.5,.2,2.7,.5,5.3,1.3,8,1.3,15.8,.1,31.5,0,47.3,.1,2.6,0,5.3,.9,7.9,1.4Zm725.7-77c-40.3,57.9-79.5,114.2-119.3,171.4-39.5-56.8-78.7-113.1-119-171.1h80.5c-.8-7.1-1.1-13.1-2.3-18.9-8.4-39.5-25-75.3-51.1-106.1-37.6-44.3-84.9-72.3-142.5-82.3-68.7-12-130.9,3.8-186.8,44.7-11.7,8.5-21.4,19.8-32.3,29.5-1.6,1.5-5.2,2.6-7,1.8-27.4-11.3-54.7-23-82-34.7-.7-.3-1.1-1-2.7-2.4,6.8-8.4,13.2-17.4,20.6-25.3,23.9-25.6,50.3-48,80.8-65.6,34.2-19.8,70.7-32.9,109.5-40.2C363.2,.1,389.9-.9,416.4,.7c39.3,2.3,77.1,11.7,113.2,27.7,31.6,14.1,60.5,32.5,86.2,55.5,28.4,25.5,52.2,54.8,70.7,88.3,18.9,34.2,30.8,70.6,37.7,108.8,1,5.5,1.6,11.1,1.7,16.7,0,5.1,2,6.5,6.9,6.4,18.5-.1,37,.1,57.6,.1ZM64.7,381.2c-2.6-.5-5.3-1.4-7.9-1.4-15.8-.1-31.5,0-47.3-.1-2.7,0-5.3-.9-8-1.3,11.3-16.7,22.4-33.5,33.8-50.1,14.8-21.4,29.9-42.5,44.8-63.9,12.5-17.9,24.9-35.9,38-54.8,7.3,10.2,14.3,19.8,21.1,29.5,15.3,21.9,30.6,43.8,45.8,65.7,16.7,24,33.4,48,50,72,.5,.8,.5,1.9,.8,2.9-23.6,0-47.2-.1-70.8,0-1.5,0-3,1-4.5,1.6,5,16.5,8.8,33.5,15.2,49.4,11.2,27.8,28.4,52.1,49.7,72.9,35.5,34.7,77.6,57.3,126.9,65.7,17.5,3,35,4.1,52.9,3.6,45.1-1.3,85.8-15.5,122.7-40.1,15.3-10.2,28.1-24.1,42.3-36,2.3-1.9,6.6-4,8.8-3.1,27.6,11.3,55.1,23.1,82.5,34.7,.7,.3,1.3,.9,2.7,1.9-6.2,7.8-11.8,15.9-18.5,23.2-30,32.7-64,60.3-104.2,79.7-31.9,15.3-65.1,26.9-100.5,30.1-23.4,2.1-47.1,4.4-70.4,2.8-52-3.4-100.6-18.8-145.6-45.4-30.7-18.2-57.7-40.9-81.1-67.4-35.6-40.3-60.1-86.8-72.8-139.2-2.6-10.9-4.3-22-6.4-32.9Zm95.8,.1c1.5-.5,3-1.6,4.5-1.6,23.6-.1,47.2,0,70.8,0-2.6,.5-5.2,1.4-7.9,1.4-22.5,.2-44.9,.2-67.4,.2Z");

        NavigationViewItem itemReMapping = new()
        {
            Content = "Remapping",
            IconSource = new PathIconSource { Data = svgMetadata2 },
            Tag = typeof(ReMappingOptionView),
            Opacity = 0.8,
        };
        // Remapping uses the same gate as Auto Complete, and the startup code likewise sends a
        // saved ReMapping tab to General at or below Standard.
        if (MainWindowViewModel.Instance.Version > VersionControl.Standard)
            items.Add(itemReMapping);

        // The library tree's sections page is listed in every edition.
        items.Add(new NavigationViewItem
        {
            Content = "Library Tree",
            IconSource = GetSvgIconSource("/Assets/NodeTree/BHCollections.svg"),
            Tag = typeof(NodeTreeOptionView),
            Opacity = 0.8,
        });

        // The licence server page only with the licence's server add-on.
        if (LicenseWindowViewModel.Instance?.ActivatedLicense?.GetLicense()?.ServerAddOn == SERVER_ADDON.ServerAddon)
        {
            items.Add(new NavigationViewItem
            {
                Content = "License Server",
                IconSource = GetSvgIconSource("/Assets/BHDatabaseDouble.svg"),
                Tag = typeof(ServerOptionView),
                Opacity = 0.8,
            });
        }

        // As with the server check above, a missing LicenseWindowViewModel or activated licence
        // makes the ?. chain null, which never equals Teams, so the item is left out.
        if (LicenseWindowViewModel.Instance?.ActivatedLicense?.Type == DEVICE_TYPE.Teams)
        {
            NavigationViewItem itemTeams = new NavigationViewItem
            {
                Content = "Teams",
                IconSource = GetSvgIconSource("/Assets/BHTeams.svg"),
                Tag = typeof(TeamsOptionView),
                Opacity = 0.8,
            };
            items.Add(itemTeams);
        }

        // Assigning the new list replaces the whole menu in one step.
        _navView.MenuItemsSource = items;
    }

    public void ChangeTargetAppIcon(string icon)
    {
    }

    private ImageIconSource GetSvgIconSource(string assetPath)
    {
        // The using declaration disposes the stream when the method returns.
        using var stream = AssetLoader.Open(new Uri("avares://elvezo" + assetPath));
        var svgSource = Avalonia.Svg.Skia.SvgSource.LoadFromStream(stream);

        var svgImage = new Avalonia.Svg.Skia.SvgImage { Source = svgSource };

        return new ImageIconSource
        {
            Source = svgImage
        };
    }

    /// <summary>
    /// Maps a saved tab value to the page type the frame should open. None, and any value not
    /// listed, fall back to MetadataOptionView.
    /// </summary>
    public static Type GetTypeFrom(OptionTabs option)
    {
        return option switch
        {
            OptionTabs.None => typeof(MetadataOptionView),
            OptionTabs.General => typeof(GeneralOptionView),
            OptionTabs.Transfers => typeof(TransfersOptionView),
            OptionTabs.TargetApps => typeof(TargetAppsOptionView),
            OptionTabs.Audio => typeof(AudioOptionView),
            OptionTabs.Waveform => typeof(WaveformOptionView),
            OptionTabs.MetadataUCS => typeof(MetadataOptionView),
            OptionTabs.AutoComplete => typeof(AutoCompleteOptionView),
            OptionTabs.Thesaurus => typeof(ThesaurusOptionView),
            OptionTabs.CPM => typeof(CPMOptionView),
            OptionTabs.Personalize => typeof(PersonalizeOptionView),
            OptionTabs.ReMapping => typeof(ReMappingOptionView),
            OptionTabs.ManageDatabase => typeof(ManageDatabaseOptionView),
            OptionTabs.Teams => typeof(TeamsOptionView),
            OptionTabs.NodeTree => typeof(NodeTreeOptionView),
            OptionTabs.Server => typeof(ServerOptionView),

            _ => typeof(MetadataOptionView)
        };
    }

    /// <summary>
    /// Inverse of GetTypeFrom for the listed pages; any other type gives None. Round trip: General
    /// gives GeneralOptionView and then General again, but None gives MetadataOptionView and then
    /// MetadataUCS, so None does not survive the trip.
    /// </summary>
    public static OptionTabs GetEnumFrom(Type type)
    {
        if (type == typeof(MetadataOptionView))
            return OptionTabs.MetadataUCS;
        if (type == typeof(GeneralOptionView))
            return OptionTabs.General;
        if (type == typeof(TransfersOptionView))
            return OptionTabs.Transfers;
        if (type == typeof(AudioOptionView))
            return OptionTabs.Audio;
        if (type == typeof(TargetAppsOptionView))
            return OptionTabs.TargetApps;
        if (type == typeof(WaveformOptionView))
            return OptionTabs.Waveform;
        if (type == typeof(AutoCompleteOptionView))
            return OptionTabs.AutoComplete;
        if (type == typeof(ThesaurusOptionView))
            return OptionTabs.Thesaurus;
        if (type == typeof(CPMOptionView))
            return OptionTabs.CPM;
        if (type == typeof(PersonalizeOptionView))
            return OptionTabs.Personalize;
        if (type == typeof(ReMappingOptionView))
            return OptionTabs.ReMapping;
        if (type == typeof(ManageDatabaseOptionView))
            return OptionTabs.ManageDatabase;
        if (type == typeof(TeamsOptionView))
            return OptionTabs.Teams;
        if (type == typeof(NodeTreeOptionView))
            return OptionTabs.NodeTree;
        if (type == typeof(ServerOptionView))
            return OptionTabs.Server;

        return OptionTabs.None;
    }

    /// <summary>
    /// A menu click both navigates and saves the tab, and the saved tab is what the constructor's
    /// timer reopens next time. Items whose Tag is not a Type are ignored.
    /// </summary>
    private void NavView_ItemInvoked(object sender, NavigationViewItemInvokedEventArgs e)
    {
        if (e.InvokedItemContainer is NavigationViewItem nvi)
        {
            if (nvi.Tag is Type pageType)
            {
                _frame.Navigate(pageType, null, _anim);
                elvezoOptions.Instance.MainOption.LastOpenedOptionTab = GetEnumFrom(pageType);
            }
        }
    }
    /// <summary>
    /// The ?. makes back requests do nothing when no FrameView was found.
    /// </summary>
    private void NavView_BackRequested(object sender, NavigationViewBackRequestedEventArgs e)
    {
        _frame?.GoBack();
    }
}
