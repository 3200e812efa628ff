/*
 * Hosts the node tree data grid. The constructor registers node cell templates, publishes the view
 * as the static Instance, sets up drag and drop, and installs a grid-wide pointer handler.
 * Shift-click, or Cmd-click on macOS, on a volume or pan slider runs that row's reset command. The
 * other handlers pass MIDI device and ADSR requests to TweakerRoot.Instance, close the preset
 * popup after a successful save, and set IsVisibleMoreOption on a row's item while its menu is
 * open.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models.NodeTree;
using ReactiveUI;
using System;
using System.Reactive;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
        public CommonTreeDataGridView()
        {
            InitializeComponent();
            RegisterNodeCellTemplates();
            // Each new view overwrites this shared static, so Instance points at the most recently
            // constructed view.
            Instance = this;
            SetupDnD();
            SetupSliderResetHandlers();
        }

        private void SetupSliderResetHandlers()
        {
            // PreviewPointerPressedでShift+クリックをキャプチャ（先行入力でtweak記録される前にリセット）
            treeDataGrid.AddHandler(InputElement.PointerPressedEvent, OnSliderPointerPressed, RoutingStrategies.Tunnel);
        }

        private void OnTweakerADSRButtonClick(object sender, RoutedEventArgs e)
        {
            TweakerRoot.Instance?.ShowADSRPanel();
        }

        /// <summary>
        /// The save and replace buttons of the preset popup: each command answers whether the preset
        /// was written, and the popup closes once it was; a name error or the replace prompt keeps it open.
        /// </summary>
        private void OnTweakerPresetConfirmClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: TweakerRoot root, Command: ReactiveCommand<Unit, bool> confirm }) return;
            // Handled, so the button does not run the command a second time after this click.
            e.Handled = true;
            // The popup closes only when the command yields true; a false result leaves it open.
            confirm.Execute().Subscribe(saved => { if (saved) root.IsSaveFlyoutOpen = false; });
        }

        private void MidiDeviceComboBox_DropDownOpened(object sender, EventArgs e)
        {
            TweakerRoot.Instance?.RefreshMidiDevicesWithNotification(sender as ComboBox);
        }
        /// <summary>
        /// Shift+クリック（macOSはCmd+クリック）でスライダーをデフォルト位置にリセットするハンドラ
        /// </summary>
        private void OnSliderPointerPressed(object sender, PointerPressedEventArgs e)
        {
            // KeyModifiers.Meta is the Command key on macOS; on other platforms Shift is the reset
            // modifier.
            bool isResetModifier = Utils.IsMacOS()
                ? e.KeyModifiers.HasFlag(KeyModifiers.Meta)
                : e.KeyModifiers.HasFlag(KeyModifiers.Shift);

            if (!isResetModifier)
            {
                return;
            }

            if (e.Source is not Control control)
            {
                return;
            }

            // The event source is usually an inner part of the slider, such as its thumb or track,
            // so the search walks up the visual parent chain to reach the Slider itself.
            var slider = FindParentOfType<Slider>(control);
            if (slider == null) return;

            var tweakerItem = slider.DataContext as TweakerSlotItem;
            if (tweakerItem == null) return;

            // 音量スライダーの場合（Minimum=0, Maximum=1）
            if (slider.Name == "VolumeSlider" || (slider.Minimum == 0 && slider.Maximum == 1))
            {
                tweakerItem.ResetVolumeCommand.Execute(null);
                // Marking the press handled stops the slider from also processing it after the
                // reset.
                e.Handled = true;
            }
            // パンスライダーの場合（Minimum=-1, Maximum=1）
            else if (slider.Name == "PanSlider" || (slider.Minimum == -1 && slider.Maximum == 1))
            {
                tweakerItem.ResetPanCommand.Execute(null);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The search starts at the control itself, so a control that is already a T is returned.
        /// Null comes back once the top of the visual tree is passed.
        /// </summary>
        private T FindParentOfType<T>(Control control) where T : Control
        {
            var current = control;
            while (current != null)
            {
                if (current is T result)
                {
                    return result;
                }
                current = current.GetVisualParent() as Control;
            }
            return null;
        }

        /// <summary>
        /// Returns the DataContext of the nearest control that holds one of the listed model types.
        /// If none does, it falls back to the starting control's own DataContext, or null when the
        /// control is null.
        /// </summary>
        private object FindEffectiveDataContext(Control control)
        {
            var current = control;
            while (current != null)
            {
                var dataContext = current.DataContext;
                if (dataContext is TweakerSlotItem or ImportItem or GroupItem or UCSRoot or UCSItem or CollectionFolderItem or CollectionFileItem or CollectionRoot)
                {
                    return dataContext;
                }
                // This walk follows the logical Parent chain, unlike FindParentOfType, which
                // follows visual parents.
                current = current.Parent as Control;
            }
            return control?.DataContext;
        }

        public void UpdateUI()
        {
            // UpdateLayout runs measure and arrange at once, so the redraw requested next uses the
            // updated layout.
            UpdateLayout();
            InvalidateVisual();
        }

        private void MoreOptionMenu_Opened(object sender, EventArgs e)
        {
            if (sender is MenuFlyout menuFlyout && menuFlyout.Target is Button button)
            {
                // Items that do not implement IChildItemBase are left unchanged, both here and
                // when the menu closes.
                var childItem = button.DataContext as IChildItemBase;
                if (childItem != null)
                {
                    childItem.IsVisibleMoreOption = true;
                }
            }
        }
        private void MoreOptionMenu_Closed(object sender, EventArgs e)
        {
            if (sender is MenuFlyout menuFlyout && menuFlyout.Target is Button button)
            {
                var childItem = button.DataContext as IChildItemBase;
                if (childItem != null)
                {
                    childItem.IsVisibleMoreOption = false;
                }
            }
        }

        public static CommonTreeDataGridView Instance;
        private static Action<object> btn;
    }
}
