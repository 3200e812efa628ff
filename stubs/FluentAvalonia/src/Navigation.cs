// Stand-in for FluentAvalonia 2.x Frame, NavigationView and their navigation types (FluentAvalonia.UI.Controls,
// FluentAvalonia.UI.Navigation, FluentAvalonia.UI.Media.Animation): a frame that navigates to a page type by
// creating it, and a navigation view with a pane of items beside its content.
using System;
using System.Collections;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.VisualTree;
using FluentAvalonia.Core;
using FluentAvalonia.UI.Controls.Primitives;
using FluentAvalonia.UI.Media.Animation;
using FluentAvalonia.UI.Navigation;

namespace FluentAvalonia.UI.Navigation
{
    /// <summary>
    /// Carries only the page type. The real args also give the Content, Parameter and
    /// NavigationMode of the navigation.
    /// </summary>
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Type sourcePageType) => SourcePageType = sourcePageType;

        public Type SourcePageType { get; }
    }
}

namespace FluentAvalonia.UI.Media.Animation
{
    /// <summary>Describes how a frame animates to a new page. The stand-in frame shows the page at once.</summary>
    public abstract class NavigationTransitionInfo : AvaloniaObject
    {
    }

    public enum SlideNavigationTransitionEffect
    {
        FromRight,
        FromTop
    }

    public class SlideNavigationTransitionInfo : NavigationTransitionInfo
    {
        public SlideNavigationTransitionEffect Effect { get; set; }
    }
}

namespace FluentAvalonia.UI.Controls
{
    /// <summary>Shows one page at a time; Navigate creates the page from its type.</summary>
    public class Frame : ContentControl
    {
        private readonly List<(Type Type, object Parameter)> _backStack = new();

        public bool IsNavigationStackEnabled { get; set; } = true;
        public Type SourcePageType { get; private set; }

        public event EventHandler<NavigationEventArgs> Navigated;

        protected override Type StyleKeyOverride => typeof(ContentControl);

        /// <summary>
        /// The real frame raises a cancellable Navigating event first. This one has no such event,
        /// so it always returns true once the type is non-null.
        /// </summary>
        public bool Navigate(Type sourcePageType, object parameter, NavigationTransitionInfo infoOverride)
        {
            if (sourcePageType == null)
                throw new ArgumentNullException(nameof(sourcePageType));
            if (IsNavigationStackEnabled && SourcePageType != null)
                _backStack.Add((SourcePageType, _parameter));
            Show(sourcePageType, parameter);
            return true;
        }

        /// <summary>
        /// Unlike the real frame, there is no forward stack, so the popped entry is simply dropped.
        /// Each visit, back ones included, builds a fresh page through Activator, which needs a
        /// public parameterless constructor.
        /// </summary>
        public void GoBack()
        {
            if (_backStack.Count == 0)
                return;
            var (type, parameter) = _backStack[^1];
            _backStack.RemoveAt(_backStack.Count - 1);
            Show(type, parameter);
        }

        private object _parameter;

        private void Show(Type type, object parameter)
        {
            var page = Activator.CreateInstance(type);
            SourcePageType = type;
            _parameter = parameter;
            Content = page;
            Navigated?.Invoke(this, new NavigationEventArgs(type));
        }
    }

    /// <summary>
    /// Only two of the real view's modes are here. The value is stored, but this view always lays
    /// the pane out on the left, whatever it holds.
    /// </summary>
    public enum NavigationViewPaneDisplayMode
    {
        Auto,
        Left
    }

    /// <summary>
    /// Gives only the container. The real args also give InvokedItem and IsSettingsInvoked.
    /// </summary>
    public class NavigationViewItemInvokedEventArgs : EventArgs
    {
        public NavigationViewItemBase InvokedItemContainer { get; init; }
    }

    /// <summary>
    /// Empty in this stub. The real args give the selected item and whether settings was selected.
    /// </summary>
    public class NavigationViewSelectionChangedEventArgs : EventArgs
    {
    }

    public class NavigationViewBackRequestedEventArgs : EventArgs
    {
    }

    /// <summary>An entry of a navigation view's pane.</summary>
    public class NavigationViewItemBase : ListBoxItem
    {
        protected override Type StyleKeyOverride => typeof(ListBoxItem);
    }

    public class NavigationViewItem : NavigationViewItemBase
    {
        public static readonly StyledProperty<IconSource> IconSourceProperty =
            AvaloniaProperty.Register<NavigationViewItem, IconSource>(nameof(IconSource));

        private IEnumerable _menuItemsSource;

        public NavigationViewItem()
        {
            // This template draws only the icon and the content. Children in MenuItems or
            // MenuItemsSource never show, unlike the real item, which can expand to them.
            Template = new FuncControlTemplate<NavigationViewItem>((item, scope) =>
            {
                var icon = new ContentControl { Width = 16, Height = 16, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                item.GetObservable(IconSourceProperty).Subscribe(new ActionObserver<IconSource>(s => icon.Content = s?.CreateIconElement()));
                var text = new ContentPresenter
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ContentPresenter.ContentProperty] = item[!ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] = item[!ContentTemplateProperty]
                };
                var row = new DockPanel();
                DockPanel.SetDock(icon, Dock.Left);
                row.Children.Add(icon);
                row.Children.Add(text);
                return new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    Content = row,
                    Padding = new Thickness(12, 8),
                    [!ContentPresenter.BackgroundProperty] = item[!BackgroundProperty],
                    [!ContentPresenter.CornerRadiusProperty] = item[!CornerRadiusProperty]
                };
            });
        }

        public IconSource IconSource { get => GetValue(IconSourceProperty); set => SetValue(IconSourceProperty, value); }

        /// <summary>Child items of a group item.</summary>
        public IList<object> MenuItems { get; } = new List<object>();

        /// <summary>The child items shown; <see cref="MenuItems"/> unless a source is given.</summary>
        public IEnumerable MenuItemsSource
        {
            get => _menuItemsSource ?? MenuItems;
            set => _menuItemsSource = value;
        }
    }

    /// <summary>A pane of navigation items (with a toggle and back button) beside the content, usually a Frame.</summary>
    public class NavigationView : ContentControl
    {
        public static readonly StyledProperty<NavigationViewPaneDisplayMode> PaneDisplayModeProperty =
            AvaloniaProperty.Register<NavigationView, NavigationViewPaneDisplayMode>(nameof(PaneDisplayMode));
        public static readonly StyledProperty<bool> IsPaneOpenProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(IsPaneOpen), true, defaultBindingMode: BindingMode.TwoWay);
        public static readonly StyledProperty<double> OpenPaneLengthProperty =
            AvaloniaProperty.Register<NavigationView, double>(nameof(OpenPaneLength), 320);
        public static readonly StyledProperty<bool> IsBackButtonVisibleProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(IsBackButtonVisible), true);
        public static readonly StyledProperty<bool> IsBackEnabledProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(IsBackEnabled));
        public static readonly StyledProperty<bool> AlwaysShowHeaderProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(AlwaysShowHeader), true);
        /// <summary>
        /// Stored only; this template adds no settings item, unlike the real view.
        /// </summary>
        public static readonly StyledProperty<bool> IsSettingsVisibleProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(IsSettingsVisible), true);
        /// <summary>
        /// Stored only; nothing in this stub reads it.
        /// </summary>
        public static readonly StyledProperty<bool> SelectionFollowsFocusProperty =
            AvaloniaProperty.Register<NavigationView, bool>(nameof(SelectionFollowsFocus));
        public static readonly StyledProperty<object> HeaderProperty =
            AvaloniaProperty.Register<NavigationView, object>(nameof(Header));
        public static readonly StyledProperty<IEnumerable> MenuItemsSourceProperty =
            AvaloniaProperty.Register<NavigationView, IEnumerable>(nameof(MenuItemsSource));
        public static readonly StyledProperty<object> SelectedItemProperty =
            AvaloniaProperty.Register<NavigationView, object>(nameof(SelectedItem), defaultBindingMode: BindingMode.TwoWay);

        /// <summary>
        /// Fixed in this stub. The real view exposes CompactPaneLength as a property, with a
        /// default of 48.
        /// </summary>
        private const double CompactPaneLength = 48;
        private ListBox _list;
        private Control _header;

        public NavigationView()
        {
            Template = new FuncControlTemplate<NavigationView>((view, scope) =>
            {
                var toggle = new Button { Content = "\u2630", Margin = new Thickness(4) };
                toggle.Click += (_, _) => view.IsPaneOpen = !view.IsPaneOpen;
                var back = new Button
                {
                    Content = "\u2190",
                    Margin = new Thickness(4),
                    [!IsVisibleProperty] = view[!IsBackButtonVisibleProperty],
                    [!IsEnabledProperty] = view[!IsBackEnabledProperty]
                };
                back.Click += (_, _) => view.BackRequested?.Invoke(view, new NavigationViewBackRequestedEventArgs());
                var buttons = new StackPanel { Orientation = Orientation.Horizontal };
                buttons.Children.Add(back);
                buttons.Children.Add(toggle);
                DockPanel.SetDock(buttons, Dock.Top);

                var list = new ListBox
                {
                    Name = "MenuItemsHost",
                    Background = null,
                    [!ItemsControl.ItemsSourceProperty] = view[!MenuItemsSourceProperty],
                    [!Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty] = view[!SelectedItemProperty]
                };
                scope.Register(list.Name, list);
                var pane = new DockPanel { Name = "PaneRoot" };
                pane.Children.Add(buttons);
                pane.Children.Add(list);
                scope.Register(pane.Name, pane);

                var header = new ContentPresenter
                {
                    Name = "HeaderContent",
                    FontSize = 24,
                    Margin = new Thickness(16, 8),
                    [!ContentPresenter.ContentProperty] = view[!HeaderProperty]
                };
                scope.Register(header.Name, header);
                DockPanel.SetDock(header, Dock.Top);
                var content = new ContentPresenter
                {
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = view[!ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] = view[!ContentTemplateProperty]
                };
                var right = new DockPanel();
                right.Children.Add(header);
                right.Children.Add(content);

                var root = new DockPanel { [!Panel.BackgroundProperty] = view[!BackgroundProperty] };
                DockPanel.SetDock(pane, Dock.Left);
                root.Children.Add(pane);
                root.Children.Add(right);
                return root;
            });
        }

        public NavigationViewPaneDisplayMode PaneDisplayMode { get => GetValue(PaneDisplayModeProperty); set => SetValue(PaneDisplayModeProperty, value); }
        public bool IsPaneOpen { get => GetValue(IsPaneOpenProperty); set => SetValue(IsPaneOpenProperty, value); }
        public double OpenPaneLength { get => GetValue(OpenPaneLengthProperty); set => SetValue(OpenPaneLengthProperty, value); }
        public bool IsBackButtonVisible { get => GetValue(IsBackButtonVisibleProperty); set => SetValue(IsBackButtonVisibleProperty, value); }
        public bool IsBackEnabled { get => GetValue(IsBackEnabledProperty); set => SetValue(IsBackEnabledProperty, value); }
        public bool AlwaysShowHeader { get => GetValue(AlwaysShowHeaderProperty); set => SetValue(AlwaysShowHeaderProperty, value); }
        public bool IsSettingsVisible { get => GetValue(IsSettingsVisibleProperty); set => SetValue(IsSettingsVisibleProperty, value); }
        public bool SelectionFollowsFocus { get => GetValue(SelectionFollowsFocusProperty); set => SetValue(SelectionFollowsFocusProperty, value); }
        public object Header { get => GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
        public IEnumerable MenuItemsSource { get => GetValue(MenuItemsSourceProperty); set => SetValue(MenuItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public event EventHandler<NavigationViewBackRequestedEventArgs> BackRequested;
        public event EventHandler<NavigationViewItemInvokedEventArgs> ItemInvoked;
        public event EventHandler<NavigationViewSelectionChangedEventArgs> SelectionChanged;
        public event TypedEventHandler<NavigationView, EventArgs> PaneOpened;
        public event TypedEventHandler<NavigationView, EventArgs> PaneClosed;

        protected override Type StyleKeyOverride => typeof(ContentControl);

        protected override void OnApplyTemplate(Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _list = e.NameScope.Find<ListBox>("MenuItemsHost");
            if (_list != null)
                _list.AddHandler(TappedEvent, OnListTapped);
            UpdatePane(e.NameScope.Find<Control>("PaneRoot"));
            _header = e.NameScope.Find<Control>("HeaderContent");
            UpdateHeader(_header);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == IsPaneOpenProperty)
            {
                UpdatePane(_list?.Parent as Control);
                if (IsPaneOpen)
                    PaneOpened?.Invoke(this, EventArgs.Empty);
                else
                    PaneClosed?.Invoke(this, EventArgs.Empty);
            }
            else if (change.Property == OpenPaneLengthProperty)
            {
                UpdatePane(_list?.Parent as Control);
            }
            else if (change.Property == SelectedItemProperty)
            {
                SelectionChanged?.Invoke(this, new NavigationViewSelectionChangedEventArgs());
            }
            else if (change.Property == HeaderProperty || change.Property == AlwaysShowHeaderProperty)
            {
                UpdateHeader(_header);
            }
        }

        private void UpdatePane(Control pane)
        {
            if (pane != null)
                pane.Width = IsPaneOpen ? OpenPaneLength : CompactPaneLength;
        }

        private void UpdateHeader(Control header)
        {
            // The header shows when it is set and AlwaysShowHeader is on.
            if (header != null)
                header.IsVisible = Header != null && AlwaysShowHeader;
        }

        /// <summary>
        /// Only a pointer tap raises ItemInvoked here; the real view also raises it when an item is
        /// invoked from the keyboard.
        /// </summary>
        private void OnListTapped(object sender, TappedEventArgs e)
        {
            if (e.Source is not Visual source)
                return;
            var container = source as NavigationViewItemBase ?? source.FindAncestorOfType<NavigationViewItemBase>();
            if (container == null)
                return;
            ItemInvoked?.Invoke(this, new NavigationViewItemInvokedEventArgs { InvokedItemContainer = container });
        }
    }
}
